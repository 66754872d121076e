/*
 * Opens a playback endpoint and builds a shared-mode, event-driven player in the device's mix
 * format, optionally tagged for calls. A MonoRenderProvider feeds the player by pulling frames
 * through the current Render callback. Start and Stop toggle playback under a lock, and Stop sets
 * _stopRequested first, so the PlaybackStopped handler reports only unrequested stops that carry
 * an error. Stop returns without waiting for the player to finish stopping.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Dorlatix.Core.Audio;

/// <summary>Knobs for <see cref="WasapiRenderEndpoint"/>.</summary>
/// <param name="ForCalls">
/// The render stream plays a call and is tagged with the communications stream category.
/// </param>
public sealed record WasapiRenderOptions(bool ForCalls = false);

/// <summary>
/// Render through the OS mixer in shared mode, event-driven, in the device's mix format. Mono
/// frames from <see cref="Render"/> are spread over the device's channels by the render provider.
/// </summary>
public sealed class WasapiRenderEndpoint : IAudioOutputEndpoint
{
    /// <summary>
    /// The buffer latency requested from the builder. <see cref="LatencyMilliseconds"/> is what the
    /// driver actually granted.
    /// </summary>
    private const int FallbackLatencyMilliseconds = 40;

    private readonly AudioDevice _device;
    private readonly MMDevice _mmDevice;
    private readonly WasapiPlayer _player;
    private readonly MonoRenderProvider _provider;
    /// <summary>
    /// Written under the lock by Start and Stop, and by OnPlaybackStopped from the player's thread
    /// after an error stop.
    /// </summary>
    private bool _running;
    private bool _disposed;
    private volatile bool _stopRequested;
    private readonly Lock _lock = new();

    public WasapiRenderEndpoint(AudioDevice device, WasapiRenderOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(device);

        _device = device;
        _mmDevice = WasapiSupport.Open(device, AudioDeviceKind.Playback);

        // Declared outside the try so the catch can dispose a player that was built but then
        // failed in Init.
        WasapiPlayer? player = null;
        try
        {
            var forCalls = options?.ForCalls ?? false;

            player = WasapiSupport.WithoutSynchronizationContext(() =>
            {
                var builder = new WasapiPlayerBuilder()
                    .WithDevice(_mmDevice)
                    .WithSharedMode()
                    .WithEventSync()
                    .WithLatency(FallbackLatencyMilliseconds)
                    .WithLowLatency(false)
                    .WithMmcssThreadPriority(WasapiSupport.MmcssTask);

                if (forCalls)
                {
                    builder = builder.WithCategory(AudioStreamCategory.Communications);
                }

                return builder.Build();
            });

            var format = player.DeviceMixFormat;
            // The lambda reads Render on each use, so Render can be assigned or replaced after
            // construction.
            _provider = new MonoRenderProvider(format, () => Render, format.SampleRate);
            player.PlaybackStopped += OnPlaybackStopped;
            player.Init(_provider);
            _player = player;
        }
        catch (Exception error)
        {
            // On any failure the player and the device are disposed, then a mapped device error or
            // the original exception is rethrown.
            player?.Dispose();
            _mmDevice.Dispose();
            if (WasapiSupport.Map(error, device) is { } mapped)
            {
                throw mapped;
            }
            throw;
        }
    }

    public event EventHandler<EndpointStoppedEventArgs>? Stopped;

    public string Name => _device.Name;

    public double SampleRate => Format.SampleRate;

    public DeviceFormat Format => _provider.Format;

    public AudioRenderCallback? Render { get; set; }

    /// <summary>Whether event-driven rendering is running — false after the device drops to polling.</summary>
    public bool LowLatencyActive => _player.LowLatencyActive;

    public string LowLatencyUnavailableReason => _player.LowLatencyUnavailableReason;

    /// <summary>The buffering the driver settled on, in milliseconds.</summary>
    public int LatencyMilliseconds => _player.LatencyMilliseconds;

    public void Start()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Calling Start while already running does nothing.
            if (_running)
            {
                return;
            }

            // Cleared so that an error stop during this run is reported again.
            _stopRequested = false;
            try
            {
                _player.Play();
            }
            catch (Exception error) when (WasapiSupport.Map(error, _device) is { } mapped)
            {
                throw mapped;
            }

            _running = true;
            Log.Info($"render {Name}: {Format}, " + (LowLatencyActive
                ? $"low latency {LatencyMilliseconds} ms"
                : $"standard {LatencyMilliseconds} ms (low latency unavailable: {LowLatencyUnavailableReason})"));
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_running)
            {
                return;
            }

            _running = false;
            // Set before the player stops so the resulting PlaybackStopped counts as requested.
            _stopRequested = true;
            _player.Stop();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Marked under the lock so later Start calls throw and a second Dispose returns at
            // once.
            _disposed = true;
        }

        Stop();
        _player.Dispose();
        _mmDevice.Dispose();
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Requested stops and stops without an exception are silent; otherwise the endpoint is
        // marked not running, so a later Start plays again.
        if (_stopRequested || e.Exception is not { } error)
        {
            return;
        }

        _running = false;
        WasapiSupport.RaiseStopped(this, Stopped, WasapiSupport.Map(error, _device) ?? error);
    }
}
