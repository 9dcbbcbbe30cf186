/*
 * Builds a support bundle as zip bytes with a suggested file name.
 */
namespace CalneRel.Services;

public interface ISupportBundleService
{
    Task<(byte[] Zip, string SuggestedFileName)> BuildAsync(CancellationToken ct = default);
}
