using System.Security.Cryptography;
using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using Dorlatix.Core.Dsp;
using NAudio.Wasapi.StandIn;

namespace Dorlatix.Tests.App;

[Collection("Audio devices")]
public sealed class AppJobTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task Recordings_are_listed_revealed_played_and_deleted()
    {
        await using var app = new AppHarness(service);
        var folder = Path.Combine(app.Folder, "Recordings");
        Directory.CreateDirectory(folder);
        WavFile.WritePcm16(new float[48000], 48000, Path.Combine(folder, "Dorlatix 2026-05-10 03.14.15 ja→en.wav"));
        WavFile.WritePcm16(new float[24000], 48000, Path.Combine(folder, "call.wav"));

        app.Main.ShowRecordingsCommand.Execute(null);
        Assert.Equal("Recordings (2)", app.Main.RecordingsLabel);
        var japanese = app.Recordings.Items.Single(item => item.File.Languages is not null);
        Assert.Equal("ja→en · 0:01", japanese.Subtitle);

        app.Recordings.Reveal(japanese);
        app.Recordings.Play(japanese);
        app.Recordings.OpenFolderCommand.Execute(null);
        Assert.Equal([japanese.Path], app.Shell.Revealed);
        Assert.Equal([japanese.Path, folder], app.Shell.Opened);

        app.Recordings.Delete(japanese);
        Assert.False(File.Exists(japanese.Path));
        Assert.Equal("Recordings (1)", app.Main.RecordingsLabel);
    }

    [Fact]
    public async Task An_update_is_found_forgotten_when_closed_then_downloaded_verified_and_handed_to_the_installer()
    {
        var package = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(service.Releases, "Dorlatix-0.2.0.msi"), package);
        await using var app = new AppHarness(service, feed: new Uri(service.Origin + "/releases/windows/latest.json"));
        var update = app.Main.Update;
        var quit = false;
        app.Updater.QuitRequested += (_, _) => quit = true;

        await update.CheckCommand.ExecuteAsync(null);
        update.CloseCommand.Execute(null);
        Assert.False(update.ShowBanner);
        await update.CheckCommand.ExecuteAsync(null);
        Assert.Equal("Dorlatix 0.2.0 is ready to download", update.Title);
        await update.UpdateCommand.ExecuteAsync(null);

        Assert.Equal(UpdateStage.Relaunching, app.Updater.State.Stage);
        Assert.True(quit);
        Assert.Equal(package, File.ReadAllBytes(app.Installer.Installed!));
    }

    [Fact]
    public async Task Options_change_the_settings_within_their_ranges_and_are_kept()
    {
        await using var app = new AppHarness(service);
        var options = app.Main.Options;

        options.VoiceOverForIndex = 1;
        options.VoiceOverLevel = -40;
        options.Ducking = false;
        options.Captions = true;
        options.RecordCalls = true;

        Assert.Equal("-24 dB", options.VoiceOverLevelText);
        Assert.False(options.DuckLevelVisible);
        var kept = new SettingsStore(Path.Combine(app.Folder, "settings.json")).Current;
        Assert.Equal(app.Settings.Current, kept);
        Assert.Equal(("incoming", -24.0, true), (kept.VoiceOverFor, kept.VoiceOverLevel, kept.RecordCalls));
    }

    [Fact]
    public async Task Devices_list_the_real_endpoints_and_the_driver_setup_installs_its_two_devices()
    {
        await using var app = new AppHarness(service);
        app.Devices.Refresh();
        Assert.Equal(
            ["System default · Microphone (Realtek(R) Audio)", "Microphone (Realtek(R) Audio) (Default, Default for calls)"],
            app.Devices.Microphones.Select(option => option.Label));
        app.Devices.SelectedSpeaker = app.Devices.Speakers[1];
        Assert.Equal(app.Devices.Speakers[1].Query, app.Settings.Current.Speaker);
        Assert.True(app.Devices.VirtualDevicesPresent);

        var setup = app.Main.Setup;
        Assert.Equal("Install Driver", setup.SetUpLabel);
        try
        {
            await setup.SetUpCommand.ExecuteAsync(null);
            Assert.Null(setup.Error);
            Assert.Equal(AudioDeviceSetupStage.Idle, setup.Stage);
            Assert.True(app.Devices.UsesDriver);
            Assert.True(app.Call.UsesDriver);
        }
        finally
        {
            StandInDevices.Remove("dorlatix-mic");
            StandInDevices.Remove("dorlatix-spk");
        }
    }

    [Fact]
    public async Task Languages_are_chosen_and_swapped_and_another_ui_language_reopens_the_app()
    {
        await using var app = new AppHarness(service);
        var relaunch = new LanguageRelaunch(app.Settings);
        var (shown, reopened) = (false, false);
        relaunch.RelaunchRequested += (_, _) => reopened = true;

        app.Languages.MyLanguage = LanguagesViewModel.All.Single(language => language.Code == "pt");
        app.Languages.TheirLanguage = LanguagesViewModel.All.Single(language => language.Code == "ja");
        app.Languages.SwapCommand.Execute(null);
        Assert.Equal(("ja", "pt"), (app.Settings.Current.MyLanguage, app.Settings.Current.TheirLanguage));
        Assert.Equal("Your calls in Japanese and Portuguese", app.Main.Paywall.Headline);

        relaunch.ReopenOrShow(() => shown = true);
        Assert.Equal((false, true, "ja"), (shown, reopened, relaunch.Next));

        app.Languages.MyLanguage = LanguagesViewModel.All.Single(language => language.Code == "en");
        relaunch.ReopenOrShow(() => shown = true);
        Assert.True(shown);
    }
}
