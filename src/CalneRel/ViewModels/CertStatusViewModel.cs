/*
 * Polls the fiscal certificate service and turns its answer into a banner text, colour and
 * visibility that a bound view observes. Start launches one background loop that refreshes at once
 * and then every six hours, and RefreshAsync can also be called directly. The checks run in a
 * fixed order: no certificate, then no onboarding, then expired, then expiring within 30 days.
 * Only the first match shows.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;

namespace CalneRel.ViewModels;

public class CertStatusViewModel : INotifyPropertyChanged
{
    private readonly IFiscalCertificateService _certService;
    private System.Threading.Tasks.Task? _loop;
    private bool _isBannerVisible;
    private string _bannerText = "";
    private string _bannerColor = "#fbbc05";

    public CertStatusViewModel(IFiscalCertificateService certService)
    {
        _certService = certService;
    }

    public void Start()
    {
        // Once the loop exists, later Start calls return at once, so repeated calls never create a
        // second polling loop.
        if (_loop != null) return;
        _loop = System.Threading.Tasks.Task.Run(async () =>
        {
            while (true)
            {
                // A failing refresh is swallowed so the loop keeps polling, and the banner keeps
                // whatever it showed before.
                try { await RefreshAsync(); } catch { }
                try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromHours(6)); } catch (OperationCanceledException) { break; }
            }
        });
    }

    public async System.Threading.Tasks.Task RefreshAsync()
    {
        var st = await _certService.GetCertificateStatusAsync();
        if (!st.HasCertificate)
        {
            BannerText = AppResources.CertNoneInstalled;
            BannerColor = "#fbbc05";
            IsBannerVisible = true;
            return;
        }
        // Onboarding is checked only after a certificate is known to exist, so an unactivated
        // device shows the activation banner even when its certificate has expired.
        if (!await _certService.IsOnboardedAsync())
        {
            BannerText = AppResources.FiscalActivationRequiredBanner;
            BannerColor = "#fbbc05";
            IsBannerVisible = true;
            return;
        }
        if (st.IsExpired)
        {
            BannerText = AppResources.CertExpiredMsg;
            BannerColor = "#ea4335";
            IsBannerVisible = true;
        }
        else if (st.ExpiresWithin30Days)
        {
            BannerText = string.Format(AppResources.CertExpiringFormat, st.DaysUntilExpiry);
            BannerColor = "#fbbc05";
            IsBannerVisible = true;
        }
        else
        {
            // Hiding the banner leaves BannerColor at its last value.
            BannerText = "";
            IsBannerVisible = false;
        }
    }

    /// <summary>
    /// These setters raise PropertyChanged only on a real change. When called from the Start loop,
    /// they run on a thread-pool thread.
    /// </summary>
    public bool IsBannerVisible { get => _isBannerVisible; private set { if (_isBannerVisible != value) { _isBannerVisible = value; OnPropertyChanged(); } } }
    public string BannerText { get => _bannerText; private set { if (_bannerText != value) { _bannerText = value; OnPropertyChanged(); } } }
    public string BannerColor { get => _bannerColor; private set { if (_bannerColor != value) { _bannerColor = value; OnPropertyChanged(); } } }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
