/*
 * Carries done-versus-total counts for two groups of steps as one immutable value.
 */
namespace CalneRel.Core.Readiness;

public readonly record struct ReadinessProgress(
    int RequiredDone,
    int RequiredTotal,
    int OperateDone,
    int OperateTotal);
