using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using Dorlatix.Core.Api;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Translation;

namespace Dorlatix.Tests.App;

/// <summary>
/// The app's view models and services wired as AppHost wires them, on the service stand-in and the
/// Windows-audio stand-in; only what Windows gives the app (UI thread, clipboard, shell, Credential
/// Manager, installer) is faked. Its files live in a folder of its own.
/// </summary>
public sealed class AppHarness : IAsyncDisposable
{
    public AppHarness(ServiceFixture service, TimeProvider? time = null, string? token = null, Uri? feed = null, string? origin = null)
    {
        Time = time ?? TimeProvider.System;
        var driver = Directory.CreateDirectory(Path.Combine(Folder, "driver")).FullName;
        File.WriteAllText(Path.Combine(driver, "DorlatixAudioSetup.exe"), "");
        File.WriteAllText(Path.Combine(driver, "DorlatixAudio.inf"), "");
        Installer = new FakeInstaller(new VendorAudioDeviceInstaller(
            service.Http, Path.Combine(Folder, "AudioDevices"), driver, () => AudioDevices.List(), Time));
        Api = new DorlatixApi(service.Http, origin ?? service.Origin, Time);
        Settings = new SettingsStore(Path.Combine(Folder, "settings.json"));
        Telemetry = new Telemetry(service.Http, new TelemetryOptions(new Uri("http://127.0.0.1:9/"), false, "0.1.3", "", "", "en"), "install", Time);
        Call = new CallViewModel(config => new Translator(config, Time), Settings, new AppCredentials(token, null), Ui, Time, Telemetry);
        Account = new AccountViewModel(Api, Call, Secrets, new AccountCache(Folder, Api.Origin, Time), Settings, Shell,
            (key, _) => Task.FromResult(OpenAiAuth.Classify(key.EndsWith("bad") ? System.Net.HttpStatusCode.Unauthorized : System.Net.HttpStatusCode.OK, "{}")),
            new InstallIdentity("pc-" + Guid.NewGuid().ToString("N"), null), Time, Telemetry);
        Devices = new DevicesViewModel(() => AudioDevices.List(), Settings);
        Languages = new LanguagesViewModel(Settings);
        Recordings = new RecordingsViewModel(Shell, Path.Combine(Folder, "Recordings"));
        Updater = new Updater(service.Http, new UpdaterOptions(feed ?? new Uri(service.Origin + "/latest.json"), false, "0.1.3", Path.Combine(Folder, "Updates")),
            Installer, Ui, Time, () => Call.IsRunning);
        Main = new MainViewModel(Call, Devices, Languages, new OptionsViewModel(Settings), Settings, Account, Recordings,
            new UpdateViewModel(Updater, Call), Installer, Telemetry, Clipboard, Ui, Time, () => "US");
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dorlatix-app-" + Guid.NewGuid().ToString("N"));
    public TimeProvider Time { get; }
    public InlineUi Ui { get; } = new();
    public FakeShell Shell { get; } = new();
    public FakeClipboard Clipboard { get; } = new();
    public FakeSecrets Secrets { get; } = new();
    public FakeInstaller Installer { get; }
    public DorlatixApi Api { get; }
    public SettingsStore Settings { get; }
    public Telemetry Telemetry { get; }
    public CallViewModel Call { get; }
    public AccountViewModel Account { get; }
    public DevicesViewModel Devices { get; }
    public LanguagesViewModel Languages { get; }
    public RecordingsViewModel Recordings { get; }
    public Updater Updater { get; }
    public MainViewModel Main { get; }

    /// <summary>The onboarding window's view model, as AppHost makes it per window; <paramref name="wrap"/> may hold each playground.</summary>
    public OnboardingViewModel Onboarding(TimeProvider? time = null, Func<IPlayground, IPlayground>? wrap = null) => new(Account, Devices, Languages, Settings,
        WindowsShell.ProbeMicrophoneAsync, config => (wrap ?? (run => run))(new EnginePlayground(new Playground(config, Time))), Shell, Ui, Telemetry, time ?? Time);

    /// <summary>Waits, up to ten seconds, for <paramref name="condition"/>.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "timed out");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Call.StopAsync();
        Main.Dispose();
        Account.Dispose();
        Updater.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}

public sealed class InlineUi : IUiThread
{
    public void Post(Action action) => action();
}

public sealed class FakeShell : IShell
{
    public List<string> Opened { get; } = [];
    public List<string> Revealed { get; } = [];

    public void Open(string target) => Opened.Add(target);

    public void Reveal(string path) => Revealed.Add(path);
}

public sealed class FakeClipboard : IClipboard
{
    public string? Text { get; private set; }

    public bool SetText(string text)
    {
        Text = text;
        return true;
    }
}

public sealed class FakeSecrets : ISecretStore
{
    public Dictionary<string, string> Items { get; } = [];

    public string? Read(string item) => Items.GetValueOrDefault(item);

    public void Write(string item, string secret) => Items[item] = secret;

    public void Delete(string item) => Items.Remove(item);
}

/// <summary>
/// The installers over what Windows does: elevation runs the driver's setup, which adds the driver's
/// two endpoints to the Windows-audio stand-in; msiexec only takes the package. The rest is the app's own.
/// </summary>
public sealed class FakeInstaller(VendorAudioDeviceInstaller vendor) : IAudioDeviceInstaller, IUpdateInstaller
{
    public DriverSetup Driver => vendor.Driver!;

    public string? Installed { get; private set; }

    public Task<string> DownloadAsync(CablePackage package, Action<long, long> progress, CancellationToken cancellationToken) =>
        vendor.DownloadAsync(package, progress, cancellationToken);

    public Task<SetupOutcome> RunElevatedAsync(string setupPath, string arguments, CancellationToken cancellationToken)
    {
        NAudio.Wasapi.StandIn.StandInDevices.Add(new() { Id = "dorlatix-mic", Name = "Dorlatix Microphone", Flow = NAudio.CoreAudioApi.DataFlow.Capture });
        NAudio.Wasapi.StandIn.StandInDevices.Add(new() { Id = "dorlatix-spk", Name = "Dorlatix Speaker", Flow = NAudio.CoreAudioApi.DataFlow.Render });
        return Task.FromResult(SetupOutcome.Finished);
    }

    public Task<bool> DeviceAppearedAsync(string device, AudioDeviceKind kind, CancellationToken cancellationToken) =>
        vendor.DeviceAppearedAsync(device, kind, cancellationToken);

    public void RestartWindows()
    {
    }

    public void Install(string msiPath) => Installed = msiPath;
}
