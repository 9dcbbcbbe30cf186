namespace CalneRel.Core.Fiscal;

/// <summary>
/// Who decides whether a correction may be made: the local till from its own records, or Planet
/// Cloud through a reservation it has issued.
/// </summary>
public enum CorrectionAuthority
{
    LocalTill,
    PlanetCloudManaged,
}
