using System.Threading.Tasks;

namespace CalneRel.Core.Secrets;

/// <summary>
/// One flat secret backing (e.g. MAUI SecureStorage) addressed by physical name; the channel
/// namespacing lives in <see cref="ChannelNamespacedSecretStore"/>.
/// </summary>
public interface IRawSecretBacking
{
    Task<string?> GetAsync(string physicalKey);

    Task SetAsync(string physicalKey, string value);

    Task RemoveAsync(string physicalKey);
}
