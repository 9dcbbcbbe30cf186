namespace CalneRel.Services.Notifications;

/// <summary>
/// The locale-resolved title/body a view renders for one persisted notification.
/// Kept apart from <see cref="NotificationPresentation"/> (glyph + timestamps):
/// this is the copy the row and detail surface show.
/// </summary>
public readonly record struct NotificationText(string Title, string Body);
