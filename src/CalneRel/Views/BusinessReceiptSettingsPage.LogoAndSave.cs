/*
 * Lets the user pick, preview, remove and save a business logo, and saves the business profile and
 * receipt settings. A picked image is held in memory in _pendingLogo, with _removeLogo as a staged
 * delete, and nothing touches the logo file until save. SetLogoImages turns the bytes into a
 * screen preview, a thermal-print preview, a printed-size label and warnings. Save writes the
 * company, preferences and settings, then deletes or writes the logo file, logs the change and
 * clears the staged logo state.
 */
namespace CalneRel.Views;

using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Printing;

public partial class BusinessReceiptSettingsPage : SettingsSection
{
    /// <summary>
    /// Null clears both previews and both labels. Each failing stage (unreadable, then blank) hides
    /// the size label, shows one warning and returns early.
    /// </summary>
    private void SetLogoImages(byte[]? bytes)
    {
        if (bytes is null)
        {
            LogoPreview.Source = null;
            ReceiptLogoPreview.Source = null;
            LogoPrintLabel.IsVisible = false;
            LogoWarningLabel.IsVisible = false;
            return;
        }

        // Normal ekran orantısını korur. Termal baskı için düzleştirilmiş ayrı PNG aşağıda üretilir.
        LogoPreview.Source = ImageSource.FromStream(() => new MemoryStream(bytes));

        // A null result means the bytes could not be turned into a print raster, which gets the
        // unreadable warning.
        PreparedBusinessLogo? prepared = BusinessLogoRaster.Prepare(bytes);
        if (prepared is null)
        {
            ReceiptLogoPreview.Source = null;
            LogoPrintLabel.IsVisible = false;
            ShowLogoWarning(AppResources.BusinessLogoUnreadable);

            return;
        }

        ReceiptLogoPreview.Source = ImageSource.FromStream(() => new MemoryStream(prepared.Png));

        if (!prepared.HasInk)
        {
            LogoPrintLabel.IsVisible = false;
            ShowLogoWarning(AppResources.BusinessLogoBlank);

            return;
        }

        // The printed size depends on the current paper width: the geometry gives printable
        // millimetres and dpi, and the prepared logo converts its size to millimetres at that
        // resolution.
        int paper = _paperWidthMm;
        var geometry = CouponTransportGeometry.ForEscPos(paper);

        float printedWidth = prepared.PrintedWidthMm(geometry.printableMm, geometry.dpi);
        float printedHeight = prepared.PrintedHeightMm(geometry.printableMm, geometry.dpi);

        // With the "0.#" format, a width of 48.0 prints as "48" and 47.25 prints as "47.3".
        LogoPrintLabel.Text = string.Format(
            AppResources.BusinessLogoPrintedSizeFormat,
            printedWidth.ToString("0.#"),
            printedHeight.ToString("0.#"),
            paper);
        LogoPrintLabel.IsVisible = true;

        // A heavy logo still shows its size and adds the mostly-filled warning; otherwise any
        // earlier warning is hidden.
        if (prepared.IsHeavy)
        {
            ShowLogoWarning(AppResources.BusinessLogoMostlyFilled);
        }
        else
        {
            LogoWarningLabel.IsVisible = false;
        }
    }

    private void ShowLogoWarning(string text)
    {
        LogoWarningLabel.Text = text;
        LogoWarningLabel.IsVisible = true;
    }

