/*
 * The client's start outside WPF: the licence gate's checks (the launch pass, then the stored
 * licence), the argument that names a profile, and a profile's start and end (its folders, its
 * running lock and StartupCounter's count).
 */
using System.Diagnostics;
using Automation;
using DrataVel.Services;
using Messages;

namespace DrataVel.Tests.Client;

[Collection("licence store")]
public sealed class GateTests : IDisposable
{
    public GateTests() => TestLicences.UseFreshStore();

    public void Dispose() => Environment.SetEnvironmentVariable(LaunchToken.LaunchPassVariable, null);

    private static LicenseStore.LicenseCheckResult? CheckWith(string? pass)
    {
        Environment.SetEnvironmentVariable(LaunchToken.LaunchPassVariable, pass);
        return LicenseGate.Check();
    }

    [Fact]
    public void Without_a_launch_pass_nothing_starts() => Assert.Null(CheckWith(null));

    [Fact]
    public void A_stale_launch_pass_starts_nothing()
    {
        TestLicences.Store(TestLicences.Code(null), DateTime.UtcNow);
        Assert.Null(CheckWith(TestFiles.PassAt(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 120_000)));
    }

    [Fact]
    public void A_valid_pass_without_a_licence_asks_for_one() =>
        Assert.Equal(Strings.LicenseMissing, CheckWith(LaunchToken.Create())!.Message);

    [Fact]
    public void A_valid_pass_with_an_expired_licence_asks_for_a_new_one()
    {
        TestLicences.Store(TestLicences.Code(DateTime.UtcNow.AddDays(-1)), DateTime.UtcNow);
        var check = CheckWith(LaunchToken.Create())!;
        Assert.False(check.IsValid);
        Assert.StartsWith(Strings.StoredLicenseExpiredPrefix, check.Message);
    }

    [Fact]
    public void A_valid_pass_and_licence_start_and_a_child_gets_a_fresh_pass()
    {
        TestLicences.Store(TestLicences.Code(DateTime.UtcNow.AddDays(1)), DateTime.UtcNow);
        Assert.True(CheckWith(LaunchToken.Create())!.IsValid);
        var child = new ProcessStartInfo("DrataVel.exe");
        LicenseGate.PassLicenseTo(child);
        Assert.True(LaunchToken.Verify(child.Environment[LaunchToken.LaunchPassVariable]));
    }
}

[CollectionDefinition("app data")]
public sealed class AppDataCollection { }

[Collection("app data")]
public sealed class ProfileStartTests
{
    [Fact]
    public void The_argument_names_the_profile_to_open()
    {
        Assert.Equal("abc", App.ProfileIdFrom(["x", Strings.Fb() + "abc"]));
        Assert.Null(App.ProfileIdFrom([]));
        Assert.Null(App.ProfileIdFrom([Strings.Fb()]));
    }

    // StartupCounter keeps its state for the whole process, as the program starts one profile a
    // process: its whole sequence is checked here, once.
    [Fact]
    public void A_profile_start_sets_its_folders_counts_the_start_and_holds_it_running_until_it_ends()
    {
        var failing = new ProfileInfo { Name = "Failing" };
        var main = new ProfileInfo { Name = "Main" };
        ProfileStorage.SaveProfiles([failing, main]);
        string Counter(ProfileInfo p) => Path.Combine(StoragePaths.ResolvePath(p.Id), Strings.Gr());
        Directory.CreateDirectory(StoragePaths.ResolvePath(failing.Id));
        File.WriteAllText(Counter(failing), "2");
        Directory.CreateDirectory(StoragePaths.ResolvePath(main.Id));
        File.WriteAllText(Counter(main), "1");
        try
        {
            using var refused = ProfileSession.Start(failing.Id);
            Assert.Equal(Strings.GS() + "2" + Strings.Gs(), refused!.FailureMessage);
            Assert.Equal("2", File.ReadAllText(Counter(failing)));

            using (var session = ProfileSession.Start(main.Id))
            {
                Assert.Null(session!.FailureMessage);
                Assert.Equal("Main", App.ProfileName);
                Assert.Equal(StoragePaths.ResolvePath(main.Id), StoragePaths.ResolvedBasePath());
                Assert.True(ProfileStorage.IsRunning(main.Id));
                Assert.Null(ProfileSession.Start(main.Id));   // a second start while it is open
                Assert.True(ProfileStorage.IsRunning(main.Id));
                Assert.Equal("2", File.ReadAllText(Counter(main)));
                session.PageUp();
                Assert.Equal("1", File.ReadAllText(Counter(main)));
            }
            Assert.False(ProfileStorage.IsRunning(main.Id));
            Assert.False(File.Exists(Counter(main)));
            Assert.True(ProfileStorage.IsRunning(failing.Id));
        }
        finally { StoragePaths.BasePath = null!; }
    }
}
