#nullable enable

namespace Conflux.Setup
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Provides a source-generated serialization context for types in the Conflux.Setup namespace.
    /// </summary>
    [JsonSerializable(typeof(RecoveryRecord))]
    internal sealed partial class SetupJson : JsonSerializerContext
    {
    }
}
