/*
 * Hosts the profile list and passes itself to the view model as owner for dialogs and message
 * boxes and for the Closed event that stops polling.
 */
namespace DrataVel
{
    /// <summary>
    /// Interaction logic for ProfileManagerWindow.xaml
    /// </summary>
    public partial class ProfileManagerWindow : System.Windows.Window
    {
        /// <summary>Initializes a new instance of the <see cref="ProfileManagerWindow"/> class.</summary>
        public ProfileManagerWindow()
        {
            this.InitializeComponent();
            this.DataContext = new ProfileManagerViewModel(this);
        }
    }
}
