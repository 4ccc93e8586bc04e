namespace Conflux.Setup
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Conflux.Launcher.GameManifest))]
    internal sealed partial class BridgeManifestJson
        : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
