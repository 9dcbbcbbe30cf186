/*
 * Condenses a list of readiness steps into a versioned map from step key to state name, plus a
 * flag for whether every required-group step is Ok. From builds the record, Serialize writes it
 * with System.Text.Json, and TryDeserialize reads it back, returning null for blank or malformed
 * input. AllDone is computed on each read from RequiredDone and Steps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalneRel.Core.Readiness;

/// <summary>
/// The tray's memory of its last readiness evaluation, persisted in Preferences.
/// </summary>
public sealed class SetupReadinessSummary
{
    public const int CurrentVersion = 1;
    public const string PreferenceKey = "setup.readiness.summary";
    public const string AutoExpandedKey = "setup.guide.autoexpanded";

    [JsonPropertyName("version")]
    public int Version { get; init; } = CurrentVersion;

    [JsonPropertyName("steps")]
    public Dictionary<string, string> Steps { get; init; } = new();

    [JsonPropertyName("computedUtc")]
    public DateTime ComputedUtc { get; init; }

    [JsonPropertyName("requiredDone")]
    public bool RequiredDone { get; init; }

    /// <summary>Required steps are done and every step excluding the specimen step is Ok.</summary>
    public bool AllDone
    {
        get
        {
            // An unmet required step makes AllDone false, whatever the map holds.
            if (!RequiredDone)
            {
                return false;
            }

            foreach (var step in Steps)
            {
                // The specimen entry is skipped, so a non-Ok specimen state alone still leaves
                // AllDone true.
                if (step.Key == "specimen")
                {
                    continue;
                }

                // The comparison is ordinal and case-sensitive, so a stored "ok" counts as not
                // done.
                if (!string.Equals(step.Value, "Ok", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }
    }

    public static SetupReadinessSummary From(IReadOnlyList<ReadinessStep> steps, DateTime computedUtc)
    {
        // Sized to the step count, and the ordinal comparer makes keys case-sensitive.
        var dictionary = new Dictionary<string, string>(steps.Count, StringComparer.Ordinal);
        var required = true;
        foreach (var step in steps)
        {
            // A repeated key overwrites the earlier entry, so the last step with that key wins.
            dictionary[step.Key] = step.State.ToString();
            // required starts true and can only flip to false, so an empty list gives RequiredDone
            // true.
            if (step.Group == ReadinessGroup.Required && step.State != ReadinessState.Ok)
            {
                required = false;
            }
        }

        // SpecifyKind relabels the kind as Utc without converting the clock value.
        return new SetupReadinessSummary
        {
            Version = CurrentVersion,
            ComputedUtc = DateTime.SpecifyKind(computedUtc, DateTimeKind.Utc),
            Steps = dictionary,
            RequiredDone = required,
        };
    }

    public static string Serialize(SetupReadinessSummary summary) =>
        System.Text.Json.JsonSerializer.Serialize(summary);

    public static SetupReadinessSummary? TryDeserialize(string? json)
    {
        // Null, empty or whitespace input returns null without calling the parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Only JsonException is caught, so callers see a corrupt summary and a missing one the
        // same way, as null.
        try
        {
            // A JSON null literal also yields null, and Version is taken as stored, not checked
            // against CurrentVersion.
            return System.Text.Json.JsonSerializer.Deserialize<SetupReadinessSummary>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
