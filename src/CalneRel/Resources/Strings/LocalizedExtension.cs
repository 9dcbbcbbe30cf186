namespace CalneRel.Resources.Strings;

/// <summary>
/// XAML lookup of a string by key (<c>{strings:Localized SR=Key}</c>), through
/// <see cref="AppResources.Get"/>, so a key with no entry shows as the key text.
/// </summary>
[ContentProperty(nameof(SR))]
[AcceptEmptyServiceProvider]
public sealed class LocalizedExtension : IMarkupExtension<string>
{
    public string SR { get; set; } = "";

    public string ProvideValue(IServiceProvider serviceProvider) => AppResources.Get(SR);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
