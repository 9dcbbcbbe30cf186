/*
 * Turns a stored paper width in millimetres, clamped to 58–100, into characters per line and into
 * a width in hundredths of an inch.
 */
using System;

namespace CalneRel.Services;

public static class PaperWidth
{
    public const string SettingKey = "printer.paper_width";

    public const int DefaultMm = 58;

    public const int MinMm = 58;

    public const int MaxMm = 100;

    public static int ParseMm(string? stored)
    {
        // Text that does not parse, including null, falls back to 58 mm.
        if (int.TryParse(stored, out var mm)) return Math.Clamp(mm, MinMm, MaxMm);
        return DefaultMm;
    }

    public static int CharsPerLine(int mm)
    {
        var clamped = Math.Clamp(mm, MinMm, MaxMm);
        // The mapping is linear from 32 characters at 58 mm. For example, 80 mm gives 32 +
        // 22*16/22 = 48.
        return (int)Math.Round(32 + (clamped - MinMm) * 16.0 / 22.0);
    }

    public static int PrintUnitsWidth(int mm)
    {
        // For example, 58 mm gives 58 / 25.4 * 100 ≈ 228.3, which rounds to 228.
        return (int)Math.Round(Math.Clamp(mm, MinMm, MaxMm) / 25.4 * 100.0);
    }
}
