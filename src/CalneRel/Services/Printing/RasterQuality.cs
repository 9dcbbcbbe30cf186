/*
 * Chooses between one-bit thermal and high-fidelity raster output.
 */
namespace CalneRel.Services.Printing;

public enum RasterQuality
{
    ThermalOneBit,
    HighFidelity
}
