using Microsoft.Maui.Storage;
using CalneRel.Core;
using CalneRel.Core.Secrets;

namespace CalneRel.Services;

/// <summary>
/// Channel-namespaced secret store backed by MAUI <see cref="SecureStorage"/>.
/// One shared, lazily created instance so all callers see the same state.
/// </summary>
internal static class AndroidChannelSecrets
{
    /// <summary>
    /// Lazy creation gives every caller one store bound to the profile segment that was current on
    /// first use; later segment changes do not rebuild it.
    /// </summary>
    private static readonly Lazy<ChannelNamespacedSecretStore> _store = new(() =>
        new ChannelNamespacedSecretStore(new SecureStorageBacking(), FiscalProfileNamespace.CurrentSegment));

    public static ChannelNamespacedSecretStore Store => _store.Value;

    private sealed class SecureStorageBacking : IRawSecretBacking
    {
        public Task<string?> GetAsync(string physicalKey) => SecureStorage.Default.GetAsync(physicalKey);

        public Task SetAsync(string physicalKey, string value) => SecureStorage.Default.SetAsync(physicalKey, value);

        /// <summary>
        /// SecureStorage removal is synchronous, so a completed task is returned to satisfy the
        /// async contract.
        /// </summary>
        public Task RemoveAsync(string physicalKey)
        {
            SecureStorage.Default.Remove(physicalKey);
            return Task.CompletedTask;
        }
    }
}
