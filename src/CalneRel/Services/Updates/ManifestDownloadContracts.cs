using System;

namespace CalneRel.Services.Updates;

/// <summary>Progress reported by an artifact download.</summary>
public readonly record struct ArtifactDownloadProgress(long BytesReceived, long TotalBytes)
{
    /// <summary>
    /// An unknown or zero total reports 0; overshooting bytes are capped at 1, e.g. 150 of 100
    /// gives 1.0.
    /// </summary>
    public double Fraction => TotalBytes <= 0 ? 0d : Math.Clamp((double)BytesReceived / TotalBytes, 0d, 1d);
}

/// <summary>
/// Outcome of downloading one update artifact: either the downloaded file with
/// its SHA-256, or a failure code.
/// </summary>
public sealed record ArtifactDownloadResult
{
    public required bool Ok { get; init; }
    public required string Code { get; init; }
    public string? FilePath { get; init; }
    public string? Sha256 { get; init; }

    public static ArtifactDownloadResult Success(string path, string sha256) => new()
    {
        Ok = true,
        Code = "update.ready_to_install",
        FilePath = path,
        Sha256 = sha256,
    };

    /// <summary>
    /// A failure carries only its code; FilePath and Sha256 stay null.
    /// </summary>
    public static ArtifactDownloadResult Fail(string code) => new() { Ok = false, Code = code };
}
