using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneRel.Core.Updates
{
    /// <summary>
    /// SEFQA2026-027 — Idempotent update re-attempt guard. The client records a
    /// <c>PendingUpdateAttempt</c> when it launches a verified update; the
    /// version+build it carries shows whether that install came up.
    /// </summary>
    public sealed record PendingUpdateAttempt
    {
        [JsonPropertyName("attempt_id")]
        public required string AttemptId { get; init; }

        [JsonPropertyName("version")]
        public required string Version { get; init; }

        [JsonPropertyName("build")]
        public required string Build { get; init; }

        [JsonPropertyName("key_id")]
        public required string KeyId { get; init; }

        [JsonPropertyName("artifact_sha256")]
        public required string ArtifactSha256 { get; init; }

        [JsonPropertyName("started_utc")]
        public required string StartedUtc { get; init; }

        public string ToJson() => JsonSerializer.Serialize(this, Options);

        public static PendingUpdateAttempt? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // Missing required properties throw during deserialisation and are caught below as
                // null.
                var parsed = JsonSerializer.Deserialize<PendingUpdateAttempt>(json, Options);
                if (parsed is null)
                {
                    return null;
                }

                // Reject a record missing any delivery-correlation field — a
                // partial record cannot prove the install it started.
                return string.IsNullOrWhiteSpace(parsed.AttemptId)
                    || string.IsNullOrWhiteSpace(parsed.Version)
                    || string.IsNullOrWhiteSpace(parsed.Build)
                    || string.IsNullOrWhiteSpace(parsed.ArtifactSha256)
                    ? null
                    : parsed;
            }
            catch (Exception)
            {
                // Any parse failure means no record, so a corrupt file never blocks startup.
                return null;
            }
        }

        /// <summary>True when the running build is the version+build the
        /// attempt launched for — the install it started came up.</summary>
        public bool Delivered(string currentVersion, string currentBuild) =>
            string.Equals(Version, currentVersion, StringComparison.Ordinal)
            && string.Equals(Build, currentBuild, StringComparison.Ordinal);

        private static readonly JsonSerializerOptions Options = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            WriteIndented = false,
        };
    }
}
