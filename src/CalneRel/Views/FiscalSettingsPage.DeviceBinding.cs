/*
 * Refreshes the device-binding card on the fiscal settings page. It hides the card while fiscal
 * activation is still required or when binding does not apply. Otherwise it asks the binding
 * service for status, picks a pill label and style, and builds multi-line detail text. Any
 * exception also hides the card.
 */
using CalneRel.Core;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.ViewModels;
using CalneRel.Views.Controls;
using System.Text;

namespace CalneRel.Views;

public partial class FiscalSettingsPage : SettingsSection
{
    private async Task RefreshDeviceBindingAsync()
    {
        try
        {
            if (_requiresFiscalActivation)
            {
                DeviceBindingCard.IsVisible = false;
                return;
            }

            var status = await _deviceBinding.GetStatusAsync();
            DeviceBindingCard.IsVisible = status.Applicable;
            if (!status.Applicable) return;

            string pillText, pillStyle;
            // Outside production the binding decision is not consulted, and the pill shows a fixed
            // test label in the secondary style.
            if (!status.IsProduction)
            {
                pillText = "TEST — nuk zbatohet";
                pillStyle = "Secondary";
            }
            else
            {
                (pillText, pillStyle) = status.Decision switch
                {
                    DeviceBindingDecision.Allow => (AppResources.FiscalBindingBoundHere, "Tertiary"),
                    DeviceBindingDecision.BindOnFirstUse => (AppResources.FiscalBindingOnFirstUse, "Secondary"),
                    DeviceBindingDecision.Block => (AppResources.FiscalBindingBoundElsewhere, "Error"),
                    _ => ("E panjohur", "Outline"),
                };
            }
            SetPill(DeviceBindingPillDot, DeviceBindingPillText, pillText, pillStyle);

            var sb = new StringBuilder();
            sb.AppendLine(string.Format(AppResources.FiscalEnvLineFormat,
                status.IsProduction ? AppResources.FiscalEnvProduction : AppResources.FiscalEnvTest));
            sb.AppendLine(status.HasBinding
                ? string.Format(AppResources.FiscalBindingBoundDeviceFormat, status.BoundSerialMasked)
                : AppResources.FiscalBindingNoneYet);
            sb.AppendLine(string.Format(AppResources.FiscalThisDeviceFormat, status.CurrentSerialMasked));
            // The establishment time is added only when the status carries one, and it is shown in
            // the device's local time.
            if (status.EstablishedAtUtc is { } since)
                sb.AppendLine(string.Format(AppResources.FiscalBindingEstablishedFormat, since.ToLocalTime()));

            // TrimEnd drops the trailing newline left by the last AppendLine.
            DeviceBindingDetailLabel.Text = sb.ToString().TrimEnd();
        }
        catch
        {
            // A failed status lookup or a formatting error hides the card instead of leaving stale
            // or partial details visible.
            DeviceBindingCard.IsVisible = false;
        }
    }
}
