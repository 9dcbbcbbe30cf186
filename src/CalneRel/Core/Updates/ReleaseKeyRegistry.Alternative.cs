using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace CalneRel.Core.Updates
{
    /// <summary>
    /// Baked P-256 public keys accepted when authenticating signed release
    /// envelopes, looked up by their <c>kid</c> strings.
    /// </summary>
    public sealed class ReleaseKeyRegistry : IReleaseKeyRegistry
    {
        /// <summary>OID for secp256r1 / NIST P-256 (named curve in SPKI).</summary>
        public const string P256Oid = "1.2.840.10045.3.1.7";

        /// <summary>Upper bound on simultaneously trusted keys: BUILD
        /// `PlanetReleaseProdSpkiB64` plus optional `PlanetReleaseProdSpkiB642`.</summary>
        public const int MaxKeys = 2;

        private readonly Dictionary<string, byte[]> _keys;

        private ReleaseKeyRegistry(Dictionary<string, byte[]> keys) => _keys = keys;

        /// <summary>True when at least one key is baked into the client.</summary>
        public bool HasAnyKey => _keys.Count > 0;

        /// <summary>The key ids the client currently trusts — exposed so the
        /// rotation log line can enumerate them without leaking key bytes.</summary>
        public IReadOnlyCollection<string> KeyIds => _keys.Keys.ToArray();

        /// <inheritdoc />
        public byte[]? Find(string? keyId)
        {
            if (string.IsNullOrWhiteSpace(keyId))
            {
                return null;
            }

            // Lookup is ordinal and case-sensitive, and the id is used untrimmed.
            return _keys.TryGetValue(keyId, out var der) ? der : null;
        }

        /// <summary>
        /// Builds a registry from &lt;kid, SPKI-DER(base64)&gt; pairs the build script
        /// bakes as assembly metadata. Each key must be a P-256
        /// <c>SubjectPublicKeyInfo</c> and ids must be locally-safe.
        /// </summary>
        public static ReleaseKeyBuildResult Build(
            IReadOnlyDictionary<string, string>? keyIdToSpkiBase64)
        {
            if (keyIdToSpkiBase64 is null || keyIdToSpkiBase64.Count == 0)
            {
                // Null and empty input both succeed with Empty; the failure surfaces later, when
                // nothing verifies.
                return ReleaseKeyBuildResult.Ok(Empty);
            }

            // The count limit is checked before any parsing, so three pairs fail even if every key
            // is valid.
            if (keyIdToSpkiBase64.Count > MaxKeys)
            {
                return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.TooManyKeys, null);
            }

            var dict = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var (keyId, spkiBase64) in keyIdToSpkiBase64)
            {
                // The id is checked untrimmed, so surrounding spaces fail the character rule.
                if (string.IsNullOrWhiteSpace(keyId) || !IsWellFormedKeyId(keyId))
                {
                    return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedKeyId, keyId);
                }

                if (string.IsNullOrWhiteSpace(spkiBase64))
                {
                    return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedBase64, keyId);
                }

                byte[] der;
                try
                {
                    // The Base64 text is trimmed here, unlike the id, so stray outer whitespace in
                    // a key is tolerated.
                    der = Convert.FromBase64String(spkiBase64.Trim());
                }
                catch (FormatException)
                {
                    return ReleaseKeyBuildResult.Fail(ReleaseKeyStatus.MalformedBase64, keyId);
                }

                // The first invalid pair ends the build; the result never holds a partial
                // registry.
                var spkiCheck = ValidateP256Spki(der);
                if (spkiCheck != ReleaseKeyStatus.Ok)
                {
                    return ReleaseKeyBuildResult.Fail(spkiCheck, keyId);
                }

                dict[keyId] = der;
            }

            return ReleaseKeyBuildResult.Ok(new ReleaseKeyRegistry(dict));
        }

        /// <summary>
        /// Key IDs are local selectors, not host names. Keep them short and
        /// boring: letters, digits, <c>.</c>, <c>_</c>, and <c>-</c>.
        /// </summary>
        public static bool IsWellFormedKeyId(string keyId)
        {
            // Only ASCII letters and digits pass, unlike char.IsLetterOrDigit, which would let
            // other scripts through.
            if (string.IsNullOrWhiteSpace(keyId) || keyId.Length > 64)
            {
                return false;
            }

            foreach (var ch in keyId)
            {
                var allowed = ch is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9')
                    or '-' or '_' or '.';
                if (!allowed)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Confirms bytes are a P-256 SPKI via <see cref="ECDsa"/> import and
        /// curve identification (not a mere <c>0x30</c> DER prefix check).
        /// </summary>
        private static ReleaseKeyStatus ValidateP256Spki(byte[] der)
        {
            // A cheap size check runs before the crypto import, to refuse unusable input early.
            if (der.Length is < 60 or > 512)
            {
                return ReleaseKeyStatus.InvalidSpki;
            }

            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(der, out var read);
                // Bytes after a valid SPKI are refused, so exactly one key structure is accepted.
                if (read != der.Length)
                {
                    return ReleaseKeyStatus.InvalidSpki;
                }

                var ep = ecdsa.ExportParameters(false);
                var curveOid = ep.Curve.Oid;
                // Curve identity is checked by OID or by either platform friendly name, because
                // the name depends on the crypto provider.
                var isP256 = curveOid.Value == P256Oid
                    || string.Equals(curveOid.FriendlyName, "nistP256", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(curveOid.FriendlyName, "ECDSA_P256", StringComparison.OrdinalIgnoreCase);
                return isP256 ? ReleaseKeyStatus.Ok : ReleaseKeyStatus.WrongCurve;
            }
            catch (CryptographicException)
            {
                // Import failures collapse into InvalidSpki; other exception types are not caught
                // here.
                return ReleaseKeyStatus.InvalidSpki;
            }
        }

        /// <summary>An empty registry that accepts nothing — no key baked.</summary>
        public static readonly ReleaseKeyRegistry Empty = new(new Dictionary<string, byte[]>(StringComparer.Ordinal));
    }
}
