/*
 * Pairs one notification type with a cancellable async probe that returns a condition result.
 */
namespace CalneRel.Services.Notifications;

public interface INotificationConditionProbe
{
    NotificationType Type { get; }

    Task<ConditionProbeResult> ProbeAsync(CancellationToken ct = default);
}
