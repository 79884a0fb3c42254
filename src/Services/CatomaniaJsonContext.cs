using System.Text.Json.Serialization;
using Catomania.Models;

namespace Catomania.Services;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class CatomaniaJsonContext : JsonSerializerContext
{
}
