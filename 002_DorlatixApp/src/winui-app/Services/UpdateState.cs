namespace Dorlatix.App.Services;

/// <summary>Everything the indicator needs to draw one frame.</summary>
/// <param name="Stage">Where the updater is.</param>
/// <param name="Release">The release being fetched or installed; <c>null</c> while idle.</param>
/// <param name="Received">Bytes so far.</param>
/// <param name="Total">From the asset's size, if the service reported one; <c>0</c> otherwise.</param>
/// <param name="Error">Human-readable detail for <see cref="UpdateStage.Failed"/>.</param>
public sealed record UpdateState(UpdateStage Stage, UpdateRelease? Release = null, long Received = 0, long Total = 0, string? Error = null);
