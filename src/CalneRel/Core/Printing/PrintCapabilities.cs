namespace CalneRel.Core.Printing;

/// <summary>What a printer's output can render.</summary>
[Flags]
public enum PrintCapabilities
{
    Raster = 1,
}
