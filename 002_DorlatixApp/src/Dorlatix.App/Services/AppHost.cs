/*
 * Assembles the application's dependency-injection container on the Generic Host and returns the
 * built host. Most services are singletons, so components that ask for the same type share one
 * clock, one HttpClient and one settings store. The per-page view models are transient. The
 * updater reaches the call view model through a closure rather than a constructor argument.
 * TryGetObserver resolves the device watcher separately so that an unavailable audio service is
 * logged instead of stopping startup.
 */
using System.Net.Http;
using Hosting = Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Dorlatix.App.ViewModels;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.Services;

/// <summary>The application's service graph: the single place a component is chosen over a platform seam or over another component.
/// Built on the Generic Host with its defaults disabled. Registrations stay lazy: nothing activates until a consumer resolves it.</summary>
public static class AppHost
{
    public static Hosting.IHost Build(DispatcherQueue uiQueue)
    {
        ArgumentNullException.ThrowIfNull(uiQueue);

        // With DisableDefaults set, the builder adds no default configuration sources and no
        // default logging providers; everything the app uses is registered explicitly below.
        var builder = Hosting.Host.CreateApplicationBuilder(new Hosting.HostApplicationBuilderSettings { DisableDefaults = true });
        var services = builder.Services;

        // The time-dependent services below, including the translator and playground factories,
        // take this one TimeProvider instance.
        services.AddSingleton(TimeProvider.System);
        // The UI thread wrapper is created right here from the given queue, not through a factory
        // on first resolve.
        services.AddSingleton<IUiThread>(new DispatcherUiThread(uiQueue));
        // This one HttpClient is shared by the API client, telemetry, the audio-device installer
        // and the updater.
        services.AddSingleton(_ => new HttpClient());

        services.AddSingleton(provider => new DorlatixApi(provider.GetRequiredService<HttpClient>(), null, provider.GetRequiredService<TimeProvider>()));
        // Credentials are loaded for the API's Origin, so resolving them first constructs
        // DorlatixApi.
        services.AddSingleton(provider => AppCredentials.Load(provider.GetRequiredService<DorlatixApi>().Origin));

        services.AddSingleton(_ => new SettingsStore(AppPaths.Settings));

        services.AddSingleton(provider =>
        {
            var time = provider.GetRequiredService<TimeProvider>();
            return new TranslatorFactory(config => new Translator(config, time));
        });
        services.AddSingleton(provider =>
        {
            var time = provider.GetRequiredService<TimeProvider>();
            return new PlaygroundFactory(config => new EnginePlayground(new Playground(config, time)));
        });
        services.AddSingleton(_ => new DeviceLister(() => AudioDevices.List()));
        services.AddSingleton(provider => new AudioDeviceObserver(provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<ISecretStore, CredentialManagerStore>();
        services.AddSingleton<IShell, WindowsShell>();
        services.AddSingleton<IClipboard, WindowsClipboard>();
        services.AddSingleton(provider => new AccountCache(AppPaths.LocalData, provider.GetRequiredService<DorlatixApi>().Origin, provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton(_ => new InstallIdentity(Hardware.MachineId, InstallSource.Read()));
        services.AddSingleton(_ => new OpenAiKeyProbe((key, token) => OpenAiAuth.CheckAsync(key, token)));
        // The cast gives the method group the delegate type MicrophoneProbe, which becomes the
        // registered service type.
        services.AddSingleton(_ => (MicrophoneProbe)WindowsShell.ProbeMicrophoneAsync);

        services.AddSingleton(provider =>
        {
            var client = provider.GetRequiredService<HttpClient>();
            var options = TelemetryOptions.FromEnvironment();
            var store = provider.GetRequiredService<SettingsStore>();
            // EnsureInstallId supplies the id telemetry reports, and its out value is discarded.
            return new Telemetry(client, options, store.EnsureInstallId(out _), provider.GetRequiredService<TimeProvider>());
        });
        // ITelemetry forwards to the Telemetry singleton, so both service types resolve to one
        // instance instead of two.
        services.AddSingleton<ITelemetry>(provider => provider.GetRequiredService<Telemetry>());
        services.AddSingleton<IUpdateInstaller, MsiInstaller>();
        services.AddSingleton<IAudioDeviceInstaller>(provider => new VendorAudioDeviceInstaller(
            provider.GetRequiredService<HttpClient>(), AppPaths.AudioDevices, AppPaths.Driver, provider.GetRequiredService<DeviceLister>(), provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton(provider => new Updater(
            provider.GetRequiredService<HttpClient>(),
            UpdaterOptions.FromEnvironment(),
            provider.GetRequiredService<IUpdateInstaller>(),
            provider.GetRequiredService<IUiThread>(),
            provider.GetRequiredService<TimeProvider>(),
            () => provider.GetRequiredService<CallViewModel>().IsRunning));

        services.AddSingleton<CallViewModel>();
        services.AddSingleton<AccountViewModel>();
        services.AddSingleton<UpdateViewModel>();
        services.AddSingleton<LanguageRelaunch>();

        // Transient view models are built fresh on each resolve and hold no state between pages.
        services.AddTransient<OnboardingViewModel>();
        services.AddTransient(provider => new RecordingsViewModel(provider.GetRequiredService<IShell>(), AppPaths.Recordings));
        services.AddTransient<DevicesViewModel>();
        services.AddTransient<LanguagesViewModel>();
        services.AddTransient<OptionsViewModel>();
        services.AddTransient<MainViewModel>();

        return builder.Build();
    }

    /// <summary>A watcher the application can run without, or null once the failure is logged.</summary>
    public static AudioDeviceObserver? TryGetObserver(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Only AudioServiceUnavailableException is caught; any other construction failure still
        // propagates to the caller.
        try
        {
            return services.GetRequiredService<AudioDeviceObserver>();
        }
        catch (AudioServiceUnavailableException error)
        {
            Log.Warn($"device changes will not be watched: {error.Message}");
            return null;
        }
    }
}
