using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CalneRel.Core.Licensing
{
    /// <summary>
    /// CANONICALIZATION (READ THIS BEFORE DEPLOYING)
    ///
    /// The string that is hashed and signed is produced by <see cref="Build"/>. Every separator, every
    /// term (prefix, alg, key id, IDs, modules, device policy) and every value format (timestamps) is part
    /// of the license contract. Both ends must produce the same string from a <see cref="LicensePayload"/>
    /// plus the envelope <c>alg</c> and <c>key_id</c>.
    /// Any change here is a breaking change to every already-installed license.
    /// </summary>
    public static class LicenseCanonical
    {
        /// <summary>
        /// N only trims and never escapes these characters, so term boundaries rely on field values
        /// not containing them.
        /// </summary>
        private const char Sep = '\u001F';     // between terms
        private const char ListSep = '\u001E'; // between modules

        /// <summary>
        /// Matches the version that Build emits.
        /// </summary>
        public const int CurrentVersion = 2;

        /// <summary>
        /// Canonical string whose bytes are hashed and signed. Pure function of its inputs, so both ends
        /// compute the identical string.
        /// </summary>
        public static string Build(LicensePayload payload, string alg, string keyId)
        {
            // Build always emits v2; pointing it elsewhere changes the bytes signed for every new
            // license.
            return BuildV2(payload, alg, keyId);
        }

        /// <summary>
        /// Canonical v2 contract. The verifier chooses v2 or the v1 fallback deliberately; the
        /// canonicalizer never sniffs fields to guess a version.
        /// </summary>
        public static string BuildV2(LicensePayload payload, string alg, string keyId)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            var p = payload;
            var dp = p.DevicePolicy;
            StringBuilder b = new StringBuilder();
            // The version prefix comes first, so v1 and v2 strings for the same payload never
            // coincide.
            b.Append("license.v2").Append(Sep);
            b.Append(N(alg)).Append(Sep);
            b.Append(N(keyId)).Append(Sep);
            b.Append(N(p.LicenseId)).Append(Sep);
            b.Append(N(p.CustomerName)).Append(Sep);
            b.Append(N(p.BusinessNui)).Append(Sep);
            b.Append(N(p.FiscalUnit)).Append(Sep);
            b.Append(N(p.BranchId)).Append(Sep);
            b.Append(N(p.PosId)).Append(Sep);
            // Environment and ApplicationId appear only in v2; v1 omits the terms entirely rather
            // than leaving them empty.
            b.Append(N(p.Environment)).Append(Sep);
            b.Append(N(p.ApplicationId)).Append(Sep);
            b.Append(Iso(p.ValidFrom)).Append(Sep);
            b.Append(Iso(p.ValidUntil)).Append(Sep);
            b.Append(Iso(p.IssuedAt)).Append(Sep);
            b.Append(N(p.Issuer)).Append(Sep);
            b.Append(Modules(p.Modules)).Append(Sep);
            // A null DevicePolicy renders as empty mode, 0, false, false and empty notes,
            // identical to a policy holding exactly those values.
            b.Append(N(dp?.Mode)).Append(Sep);
            // Invariant culture keeps the number free of locale-specific digits or grouping.
            b.Append((dp?.MaxDevices ?? 0).ToString(CultureInfo.InvariantCulture)).Append(Sep);
            b.Append(Bool(dp?.RequiresFiscalDeviceBinding ?? false)).Append(Sep);
            b.Append(Bool(dp?.AllowAdminTransfer ?? false)).Append(Sep);
            b.Append(N(dp?.Notes));
            return b.ToString();
        }

        /// <summary>
        /// Legacy v1 string. Runtime verification never selects it by inspecting payload fields or expiry.
        /// </summary>
        public static string BuildV1(LicensePayload payload, string alg, string keyId)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            var p = payload;
            var dp = p.DevicePolicy;
            StringBuilder b = new StringBuilder();
            b.Append("license.v1").Append(Sep);
            b.Append(N(alg)).Append(Sep);
            b.Append(N(keyId)).Append(Sep);
            b.Append(N(p.LicenseId)).Append(Sep);
            b.Append(N(p.CustomerName)).Append(Sep);
            b.Append(N(p.BusinessNui)).Append(Sep);
            b.Append(N(p.FiscalUnit)).Append(Sep);
            b.Append(N(p.BranchId)).Append(Sep);
            b.Append(N(p.PosId)).Append(Sep);
            b.Append(Iso(p.ValidFrom)).Append(Sep);
            b.Append(Iso(p.ValidUntil)).Append(Sep);
            b.Append(Iso(p.IssuedAt)).Append(Sep);
            b.Append(N(p.Issuer)).Append(Sep);
            b.Append(Modules(p.Modules)).Append(Sep);
            b.Append(N(dp?.Mode)).Append(Sep);
            b.Append((dp?.MaxDevices ?? 0).ToString(CultureInfo.InvariantCulture)).Append(Sep);
            b.Append(Bool(dp?.RequiresFiscalDeviceBinding ?? false)).Append(Sep);
            b.Append(Bool(dp?.AllowAdminTransfer ?? false)).Append(Sep);
            b.Append(N(dp?.Notes));
            return b.ToString();
        }

        public static IEnumerable<(int Version, string Canonical)> Candidates(
            LicensePayload payload,
            string alg,
            string keyId)
        {
            // v2 is yielded first, so a verifier trying candidates in order prefers the current
            // contract.
            yield return (2, BuildV2(payload, alg, keyId));
            yield return (1, BuildV1(payload, alg, keyId));
        }

        private static string Modules(IReadOnlyList<string> modules)
        {
            // Null and empty lists both render as an empty term. Order is kept as given, so
            // reordering modules changes the signed string.
            if (modules == null || modules.Count == 0) return "";
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < modules.Count; i++)
            {
                if (i > 0) b.Append(ListSep);
                b.Append(N(modules[i]));
            }
            return b.ToString();
        }

        /// <summary>Stable UTC ISO-8601 with fixed 7-fractional-digit precision (ticks, 100ns).</summary>
        private static string Iso(DateTime dt)
        {
            // Unspecified is relabelled as UTC, not converted; only Local goes through the
            // device's time zone.
            DateTime utc = dt.Kind == DateTimeKind.Utc ? dt
                        : dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime()
                        : DateTime.SpecifyKind(dt, DateTimeKind.Utc); // treat Unspecified as UTC
            // Always 28 characters: seven fractional digits are written even when they are zero.
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        }

        private static string Bool(bool b) => b ? "true" : "false";

        /// <summary>
        /// Only trims; case is preserved, unlike the lower-cased idempotency keys.
        /// </summary>
        private static string N(string? s) => (s ?? string.Empty).Trim();
    }
}
