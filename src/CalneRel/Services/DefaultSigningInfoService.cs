/*
 * Supplies no package signer digest, completing at once with a null SHA-256 result.
 */
using System.Threading.Tasks;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

public sealed class DefaultSigningInfoService : ISigningInfoService
{
    public Task<string?> GetPackageSignerSha256Async() => Task.FromResult<string?>(null);
}
