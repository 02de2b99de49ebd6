using Newtonsoft.Json;

namespace Deployment.Repository.Versioning;

/// <summary>
/// Writes a <see cref="SemanticVersion"/> as a JSON string (build metadata kept) and reads it back.
/// </summary>
public sealed class SemanticVersionConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(SemanticVersion);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) =>
        reader.TokenType == JsonToken.Null ? null : new SemanticVersion(reader.Value!.ToString()!);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is SemanticVersion version)
        {
            writer.WriteValue(version.HasMetadata ? $"{version}+{version.Metadata}" : version.ToString());
        }
        else
        {
            writer.WriteNull();
        }
    }
}
