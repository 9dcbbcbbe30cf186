using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CalneRel.ViewModels;

// One line on the payment sub-screen: a label and its amount.
public class PaymentLineRow
{
    /// <summary>
    /// The text is shown as given, and the amount arrives already formatted.
    /// </summary>
    public string Label { get; set; } = string.Empty;
    public string AmountText { get; set; } = string.Empty;
}
