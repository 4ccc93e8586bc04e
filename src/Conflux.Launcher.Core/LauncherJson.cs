namespace Conflux.Launcher;

/// <summary>Source-generated, trim-safe JSON metadata for the launcher contracts.</summary>
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Conflux.Launcher.GameIndex))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Conflux.Launcher.GameManifest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Conflux.Launcher.GameFile))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Conflux.Launcher.BridgeMigration.Receipt))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Conflux.Launcher.GameVersionStore.PointerRecord))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Conflux.Launcher.InstallationLayout.LayoutMarker))]
internal sealed partial class LauncherJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
