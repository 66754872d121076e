namespace Dorlatix.App.Services
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Dorlatix.App.Services.AppSettings))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
