/*
 * Reduces raw exception text to bounded support evidence. Message and Frames both run StripPaths
 * first, so directory parts drop out and only the final name remains, and then they flatten
 * whitespace and truncate. Fingerprint hashes an exception type together with the first frame that
 * Frames kept. Utc relabels a DateTime as UTC without converting it and prints it in round-trip
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CalneRel.Core.Support;

/// <summary>
/// Pure, deterministic redaction privacy boundary. MessageMax = 300, FrameMax = 24, InnerMax = 5,
/// 200-char frame cap, 16-hex SHA-256 fingerprint.
/// </summary>
public static class SupportEvidenceRedactor
{
    public const int MessageMax = 300; // 300
    public const int FrameMax = 24; // 24
    public const int InnerMax = 5; // 5

    /// <summary>
    /// Group 1 keeps the last segment, so "C:\src\Foo.cs" becomes "Foo.cs"; spaces are allowed, so
    /// the capture stops only at an excluded character such as ':'.
    /// </summary>
    private static readonly Regex WindowsPath = new(@"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*([^\\/:*?""<>|\r\n]*)", RegexOptions.Compiled);
    /// <summary>
    /// Needs at least one "/dir/" before the name, so a lone "/x" is left as is.
    /// </summary>
    private static readonly Regex UnixPath = new(@"/(?:[^/\0\s]+/)+([^/\0\s]*)", RegexOptions.Compiled);
    private static readonly Regex Control = new(@"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", RegexOptions.Compiled);

    // Path -> basename; directory tails are PII, file names are kept.
    public static string StripPaths(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string s = WindowsPath.Replace(text, m => m.Groups[1].Value);
        return UnixPath.Replace(s, m => m.Groups[1].Value);
    }

    public static string Message(string? raw, int max = MessageMax)
    {
        string s = StripPaths(raw ?? "");
        // Control skips tab, CR and LF; CR and LF become spaces here, and a lone tab survives
        // because the next step collapses only runs of two or more.
        s = Control.Replace(s, " ").Replace('\r', ' ').Replace('\n', ' ');
        s = Regex.Replace(s, @"\s{2,}", " ").Trim();
        return s.Length <= max ? s : s[..max];
    }

    // "at X in file:line N" -> "at X in file:N", paths stripped, <=200 chars, first FrameMax.
    public static List<string> Frames(string? stackTrace, int max = FrameMax)
    {
        var frames = new List<string>();
        if (string.IsNullOrWhiteSpace(stackTrace)) return frames;
        foreach (var line in stackTrace.Split('\n'))
        {
            if (frames.Count >= max) break;
            var t = line.Trim();
            if (t.Length == 0 || !t.StartsWith("at ", StringComparison.Ordinal)) continue;
            var body = StripPaths(t[3..]).Replace(":line ", ":").Trim();
            body = Regex.Replace(body, @"\s{2,}", " ");
            if (body.Length > 200) body = body[..200];
            if (body.Length > 0) frames.Add(body);
        }
        return frames;
    }

    // SHA256(exceptionType + "\x1F" + topframe)[0..16hex]. InvariantCulture-free, no DateTime.
    public static string Fingerprint(string exceptionType, IEnumerable<string>? frames)
    {
        string top = (frames?.FirstOrDefault()) ?? "";
        string src = exceptionType + "\u001F" + top;
        // The separator keeps type "AB" with frame "C" apart from type "A" with frame "BC".
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(src)), 0, 8).ToLowerInvariant();
    }

    // ISO-8601 UTC at fixed -O precision.
    public static string Utc(DateTime value) =>
        DateTime.SpecifyKind(value, DateTimeKind.Utc)
            .ToString("O", System.Globalization.CultureInfo.InvariantCulture);
}
