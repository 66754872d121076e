using Dorlatix.Core.Translation;

namespace Dorlatix.App.Services;

/// <summary>The engine's <see cref="Playground"/>, behind <see cref="IPlayground"/>.</summary>
public sealed class EnginePlayground(Playground playground) : IPlayground
{
    private readonly Playground _playground = playground ?? throw new ArgumentNullException(nameof(playground));

    public event EventHandler<TranslatorEvent>? EventRaised
    {
        add => _playground.EventRaised += value;
        remove => _playground.EventRaised -= value;
    }

    public bool EchoCancellationActive => _playground.EchoCancellationActive;

    public SpeechTotals Speech => _playground.Speech;

    /// <summary>The microphone's name, or "System default" when the engine was handed an endpoint instead.</summary>
    public string MicrophoneName => _playground.Microphone?.Name ?? L10n.Get("System default");

    public Task StartAsync(CancellationToken cancellationToken = default) => _playground.StartAsync(cancellationToken);

    public ValueTask DisposeAsync() => _playground.DisposeAsync();
}
