using System.Text.Json;

namespace CalneRel.Core.Connector;

/// <summary>
/// How a discovered payload file identifies itself, and how to read the one piece of it we need before
/// fully parsing it: the message id.
///
/// v1 commands carry a <c>.ready.json</c> suffix.
/// </summary>
public static class ConnectorPayloadDetector
{
    public const string ReadySuffix = ".ready.json";

    /// <summary>
    /// Suffix matching ignores case, so "X.READY.JSON" also counts as a ready file.
    /// </summary>
    public static bool HasReadyName(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName)
        && fileName.EndsWith(ReadySuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-empty message id together with any one of the three marker fields implies version 1.
    /// </summary>
    public static bool HasConnectorV1Body(string? json)
    {
        // Null, empty or whitespace-only text is never treated as a v1 body.
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;

            // A messageId alone is not enough; it only signals v1 alongside one of the marker
            // fields.
            var hasMessageId = HasNonEmpty(document.RootElement, "messageId");
            var hasOperation = HasNonEmpty(document.RootElement, "operation");
            var hasLines = document.RootElement.TryGetProperty("lines", out var lines)
                           && lines.ValueKind == JsonValueKind.Array;
            // The totalGross marker counts whatever its JSON type, even null.
            var hasTotalGross = document.RootElement.TryGetProperty("totalGross", out _);
            return hasMessageId && (hasOperation || hasLines || hasTotalGross);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Either a ready file name or a recognisable body is enough; a renamed v1 file is still
    /// detected from its body.
    /// </summary>
    public static bool IsConnectorV1(string? fileName, string? json) =>
        HasReadyName(fileName) || HasConnectorV1Body(json);

    /// <summary>
    /// The command's message id, read without the full contract model so it is available even for a
    /// command that fails validation.
    /// </summary>
    public static bool TryReadMessageId(string? json, out string messageId)
    {
        // The out value is the empty string on every failure path, never null.
        messageId = "";
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            if (!document.RootElement.TryGetProperty("messageId", out var element)
                || element.ValueKind != JsonValueKind.String)
                return false;

            var value = element.GetString();
            // Blank strings are rejected before GUID parsing.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Only a non-empty GUID in its hyphenated form is accepted.
            if (!Guid.TryParseExact(value, "D", out var parsed) || parsed == Guid.Empty)
                return false;

            // The original string is returned as read, not the parsed GUID reformatted.
            messageId = value;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A property that is present but not a string, such as a number, counts as missing.
    /// </summary>
    private static bool HasNonEmpty(JsonElement obj, string property) =>
        obj.TryGetProperty(property, out var element)
        && element.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(element.GetString());
}
