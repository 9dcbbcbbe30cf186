/*
 * Refreshes setup readiness steps, marks VAT as not registered or the specimen as tried, prints a
 * specimen, and exposes a Changed event.
 */
using CalneRel.Core.Readiness;

namespace CalneRel.Services;

public interface ISetupReadinessService
{
    event EventHandler? Changed;

    Task<SetupReadinessSummary> ReadSummaryAsync();
    Task<IReadOnlyList<ReadinessStep>> RefreshAsync();
    Task MarkVatNotRegisteredAsync();
    Task MarkSpecimenTriedAsync();
    Task<bool> PrintSpecimenAsync();
}
