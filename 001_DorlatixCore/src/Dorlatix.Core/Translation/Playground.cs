using Dorlatix.Core.Audio;

namespace Dorlatix.Core.Translation;

/// <summary>
/// Translation to try out without a call: your microphone, translated, on your own speakers. One
/// outgoing pipeline runs from the real microphone, with the speaker as its echo reference, to
/// the real speaker. Out of minutes it stops, rather than play your own voice back. Its state
/// changes and pipeline events run on a queue of their own and arrive as <see cref="EventRaised"/>.
/// </summary>
public sealed class Playground : IAsyncDisposable
{
    private readonly SerialQueue _queue = new("playground");
    private readonly TranslatorConfig _config;
    private readonly TimeProvider _time;
    private readonly SessionFactory _sessions;
    private TranslationPipeline? _pipeline;
    private DirectionEndpoints? _endpoints;
    private SpeechTotals _retiredSpeech;
    private volatile TranslatorState _state = TranslatorState.Idle;

    /// <summary>Resolves the microphone and speaker the config names (the real defaults when it names none).</summary>
    /// <exception cref="TranslatorSetupException">There is no microphone or no speaker.</exception>
    public Playground(TranslatorConfig config, TimeProvider? timeProvider = null)
        : this(config, timeProvider, static (credential, options, label, time) => new TranslationSession(credential, options, label, time))
    {
    }

    internal Playground(TranslatorConfig config, TimeProvider? timeProvider, SessionFactory sessions)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(sessions);
        _config = config;
        _time = timeProvider ?? TimeProvider.System;
        _sessions = sessions;

