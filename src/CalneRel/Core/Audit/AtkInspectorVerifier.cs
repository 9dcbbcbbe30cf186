using System;
using System.Security.Cryptography;
using System.Text;

namespace CalneRel.Core.Audit
{
    /// <summary>
    /// The Regulator's password verifier.
    ///
    /// Format (versioned and self-describing, so the constants can be raised later without breaking verification of
    /// stored regulator accounts):
    ///
    ///       v1$<iterations>$<salt base64>$<hash base64>
    ///
    /// PBKDF2-HMAC-SHA256, 600,000 iterations, 32-byte salt and hash: the OWASP Password Storage sheet's 2023
    /// recommendation.
    /// </summary>
    public static class AtkInspectorVerifier
    {
        public const string Version = "v1";

        /// <summary>
        /// OWASP's 2023 recommendation for PBKDF2-HMAC-SHA256.
        /// </summary>
        public const int DefaultIterations = 600_000;

        /// <summary>The lowest cost Verify() will accept, so a record cannot be parsed while claiming a token cost.</summary>
        public const int MinimumIterations = 210_000;

        public const int SaltBytes = 32;
        public const int HashBytes = 32;

        /// <summary>True when the stored record is one this verifier understands at an acceptable cost.</summary>
        public static bool IsUsable(string? verifier) => TryParse(verifier, out _, out _, out _);

        /// <summary>
        /// Checks an attempt against a stored verifier.
        ///
        /// An attempt against a record this verifier does not understand is <b>rejected, not accepted</b>.
        /// </summary>
        public static bool Verify(string? attempt, string? verifier)
        {
            // The record is parsed before the attempt is checked, so an unreadable or too-cheap
            // record fails the same way whatever the attempt is.
            if (!TryParse(verifier, out var iterations, out var salt, out var expected))
                return false;   // a record this verifier does not understand is rejected and cannot be verified

            // An empty attempt never reaches PBKDF2, so it costs nothing and never matches.
            if (string.IsNullOrEmpty(attempt)) return false;

            // The derived length follows the stored hash, which TryParse has already held to
            // HashBytes.
            var actual = Derive(attempt, salt, iterations, expected.Length);
            // FixedTimeEquals takes the same time however many leading bytes match, so timing does
            // not reveal a partial match.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        /// <summary>Creates a verifier for a new password, using a fresh cryptographically random salt.</summary>
        public static string Create(string password, int iterations)
        {
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("A verifier cannot be created for an empty password.", nameof(password));

            // The same floor TryParse applies, so a record made here can always be verified.
            if (iterations < MinimumIterations)
                throw new ArgumentOutOfRangeException(nameof(iterations), iterations,
                    $"PBKDF2-HMAC-SHA256 iterations must be at least {MinimumIterations}: a weakened " +
                    "verifier can be attacked offline by anyone who reads one artifact.");

            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var digest = Derive(password, salt, iterations, HashBytes);
            // Example layout: "v1$600000$<44 base64 chars>$<44 base64 chars>"; 32 bytes encode to
            // 44 base64 characters.
            return string.Join('$', Version, iterations, Convert.ToBase64String(salt), Convert.ToBase64String(digest));
        }

        private static byte[] Derive(string password, byte[] salt, int iterations, int length)
            => Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                length);

        private static bool TryParse(
            string? verifier, out int iterations, out byte[] salt, out byte[] hash)
        {
            iterations = 0;
            salt = Array.Empty<byte>();
            hash = Array.Empty<byte>();

            if (string.IsNullOrWhiteSpace(verifier)) return false;

            // Base64 never contains '$', so a split into exactly four parts is unambiguous.
            var parts = verifier!.Trim().Split('$');
            if (parts.Length != 4) return false;
            if (!string.Equals(parts[0], Version, StringComparison.Ordinal)) return false;
            if (!int.TryParse(parts[1], out iterations)) return false;
            // A record that claims fewer than MinimumIterations is refused outright rather than
            // verified cheaply.
            if (iterations < MinimumIterations) return false;

            try
            {
                salt = Convert.FromBase64String(parts[2]);
                hash = Convert.FromBase64String(parts[3]);
            }
            catch (FormatException)
            {
                return false;
            }

            // Lengths are checked after decoding, so base64 that is valid but too short or too
            // long is still rejected.
            return salt.Length == SaltBytes && hash.Length == HashBytes;
        }
    }
}
