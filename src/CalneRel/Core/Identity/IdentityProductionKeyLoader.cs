using System.Reflection;
using System.Security.Cryptography;

namespace CalneRel.Core.Identity;

/// <summary>
/// Registers the identity grant-signing key the build stamps into the assembly's own
/// <see cref="AssemblyMetadataAttribute"/> entries (like the release keys). No metadata registers
/// nothing (the release gate then decides); a key id without its key, or a key that is not an
/// ECDSA P-256 public key, stops the start.
/// </summary>
public static class IdentityProductionKeyLoader
{
    public const string MetadataKid = "PlanetIdentityProdKid";
    public const string MetadataSpkiB64 = "PlanetIdentityProdSpkiB64";

    public static void RegisterFromAssemblyOrThrow(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        string? kid = null;
        string? spkiB64 = null;
        foreach (var attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (attribute.Key == MetadataKid) kid = string.IsNullOrWhiteSpace(attribute.Value) ? null : attribute.Value.Trim();
            if (attribute.Key == MetadataSpkiB64) spkiB64 = string.IsNullOrWhiteSpace(attribute.Value) ? null : attribute.Value.Trim();
        }

        if (kid is null && spkiB64 is null) return;
        if (kid is null || spkiB64 is null)
            throw new InvalidOperationException(
                $"Identity signing key metadata is incomplete: {MetadataKid} and {MetadataSpkiB64} must be set together.");

        byte[] spki;
        try
        {
            spki = Convert.FromBase64String(spkiB64);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            if (key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                throw new CryptographicException("not a P-256 key");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new InvalidOperationException($"Identity signing key '{kid}' in {MetadataSpkiB64} is not an ECDSA P-256 public key.", ex);
        }

        IdentitySigningKeys.Register(kid, spki);
    }
}
