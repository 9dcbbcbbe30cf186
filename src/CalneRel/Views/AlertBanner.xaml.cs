
/*
 * Bindable properties drive the banner's look. A Severity change reruns ApplyChrome, which maps
 * the severity to a surface, border and accent color and an icon glyph, then resolves those color
 * keys through the application resources. Title and Body changes write straight to their labels,
 * and the body label is hidden when its text is blank. ApplyChrome reads the named XAML elements,
 * so InitializeComponent must run before it.
 */
namespace CalneRel.Views;

/// <summary>
/// A colored banner with a leading icon, a title and an optional body.
/// </summary>
public partial class AlertBanner : ContentView
{
    public static readonly BindableProperty SeverityProperty =
        BindableProperty.Create(nameof(Severity), typeof(AlertBannerSeverity), typeof(AlertBanner),
            AlertBannerSeverity.Info, propertyChanged: OnChromeChanged);

    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(AlertBanner), string.Empty,
            propertyChanged: (bindable, _, newValue) =>
            {
                // A non-string value such as null is ignored, so the label keeps its previous
                // text.
                if (bindable is AlertBanner b && newValue is string text) b.TitleLabel.Text = text;
            });

    public static readonly BindableProperty BodyProperty =
        BindableProperty.Create(nameof(Body), typeof(string), typeof(AlertBanner), string.Empty,
            propertyChanged: OnBodyChanged);

    public AlertBannerSeverity Severity
    {
        get => (AlertBannerSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Body
    {
        get => (string)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public AlertBanner()
    {
        InitializeComponent();
        // Severity's default (Info) does not raise propertyChanged, so without this call the
        // banner would have no colors or icon until Severity is set.
        ApplyChrome();
    }

    private static void OnChromeChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is AlertBanner banner) banner.ApplyChrome();
    }

    private static void OnBodyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not AlertBanner banner) return;
        // Null becomes empty, so a null body clears and hides the label; whitespace-only text such
        // as "  " is still assigned but hidden.
        var text = newValue as string ?? string.Empty;
        banner.BodyLabel.Text = text;
        banner.BodyLabel.IsVisible = !string.IsNullOrWhiteSpace(text);
    }

    private void ApplyChrome()
    {
        // Info and any other unlisted value fall to the last arm.
        var (surface, border, accent, icon) = Severity switch
        {
            AlertBannerSeverity.Warning => ("PendingSoft", "WarningColor", "WarningColor", "\uF083"),
            AlertBannerSeverity.Danger  => ("#2A151D", "Error", "Error", "\uF8B6"),
            AlertBannerSeverity.Success => ("OkSoft", "SuccessColor", "SuccessColor", "\uF0BE"),
            _                           => ("SurfaceContainer", "InfoColor", "InfoColor", "\uE8FD"),
        };

        Shell.BackgroundColor = GetColor(surface, Colors.Transparent);
        Shell.Stroke = GetColor(border, Colors.Gray);
        IconLabel.Text = icon;
        IconLabel.TextColor = GetColor(accent, Colors.White);
        // Both branches look up the same key; the theme only chooses the fallback used when the
        // key is missing: black for light, white otherwise.
        TitleLabel.TextColor = Application.Current?.RequestedTheme == AppTheme.Light
            ? GetColor("OnSurface", Colors.Black)
            : GetColor("OnSurface", Colors.White);
        BodyLabel.TextColor = GetColor("OnSurfaceVariant", Colors.Gray);
    }

    private static Color GetColor(string key, Color fallback)
    {
        // Hard literals are passed verbatim rather than inventing tokens for them.
        if (key.StartsWith('#')) return Color.FromArgb(key);

        // Falls back when there is no current application, the key is absent, or the resource is
        // not a Color.
        return Application.Current?.Resources is { } resources
            && resources.TryGetValue(key, out var value) && value is Color color
            ? color
            : fallback;
    }
}
