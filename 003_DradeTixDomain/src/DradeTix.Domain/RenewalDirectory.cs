/*
 * Renewal directory records: each entry has a name, id, logo and people with roles, serialized by
 * System.Text.Json under one-letter property names.
 */
using System.Text.Json.Serialization;

namespace DradeTix.Domain;

public sealed record RenewalDirectoryEntry(
    [property: JsonPropertyName("n")] string Name,
    [property: JsonPropertyName("i")] string Id,
    [property: JsonPropertyName("l")] string Logo,
    [property: JsonPropertyName("p")] List<RenewalPersonEntry> People);

public sealed record RenewalPersonEntry(
    [property: JsonPropertyName("n")] string Name,
    [property: JsonPropertyName("r")] string Role);
