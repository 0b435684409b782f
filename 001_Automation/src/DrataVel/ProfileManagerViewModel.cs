/*
 * Loads the profiles once into _profiles, which every SaveProfiles call writes back whole. Cards
 * wrap the same ProfileInfo objects, so changes made through card.Profile are what get saved. A
 * DispatcherTimer calls Refresh every 1.5 s on the UI thread until the owner closes.
 */
namespace DrataVel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using Automation;
    using Automation2;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using Messages;
    using DrataVel.Services;

    /// <summary>
    /// Profile list view model. Shows the saved profiles as cards, most recently played first,
    /// polls which of them are running, and creates, edits, deletes and launches profiles. A new
    /// profile lands at the head of the list; launching a profile that is already running brings
    /// its window forward instead of starting another process.
    /// </summary>
    public sealed partial class ProfileManagerViewModel : ObservableObject
    {
        private readonly Window _owner;
        private readonly List<ProfileInfo> _profiles;

        /// <summary>Gets the cards.</summary>
        public ObservableCollection<ProfileCard> Cards { get; } = new ObservableCollection<ProfileCard>();

        [ObservableProperty] private string _openSummary = Strings.CM();

        /// <summary>Initializes a new instance of the <see cref="ProfileManagerViewModel"/> class.</summary>
        /// <param name="owner">owner.</param>
        public ProfileManagerViewModel(Window owner)
        {
            this._owner = owner;
            this._profiles = ProfileStorage.LoadProfiles();
            // Never-played profiles sort as DateTime.MinValue and go last. The order is set only
            // here, so later launches do not move cards.
            foreach (var profile in this._profiles.OrderByDescending(c => c.LastPlayed ?? DateTime.MinValue))
            {
                this.Cards.Add(new ProfileCard(profile));
            }

            // The first refresh runs immediately, so the initial display does not wait for the
            // first tick.
            this.Refresh();
            var dispatcherTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            dispatcherTimer.Tick += (_, _) => this.Refresh();
            dispatcherTimer.Start();
            // A started DispatcherTimer is held by its Dispatcher, so without this it would keep
            // polling after the window closes.
            owner.Closed += (_, _) => dispatcherTimer.Stop();
        }

        /// <summary>Updates the running state of every card and the summary line.</summary>
        private void Refresh()
        {
            foreach (var card in this.Cards)
            {
                card.IsOpen = ProfileStorage.IsRunning(card.Profile.Id);
            }

            var open = this.Cards.Count(c => c.IsOpen);
            // Shows running count and total. Strings.CM() or Strings.du() is chosen by whether the
            // total is exactly 1.
            this.OpenSummary = $"{open}{Strings.ey()}{this.Cards.Count}{Strings.eZ()}{(this.Cards.Count == 1 ? Strings.CM() : Strings.du())}{Strings.ez()}";
        }

        /// <summary>Runs the new profile workflow.</summary>
        [RelayCommand]
        private void NewProfile()
        {
            var profileDialog = new ProfileDialog(null) { Owner = this._owner };
            if (!profileDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            var profileInfo = new ProfileInfo
            {
                Name = profileDialog.ProfileName,
                JobIcon = profileDialog.JobIconKey
            };
            // Saved before the card appears. Insert(0) puts the new profile at the top whatever
            // its LastPlayed.
            this._profiles.Add(profileInfo);
            ProfileStorage.SaveProfiles(this._profiles);
            this.Cards.Insert(0, new ProfileCard(profileInfo));
            this.Refresh();
        }

        [RelayCommand]
        private void Edit(ProfileCard card)
        {
            var profileDialog = new ProfileDialog(card.Profile) { Owner = this._owner };
            if (!profileDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // Changes the shared ProfileInfo in place, so saving _profiles persists the edit.
            card.Profile.Name = profileDialog.ProfileName;
            card.Profile.JobIcon = profileDialog.JobIconKey;
            ProfileStorage.SaveProfiles(this._profiles);
        }

        [RelayCommand]
        private void Delete(ProfileCard card)
        {
            // A running profile cannot be deleted. The user is told, and nothing changes.
            if (ProfileStorage.IsRunning(card.Profile.Id))
            {
                MessageBox.Show(this._owner, $"{card.Profile.Name}{Strings.FA()}", Strings.bZ(), MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(this._owner, $"{Strings.Fa()}{card.Profile.Name}{Strings.FB()}",
                    Strings.bZ(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Removes the profile from the list, saves the list, deletes stored data by Id, and
            // only then drops the card.
            this._profiles.Remove(card.Profile);
            ProfileStorage.SaveProfiles(this._profiles);
            ProfileStorage.DeleteProfileData(card.Profile.Id);
            this.Cards.Remove(card);
            this.Refresh();
        }

        [RelayCommand]
        private void Launch(ProfileCard card)
        {
            // Already running: nothing starts. Only the window title from MainWindow.TitleFor is
            // passed to StatusNotifier.BringToFront.
            if (ProfileStorage.IsRunning(card.Profile.Id))
            {
                StatusNotifier.BringToFront(MainWindow.TitleFor(card.Profile.Name));
                return;
            }

            // LastPlayed is stamped and saved before the start attempt, even if ProcessPath is
            // null.
            card.Profile.LastPlayed = DateTime.Now;
            ProfileStorage.SaveProfiles(this._profiles);
            var path = Environment.ProcessPath;
            if (path != null)
            {
                // Starts this same executable again with Strings.Fb() followed by the profile Id
                // as its arguments. LicenseGate.PassLicenseTo receives the start info first.
                var processStartInfo = new ProcessStartInfo(path, Strings.Fb() + card.Profile.Id)
                {
                    UseShellExecute = false
                };
                LicenseGate.PassLicenseTo(processStartInfo);
                Process.Start(processStartInfo)?.Dispose();
            }

            // Marked open at once. The next Refresh replaces this with IsRunning's answer.
            card.IsOpen = true;
        }
    }
}
