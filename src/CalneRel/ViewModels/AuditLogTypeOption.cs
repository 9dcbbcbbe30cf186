namespace CalneRel.ViewModels;

/// <summary>
/// Одна опция фильтра по типу события журнала аудита: стабильный code и человекочитаемый label.
/// </summary>
public sealed record AuditLogTypeOption(string Code, string Label);
