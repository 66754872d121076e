/*
 * Declares the trial pipeline: a PlaygroundFactory builds an IPlayground from a TranslatorConfig,
 * callers subscribe to EventRaised and call StartAsync, then dispose it asynchronously.
 */
using Dorlatix.Core.Translation;

namespace Dorlatix.App.Services;

/// <summary>Builds playground pipelines, replaceable by tests.</summary>
public delegate IPlayground PlaygroundFactory(TranslatorConfig config);

/// <summary>The trial pipeline.</summary>
public interface IPlayground : IAsyncDisposable
{
    event EventHandler<TranslatorEvent>? EventRaised;

    bool EchoCancellationActive { get; }

    SpeechTotals Speech { get; }

    string MicrophoneName { get; }

    Task StartAsync(CancellationToken cancellationToken = default);
}
