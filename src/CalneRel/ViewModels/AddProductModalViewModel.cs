using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CalneRel.Core;
using CalneRel.Core.Catalog;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;

namespace CalneRel.ViewModels;

/// <summary>
/// The add/edit product form behind AddProductModal: the price is entered with VAT and stored net.
/// </summary>
public sealed class AddProductModalViewModel : INotifyPropertyChanged
{
    private const int NameMaxLength = 100;
    private const decimal PriceMax = 1_000_000m;

    private readonly IDatabaseService _database;
    private readonly IAlertService _alerts;
    private Product? _editing;

    private string _productCode = "";
    private string _name = "";
    private string _price = "";
    private string _taxCode = "E";
    private string _unit = ProductImportValidate.DefaultUnit;
    private string _category = "";
    private string _goodsCategory = ProductImportValidate.DefaultGoodsCategory;
    private string _description = "";
    private bool _isActive = true;

    public AddProductModalViewModel(IDatabaseService database, IAlertService alerts)
    {
        _database = database;
        _alerts = alerts;
    }

    public ObservableCollection<string> TaxCodes { get; } = new() { "A", "C", "D", "E" };
    public ObservableCollection<string> Units { get; } = new();
    public ObservableCollection<string> GoodsCategories { get; } = new();

    public bool IsEditing => _editing is not null;
    public string FormTitle => IsEditing ? AppResources.EditProductFormTitle : AppResources.AddProductFormTitle;
    public string FormSubtitle => IsEditing ? AppResources.EditProductFormSubtitle : AppResources.AddProductFormSubtitle;
    public string SaveText => IsEditing ? AppResources.SaveProductChanges : AppResources.Save;

    public string ProductCode { get => _productCode; set => Set(ref _productCode, value ?? ""); }
    public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    public string Price { get => _price; set => Set(ref _price, value ?? ""); }
    // The pickers write null while their content is re-parented (the shell's toast wrap): the pick is kept.
    public string TaxCode { get => _taxCode; set { if (value is not null) Set(ref _taxCode, value); } }
    public string Unit { get => _unit; set { if (value is not null) Set(ref _unit, value); } }
    public string Category { get => _category; set => Set(ref _category, value ?? ""); }
    public string GoodsCategory { get => _goodsCategory; set { if (value is not null) Set(ref _goodsCategory, value); } }
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

