namespace Dorlatix.Core.Reports
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Dorlatix.Core.Reports.ProblemReport))]
    internal sealed partial class ReportJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
