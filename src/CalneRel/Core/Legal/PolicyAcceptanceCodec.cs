using System.Text.Json;

namespace CalneRel.Core.Legal;

/// <summary>The single-line JSON form of a policy acceptance kept in the settings store.</summary>
public static class PolicyAcceptanceCodec
{
    public static string Serialize(PolicyAcceptanceRecord record) => JsonSerializer.Serialize(record);

    /// <summary>Null for an absent or unreadable value.</summary>
    public static PolicyAcceptanceRecord? TryDeserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<PolicyAcceptanceRecord>(json); }
        catch (JsonException) { return null; }
    }
}