    /// <summary>Loads the unit and goods-category lists, then the product to edit (null = a new one).</summary>
    public async Task InitializeAsync(Product? product = null)
    {
        // The pickers clear their selection while their lists refill, so the picks are set afterwards.
        var unit = string.IsNullOrWhiteSpace(product?.Unit) ? ProductImportValidate.DefaultUnit : product.Unit;
        var goods = string.IsNullOrWhiteSpace(product?.CategoryCode) ? ProductImportValidate.DefaultGoodsCategory : product.CategoryCode;
        Fill(Units, (await _database.GetMeasuringUnitsAsync()).Select(u => u.Code), unit);
        Fill(GoodsCategories, (await _database.GetGoodsServiceCategoriesAsync()).Select(c => c.Code), goods);
        Unit = unit;
        GoodsCategory = goods;

        _editing = product;
        if (product is not null)
        {
            ProductCode = product.ProductCode ?? "";
            Name = product.Name ?? "";
            Price = product.PriceWithVat.ToString("0.00", CultureInfo.CurrentCulture);
            TaxCode = string.IsNullOrWhiteSpace(product.TaxRateCode) ? "E" : product.TaxRateCode;
            Category = product.Category ?? "";
            Description = product.Description ?? "";
            IsActive = product.IsActive;
        }
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(FormSubtitle));
        OnPropertyChanged(nameof(SaveText));
    }

    /// <summary>Validates and writes the product; null (after telling the user why) when it was not saved.</summary>
    public async Task<Product?> SaveAsync()
    {
        var error = Validate(out var gross);
        var code = ProductIdentityPolicy.NormalizeCode(ProductCode);
        if (error is null)
        {
            var sameCode = await _database.GetProductByCodeAsync(code);
            if (sameCode is not null && sameCode.Id != _editing?.Id)
                error = AppResources.ProductCodeExistsMsg;
        }
        if (error is not null)
        {
            await _alerts.ShowErrorAsync(error);
            return null;
        }

        try
        {
            var rate = ProductTaxAgreement.PercentForCode(TaxCode) / 100m;
            var product = _editing is null ? new Product { CreatedDate = DateTime.Now } : Copy(_editing);
            product.ProductCode = code;
            product.Name = Name.Trim();
            product.Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
            product.Price = FiscalMath.GrossToNetUnitPrice(gross, rate);
            product.TaxRate = rate;
            product.TaxRateCode = TaxCode;
            product.Unit = Unit;
            product.Category = Category.Trim();
            product.CategoryCode = GoodsCategory;
            product.IsActive = IsActive;

            if (_editing is null)
            {
                await _database.CreateProductAsync(product);
                await _database.LogActionAsync("Products", "CREATE", product.Id.ToString(), null, product);
                await _alerts.ShowSuccessAsync(AppResources.ProductCreatedMsg);
                return product;
            }

            // Refused when the stored row changed after this form loaded it.
            var current = await _database.GetProductByCodeAsync(_editing.ProductCode ?? "");
            if (current is null || current.Id != _editing.Id)
            {
                await _alerts.ShowErrorAsync(AppResources.ProductEditNotLoadedMsg);
                return null;
            }
            if (current.ModifiedDate != _editing.ModifiedDate)
            {
                await _alerts.ShowErrorAsync(AppResources.ProductModifiedElsewhereMsg);
                return null;
            }
            product.ModifiedDate = DateTime.Now;
            if (!await _database.UpdateProductAsync(product, current))
            {
                await _alerts.ShowErrorAsync(string.Format(AppResources.SaveProductErrorFormat, AppResources.ProductEditNotLoadedMsg));
                return null;
            }
            await _alerts.ShowSuccessAsync(AppResources.ProductUpdatedMsg);
            return product;
        }
        catch (Exception ex)
        {
            await _alerts.ShowErrorAsync(string.Format(AppResources.SaveProductErrorFormat, ex.Message));
            return null;
        }
    }

    /// <summary>The first rule the form breaks, as its message; the gross price when none.</summary>
    private string? Validate(out decimal gross)
    {
        gross = 0m;
        var code = ProductCode.Trim();
        if (code.Length == 0) return AppResources.ProductCodeRequiredMsg;
        if (code.Length < 2) return AppResources.ProductCodeMinLengthMsg;
        if (code.IndexOfAny(new[] { ' ', ',', ';' }) >= 0) return AppResources.ProductCodeInvalidCharactersMsg;

        var name = Name.Trim();
        if (name.Length == 0) return AppResources.ProductNameRequiredMsg;
        if (name.Length < 2) return AppResources.ProductNameMinLengthMsg;
        if (name.Length > NameMaxLength) return AppResources.ProductNameMaxLengthMsg;

        if (string.IsNullOrWhiteSpace(Price)) return AppResources.ProductPriceRequiredMsg;
        if (!decimal.TryParse(Price.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out gross)
            && !decimal.TryParse(Price.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out gross))
            return AppResources.ProductPriceRequiredMsg;
        if (gross < 0m) return AppResources.ProductPriceNegativeMsg;
        if (decimal.Round(gross, 2) != gross) return AppResources.ProductPricePrecisionMsg;
        if (gross > PriceMax) return AppResources.ProductPriceMaxMsg;

        if (!TaxCodes.Contains(TaxCode) || string.IsNullOrWhiteSpace(Unit) || string.IsNullOrWhiteSpace(GoodsCategory))
            return AppResources.ProductReferenceSelectionRequiredMsg;

        var category = Category.Trim();
        if (category.Length == 0) return AppResources.ProductCategoryRequiredMsg;
        if (category.Length < 2) return AppResources.ProductCategoryMinLengthMsg;
        return null;
    }

    private static Product Copy(Product p) => new()
    {
        Id = p.Id,
        ProductCode = p.ProductCode,
        Name = p.Name,
        Description = p.Description,
        Price = p.Price,
        TaxRateCode = p.TaxRateCode,
        Unit = p.Unit,
        IsActive = p.IsActive,
        TaxRate = p.TaxRate,
        Category = p.Category,
        CategoryCode = p.CategoryCode,
        IsAutoCreated = p.IsAutoCreated,
        CreatedDate = p.CreatedDate,
        ModifiedDate = p.ModifiedDate,
    };

    /// <summary>The reference codes plus the one to pick (the default, or the product's own).</summary>
    private static void Fill(ObservableCollection<string> target, IEnumerable<string> codes, string fallback)
    {
        target.Clear();
        foreach (var code in codes)
            target.Add(code);
        if (!target.Contains(fallback))
            target.Add(fallback);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
