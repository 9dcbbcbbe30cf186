/*
 * Drives ProductAutoCreateService.EnsureProductsExistAsync directly against a fresh database on a
 * throw-away profile, with no UI. Each test builds one receipt item and passes it in a one-element
 * list. It then reads the product back by code to check what was stored: the net price, the rate
 * taken from the item's tax letter, and the auto-created flag. The first test calls the service
 * twice with the same item, so the second call must report the product as existing rather than
 * create another.
 */
using CalneRel.Models.JsonReceipt;
using CalneRel.Services;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Products;

/// <summary>
/// A receipt item that names an unknown product creates it (net of VAT, marked auto-created); the
/// same item on the next receipt finds it instead of creating another.
/// </summary>
[Collection("Headless")]
public sealed class ProductAutoCreateJobTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public ProductAutoCreateJobTests(HeadlessAppFixture app) { }

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task ReceiptItem_CreatesItsProductOnce()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var service = new ProductAutoCreateService(db, new PreferencesService());
        // The code is given in lower case and the price includes VAT. The lookups below use the
        // upper-case code, so the stored code is expected to be upper-cased.
        var item = new JsonReceiptItem { Code = "br01", Name = "buke e bardhe", Price = 1.18m, Quantity = 2, Total = 2.36m, TaxRate = "E", Unit = "cope" };

        var first = await service.EnsureProductsExistAsync(new List<JsonReceiptItem> { item });
        Assert.True(first.IsSuccess, string.Join("; ", first.Errors));
        var created = Assert.Single(first.CreatedProducts);
        var stored = await db.GetProductByCodeAsync("BR01");
        Assert.Equal(created.Id, stored!.Id);
        Assert.True(stored.IsAutoCreated);
        // Letter E maps to 0.18, and the gross 1.18 divided by 1.18 gives the stored net price of
        // 1.00.
        Assert.Equal(1.00m, stored.Price);
        Assert.Equal(0.18m, stored.TaxRate);

        // Same item again: CreatedProducts must be empty, and the one existing match must be the
        // row created above.
        var second = await service.EnsureProductsExistAsync(new List<JsonReceiptItem> { item });
        Assert.Empty(second.CreatedProducts);
        Assert.Equal(stored.Id, Assert.Single(second.ExistingProducts).Id);
    }

    [Fact]
    public async Task ReceiptItem_WithASpacedReducedLetter_CreatesItsProductAtTheReducedRate()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var service = new ProductAutoCreateService(db, new PreferencesService());
        // The trailing space in "D " must be trimmed. The stored code is then "D" at 0.08, and
        // 1.08 / 1.08 leaves a net price of 1.00.
        var item = new JsonReceiptItem { Code = "ml01", Name = "qumesht", Price = 1.08m, Quantity = 1, Total = 1.08m, TaxRate = "D ", Unit = "cope" };

        var result = await service.EnsureProductsExistAsync(new List<JsonReceiptItem> { item });

        Assert.True(result.IsSuccess, string.Join("; ", result.Errors));
        var stored = await db.GetProductByCodeAsync("ML01");
        Assert.Equal(("D", 0.08m, 1.00m), (stored!.TaxRateCode, stored.TaxRate, stored.Price));
    }

    [Fact]
    public async Task ReceiptItem_WhoseTotalIsRoundedToCents_CreatesItsProduct()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        var service = new ProductAutoCreateService(db, new PreferencesService());
        // 3 × 3.33 is 9.99, one cent short of the item's 10.00 total. The service must accept that
        // rounding gap instead of reporting an error.
        var item = new JsonReceiptItem { Code = "dj01", Name = "djathe", Price = 3.33m, Quantity = 3, Total = 10.00m, TaxRate = "E", Unit = "cope" };

        var result = await service.EnsureProductsExistAsync(new List<JsonReceiptItem> { item });

        Assert.True(result.IsSuccess, string.Join("; ", result.Errors));
        Assert.Single(result.CreatedProducts);
        Assert.NotNull(await db.GetProductByCodeAsync("DJ01"));
    }
}
