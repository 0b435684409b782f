/*
 * One profile as the profile list shows it: the saved profile and whether its window is open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DrataVel.Services;

namespace DrataVel;

public sealed partial class ProfileCard(ProfileInfo profile) : ObservableObject
{
    public ProfileInfo Profile { get; } = profile;

    [ObservableProperty]
    private bool _isOpen;
}