    private async void OnChooseLogoClicked(object? sender, EventArgs e)
    {
        if (IsPageBusy)
        {
            return;
        }

        FileResult? result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = AppResources.BusinessPickLogoTitle,
            FileTypes = FilePickerFileType.Images,
        });

        if (result is null)
        {
            // İptal kaydı tutmak gereksiz; sessizce dönülür.
            return;
        }

        // The page is marked dirty only when RunBusyAsync reports success.
        bool loaded = await RunBusyAsync(async () =>
        {
            await using Stream stream = await result.OpenReadAsync();
            using MemoryStream memory = new();
            await stream.CopyToAsync(memory);

            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, checked after the whole file is
            // copied. Throwing here keeps the previous _pendingLogo and previews.
            if (memory.Length > 5 * 1024 * 1024)
            {
                throw new InvalidOperationException(AppResources.BusinessLogoTooLarge);
            }

            _pendingLogo = memory.ToArray();
            _removeLogo = false;
            SetLogoImages(_pendingLogo);
            LogoStatusLabel.Text = result.FileName;
        });

        if (loaded)
        {
            MarkDirty();
            UpdateSaveState();
        }
    }

    /// <summary>
    /// Removal is only staged; the file is deleted on save. Clearing _pendingLogo keeps save from
    /// writing a logo again.
    /// </summary>
    private void OnRemoveLogoClicked(object? sender, EventArgs e)
    {
        _pendingLogo = null;
        _removeLogo = true;
        SetLogoImages(null);
        LogoStatusLabel.Text = AppResources.BusinessLogoWillBeRemoved;
        MarkDirty();
        UpdateSaveState();
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Nothing is written without a user, because the audit entry needs CurrentUser.Id.
        if (!Validate() || CurrentUser is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // With no loaded company, a new active one with Id 0 goes to create. The returned
            // record replaces _company, so the next save takes the update path.
            Company company = _company ?? new Company
            {
                CreatedDate = DateTime.Now,
                IsActive = true,
            };

            company.Name = CompanyNameEntry.Text.Trim();
            company.TaxId = TaxIdEntry.Text?.Trim();
            company.Address = AddressEntry.Text?.Trim();
            company.City = CityEntry.Text?.Trim();
            company.Phone = PhoneEntry.Text?.Trim();
            company.ModifiedDate = DateTime.Now;

            if (company.Id > 0)
            {
                bool updated = await _databaseService.UpdateCompanyAsync(company);
                if (!updated)
                {
                    throw new InvalidOperationException(AppResources.BusinessProfileNotSaved);
                }
            }
            else
            {
                _company = await _databaseService.CreateCompanyAsync(company);
            }

            await _preferencesService.SetAsync("fiscal_unit_name", UnitNameEntry.Text?.Trim() ?? string.Empty);
            await _databaseService.SetSettingAsync(
                "receipt.free_text",
                FooterEditor.Text?.Trim() ?? string.Empty,
                AppResources.BusinessFreeTextTitle);
            await _preferencesService.SetAsync(
                "coupon_font_family",
                CouponFontPicker.SelectedItem as string ?? "Consolas");

            // Choosing a logo clears _removeLogo and removing clears _pendingLogo, so at most one
            // of these branches applies. Delete runs only when a logo file exists.
            if (_removeLogo && CouponBranding.HasBusinessLogo)
            {
                File.Delete(CouponBranding.BusinessLogoPath);
            }
            else if (_pendingLogo is not null)
            {
                await File.WriteAllBytesAsync(CouponBranding.BusinessLogoPath, _pendingLogo);
            }

            await _databaseService.LogActionAsync(
                "Settings",
                "BUSINESS_RECEIPT_SETTINGS_SAVED",
                "business_profile",
                null,
                new
                {
                    company.Name,
                    company.TaxId,
                    FiscalUnitName = UnitNameEntry.Text?.Trim(),
                    LogoPresent = !_removeLogo
                        && (_pendingLogo is not null || CouponBranding.HasBusinessLogo),
                    ChangedAt = DateTime.Now,
                },
                CurrentUser.Id);

            // Resetting after success keeps the next save from rewriting or deleting the logo
            // again.
            _pendingLogo = null;
            _removeLogo = false;
            MarkClean();
            SaveStatusLabel.Text = string.Format(AppResources.SavedAtTimeFormat, DateTime.Now);
            SaveStatusLabel.TextColor = Colors.Green;
            UpdateSaveState();
        });
    }
}
