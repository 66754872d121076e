using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorlatix.Core.Api;

// AOT-safe JSON context for the account API's response models and free-form string maps.
[JsonSerializable(typeof(AccountSnapshot))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(UrlResponse))]
[JsonSerializable(typeof(OkResponse))]
[JsonSerializable(typeof(ErrorResponse))]
[JsonSerializable(typeof(CheckoutResponse))]
[JsonSerializable(typeof(PlanStartResponse))]
[JsonSerializable(typeof(RefusalResponse))]
[JsonSerializable(typeof(ReferralCheckResponse))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class ApiJsonContext : JsonSerializerContext;