        var devices = config.MicrophoneEndpoint is null || config.SpeakerEndpoint is null ? AudioDevices.List() : [];
        Microphone = config.MicrophoneEndpoint is null ? CallDevices.Real(devices, config.Microphone, AudioDeviceKind.Recording) : null;
        Speaker = config.SpeakerEndpoint is null ? CallDevices.Real(devices, config.Speaker, AudioDeviceKind.Playback) : null;
    }

    public event EventHandler<TranslatorEvent>? EventRaised;

    /// <summary>The real microphone; null where the config supplies an endpoint in its place.</summary>
    public AudioDevice? Microphone { get; }

    /// <summary>The real speaker; null where the config supplies an endpoint in its place.</summary>
    public AudioDevice? Speaker { get; }

    /// <summary>Whether the microphone is captured with the speaker as its echo reference.</summary>
    public bool EchoCancellationActive => Volatile.Read(ref _endpoints)?.EchoCancellationActive ?? false;

    /// <summary>Your speech and its translation so far.</summary>
    public SpeechTotals Speech => Volatile.Read(ref _pipeline) is { } pipeline
        ? _retiredSpeech + SpeechTotals.Of(Direction.Outgoing, pipeline)
        : _retiredSpeech;

    /// <summary>Opens the devices and starts translating; a no-op unless idle.</summary>
    public Task StartAsync(CancellationToken cancellationToken = default) => _queue.InvokeAsync(() =>
    {
        if (_state != TranslatorState.Idle)
        {
            return;
        }

        SetState(TranslatorState.Starting);
        try
        {
            var endpoints = Open();
            Volatile.Write(ref _endpoints, endpoints);
            var pipeline = new TranslationPipeline(
                new PipelineConfig(_config.Label(Direction.Outgoing), endpoints.Input, endpoints.Output,
                    _config.Options(Direction.Outgoing), _config.Credential)
                {
                    SilenceGate = _config.SilenceGate,
                    Passthrough = false,
                },
                _time,
                _sessions);
            pipeline.EventRaised += (sender, pipelineEvent) => _queue.Post(() => Handle(sender, pipelineEvent));
            Volatile.Write(ref _pipeline, pipeline);
            pipeline.Start();
        }
        catch (Exception ex)
        {
            // What did open is released by StopAsync.
            SetState(TranslatorState.Failed, ex.Message);
            throw;
        }

        SetState(TranslatorState.Connecting);
    }, cancellationToken);

    /// <summary>Stops translating and releases the devices; a no-op when idle or already stopping.</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        var (claimed, pipeline, endpoints) = await _queue.InvokeAsync(() =>
        {
            if (_state is TranslatorState.Idle or TranslatorState.Stopping)
            {
                return (false, null, null);
            }
            SetState(TranslatorState.Stopping);
            var taken = (true, _pipeline, _endpoints);
            Volatile.Write(ref _pipeline, null);
            Volatile.Write(ref _endpoints, null);
            return taken;
        }, cancellationToken).ConfigureAwait(false);
        if (!claimed)
        {
            return;
        }

        try
        {
            if (pipeline is not null)
            {
                await pipeline.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"[{pipeline!.Label}] stop failed: {ex.Message}");
        }
        finally
        {
            endpoints?.Dispose();
        }

        var speech = pipeline is null ? default : SpeechTotals.Of(Direction.Outgoing, pipeline);
        await _queue.InvokeAsync(() =>
        {
            _retiredSpeech += speech;
            SetState(TranslatorState.Idle);
        }, CancellationToken.None).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _queue.Complete();
    }

    private DirectionEndpoints Open()
    {
        List<IDisposable> owned = [];
        try
        {
            var input = _config.MicrophoneEndpoint;
            if (input is null)
            {
                var capture = new WasapiCaptureEndpoint(Microphone!, CallDevices.CaptureOptions(_config, Speaker));
                owned.Add(capture);
                input = capture;
            }
            var output = _config.SpeakerEndpoint;
            if (output is null)
            {
                var render = new WasapiRenderEndpoint(Speaker!, new WasapiRenderOptions(ForCalls: true));
                owned.Add(render);
                output = render;
            }
            return new DirectionEndpoints(input, output, [.. owned]);
        }
        catch
        {
            owned.ForEach(disposable => disposable.Dispose());
            throw;
        }
    }

    private void Handle(object? sender, PipelineEvent pipelineEvent)
    {
        if (sender != _pipeline)
        {
            return;
        }

        switch (pipelineEvent)
        {
            case PipelineEvent.Ready when _state is TranslatorState.Connecting or TranslatorState.Reconnecting:
                SetState(TranslatorState.Live);
                break;
            case PipelineEvent.Reconnecting when _state == TranslatorState.Live:
                SetState(TranslatorState.Reconnecting);
                break;
            case PipelineEvent.Transcript { Kind: var kind, Text: var text }:
                Raise(new TranslatorEvent.Transcript(Direction.Outgoing, kind, text));
                break;
            case PipelineEvent.Balance { SecondsRemaining: var seconds }:
                Raise(new TranslatorEvent.Balance(seconds));
                break;
            case PipelineEvent.WaitingForTranslation { Waiting: var waiting }:
                Raise(new TranslatorEvent.WaitingForTranslation(Direction.Outgoing, waiting));
                break;
            case PipelineEvent.FirstAudio { Latency: var latency }:
                Raise(new TranslatorEvent.FirstAudio(Direction.Outgoing, latency));
                break;
            case PipelineEvent.Passthrough:
                // The pipeline has gone silent; the playground ends there.
                SetState(TranslatorState.OutOfMinutes);
                _ = StopAsync();
                break;
            case PipelineEvent.SignedOut:
                Raise(new TranslatorEvent.SignedOut());
                _ = StopAsync();
                break;
            case PipelineEvent.Failed { Message: var message }:
                SetState(TranslatorState.Failed, message);
                break;
            case PipelineEvent.DeviceLost { Error: var error }:
                Raise(new TranslatorEvent.DeviceLost(Direction.Outgoing));
                SetState(TranslatorState.Failed, error.Message);
                break;
        }
    }

    private void SetState(TranslatorState state, string? message = null)
    {
        if (_state == state)
        {
            return;
        }
        _state = state;
        Raise(new TranslatorEvent.StateChanged(state, message));
    }

    private void Raise(TranslatorEvent translatorEvent)
    {
        try
        {
            EventRaised?.Invoke(this, translatorEvent);
        }
        catch (Exception ex)
        {
            Log.Error($"playground event handler threw: {ex}");
        }
    }
}
