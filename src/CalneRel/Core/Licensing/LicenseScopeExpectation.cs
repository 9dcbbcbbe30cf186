/*
 * Optional scope values mirroring the payload's scope fields; each stays null when not set.
 */
#nullable enable

namespace CalneRel.Core.Licensing;

public sealed record LicenseScopeExpectation
{
    public string? BusinessNui { get; init; }
    public string? BranchId { get; init; }
    public string? PosId { get; init; }
    public string? ApplicationId { get; init; }
    public string? Environment { get; init; }
}
