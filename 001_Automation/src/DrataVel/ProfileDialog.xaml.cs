/*
 * Dialog for creating or editing a profile: a name box and a row of toggle buttons, first one for
 * the Strings.CM() key with text content, then one per IconEntry.KnownEntries. JobIconKey holds
 * the chosen key. Every button click sets it, and ShowChosen re-checks only the matching buttons
 * and shows the label. Save sets DialogResult only for a non-blank trimmed name, and callers then
 * read ProfileName and JobIconKey.
 */
namespace DrataVel
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using Automation2;
    using Messages;

    public partial class ProfileDialog : Window
    {
        /// <summary>
        /// Trimmed, so a name of only spaces counts as empty in Save_Click.
        /// </summary>
        public string ProfileName => this.NameBox.Text.Trim();
        public string JobIconKey { get; private set; } = Strings.CM();

        /// <summary>
        /// Keeps each button with its key and label so ShowChosen can sync the check states. The
        /// toggle buttons do not uncheck each other on their own.
        /// </summary>
        private readonly List<(ToggleButton Button, string Key, string Label)> _icons = new();

        public ProfileDialog(Services.ProfileInfo? profile)
        {
            InitializeComponent();
            // Edit mode prefills name and icon. If the stored icon key matches no button, none is
            // checked and IconName stays blank.
            if (profile != null)
            {
                this.Heading.Text = Strings.eu();
                this.SaveButton.Content = Strings.eV();
                this.NameBox.Text = profile.Name;
                this.JobIconKey = profile.JobIcon;
            }

            var emptyKey = Strings.CM();
            var emptyLabel = Strings.ev();
            var emptyContent = new TextBlock
            {
                Text = Strings.eW(),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            this.AddIcon(emptyKey, emptyLabel, emptyContent);
            foreach (var icon in IconEntry.KnownEntries)
            {
                var image = new Image { Source = icon.GetIcon(), Width = 24, Height = 24 };
                // Nearest-neighbour scaling keeps small icons sharp at 24x24.
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
                this.AddIcon(icon.GetName(), icon.GetImageKey(), image);
            }

            this.ShowChosen();
            // Focusing and selecting all lets typing replace an existing name at once.
            this.Loaded += (_, _) => { this.NameBox.Focus(); this.NameBox.SelectAll(); };
        }

        private void AddIcon(string key, string label, UIElement content)
        {
            var button = new ToggleButton
            {
                Content = content,
                Width = 38,
                Height = 38,
                Margin = new Thickness(0, 0, 6, 6),
                ToolTip = label,
                Style = (Style)Application.Current.FindResource(Strings.ew())
            };
            // Each lambda captures its own key, so a click selects that button's icon.
            button.Click += (_, _) => { this.JobIconKey = key; this.ShowChosen(); };
            this._icons.Add((button, key, label));
            this.IconPanel.Children.Add(button);
        }

        private void ShowChosen()
        {
            foreach (var (button, key, label) in this._icons)
            {
                // Buttons that share a key are all checked, and the last one's label is shown.
                button.IsChecked = key == this.JobIconKey;
                if (key == this.JobIconKey)
                {
                    this.IconName.Text = label;
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // On a blank name the error is shown and the dialog stays open.
            if (this.ProfileName.Length == 0)
            {
                this.ErrorText.Text = Strings.eX();
                return;
            }

            // Setting DialogResult closes the modal dialog, and ShowDialog returns true.
            this.DialogResult = true;
        }
    }
}
