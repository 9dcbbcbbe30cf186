#nullable enable
using System.Text.Json;
using CalneRel.Core.Support;

namespace CalneRel.Services.Support;

/// <summary>
/// Keeps the operator's support context, cleaned by <see cref="SupportOperatorContext.From"/>, as
/// one JSON setting, so a bundle built later still carries it.
/// </summary>
public sealed class OperatorContextStore : IOperatorContextStore
{
    private const string Key = "support.operator_context";

    public void Save(string category, string doing, string expected, string happened)
    {
        var context = SupportOperatorContext.From(category, doing, expected, happened, DateTime.UtcNow.ToString("O"));
        Preferences.Default.Set(Key, JsonSerializer.Serialize(context));
    }

    public SupportOperatorContext Read()
    {
        var json = Preferences.Default.Get(Key, "");
        return string.IsNullOrEmpty(json)
            ? new SupportOperatorContext { Provided = false }
            : JsonSerializer.Deserialize<SupportOperatorContext>(json) ?? new SupportOperatorContext { Provided = false };
    }

    public void Clear() => Preferences.Default.Remove(Key);
}
