using System.Net.WebSockets;
using Dorlatix.Core.Audio;

namespace Dorlatix.Core.Translation;

/// <summary>Makes the session a pipeline sends through; replaced in tests.</summary>
internal delegate TranslationSession SessionFactory(
    TranslationCredential credential, TranslationOptions options, string label, TimeProvider time);

/// <summary>Opens one direction's capture and render endpoints.</summary>
internal delegate DirectionEndpoints EndpointOpener(Direction direction);

/// <summary>Asks OpenAI whether an API key is good; <see cref="OpenAiAuth.CheckAsync"/> in the product.</summary>
internal delegate Task<OpenAiKeyVerdict> OpenAiKeyCheck(string apiKey, CancellationToken cancellationToken);

/// <summary>Opens a connected WebSocket for a request.</summary>
internal delegate Task<WebSocket> WebSocketConnector(ConnectRequest request, CancellationToken cancellationToken);

/// <summary>Where a session connects and the <c>Authorization</c> header it sends.</summary>
internal sealed record ConnectRequest(Uri Uri, string Authorization);
