/*
 * Shows a rendered coupon image, sizes it from the pixel dimensions in its PNG header and, when a
 * send callback is supplied, lets the user email it. The raster size is read once in the
 * constructor, and each size allocation stores the viewport height before rescaling through
 * CouponPreviewScale.Fit. The callback receives the recipient text and returns a status message
 * shown on the page.
 */
using CalneRel.Core.Printing;

namespace CalneRel.Views;

public partial class CouponPreviewPage : ContentPage
{
    /// <summary>
    /// Pixel width and height of the PNG; stays (0, 0) when there is no image or the header is
    /// under 24 bytes, which makes ApplyScale return early.
    /// </summary>
    private (int, int) _raster;
    private double _viewportHeight;
    private readonly Func<string, Task<string>>? _sendEmailAsync;

    public CouponPreviewPage(byte[] artifactPng, string? nuikf = null, string? warning = null,
                             Func<string, Task<string>>? sendEmailAsync = null, bool wantsRecipient = true)
    {
        InitializeComponent();
        this._sendEmailAsync = sendEmailAsync;
        this.EmailSection.IsVisible = sendEmailAsync != null;
        this.RecipientEntry.IsVisible = wantsRecipient;
        this.NuikfLabel.Text = string.IsNullOrWhiteSpace(nuikf) ? string.Empty : "NUIKF: " + nuikf;
        this.WarningLabel.Text = warning ?? string.Empty;
        this.WarningLabel.IsVisible = !string.IsNullOrWhiteSpace(warning);
        if (artifactPng != null && artifactPng.Length > 0)
        {
            byte[] bytes = artifactPng;
            this.CouponImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            this._raster = ReadPngSize(bytes);
            // Runs before any size allocation, so the viewport height passed to Fit is still 0
            // here.
            this.ApplyScale(base.Width);
        }
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Stored before scaling so Fit uses this allocation's height rather than the previous one.
        this._viewportHeight = height;
        this.ApplyScale(width);
    }

    private void ApplyScale(double viewportWidth)
    {
        if (this._raster.Item1 <= 0)
        {
            return;
        }
        (double, double) dips = CouponPreviewScale.Fit(viewportWidth, this._raster.Item1, this._raster.Item2, this._viewportHeight);
        double item = dips.Item1;
        double item2 = dips.Item2;
        if (!(item <= 0.0))
        {
            this.CouponImage.WidthRequest = item;
            this.CouponImage.HeightRequest = item2;
        }
    }

    private static (int, int) ReadPngSize(byte[] png)
    {
        if (png.Length < 24)
        {
            return (0, 0);
        }
        // In a PNG the 8-byte signature is followed by the IHDR chunk's length and type, which
        // puts the width at offset 16 and the height at offset 20.
        return (ReadBe32(png, 16), ReadBe32(png, 20));
    }

    private async void OnSendEmailClicked(object? sender, EventArgs e)
    {
        if (this._sendEmailAsync != null)
        {
            // Disabled while awaiting so a second tap cannot start another send; finally
            // re-enables it whether the callback returns or throws.
            this.SendEmailButton.IsEnabled = false;
            try
            {
                string obj = await this._sendEmailAsync(this.RecipientEntry.Text ?? string.Empty);
                this.EmailStatusLabel.Text = obj;
                this.EmailStatusLabel.IsVisible = !string.IsNullOrWhiteSpace(obj);
            }
            catch (Exception ex)
            {
                this.EmailStatusLabel.Text = ex.Message;
                this.EmailStatusLabel.IsVisible = true;
            }
            finally
            {
                this.SendEmailButton.IsEnabled = true;
            }
        }
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        try
        {
            await base.Navigation.PopModalAsync();
        }
        catch
        {
        }
    }

    internal static int ReadBe32(byte[] b, int at)
    {
        // Big-endian read: bytes 00 00 02 58 give 600, and a first byte of 0x80 or more yields a
        // negative int.
        return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
    }
}
