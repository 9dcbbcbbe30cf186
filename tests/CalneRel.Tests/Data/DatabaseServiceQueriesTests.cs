/*
 * Exercises DatabaseService's read queries on a throw-away profile database. Products written
 * through CreateProductAsync are found by part of a word, by category and by code regardless of
 * case, and renaming a product changes what the ProductSearch full-text table matches. A sale with
 * two lines is found by date range, status, payment method and number prefix, and it is counted
 * and read back line by line. The sale is then summed into today's dashboard figures. Both tests
 * close the connection before the profile is disposed.
 */
using CalneRel.Models.Database;
using CalneRel.Services;

namespace CalneRel.Tests.Data;

/// <summary>
/// The query members on a throw-away profile, set up as in DatabaseServiceTests: the stress
/// override directory points the profile at a temp folder and the key store is in memory.
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class DatabaseServiceQueriesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own profile, disposed
    /// when the test ends.
    /// </summary>
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task Product_IsFoundThroughThePageQueryAndItsFullTextSearch()
    {
        var db = _profile.Database();
        var coffee = await db.CreateProductAsync(new Product
        {
            ProductCode = "KAF-01", Name = "Kafe Espresso", Category = "Pije", Price = 1m, TaxRate = 0.18m, CreatedDate = DateTime.Now,
        });
        await db.CreateProductAsync(new Product
        {
            ProductCode = "UJ-02", Name = "Ujë Mineral", Category = "Ujë", Price = 0.5m, CreatedDate = DateTime.Now,
        });

        // The full-text table ProductSearch must exist in sqlite_master next to the ordinary
        // tables.
        Assert.Equal(1, await db.GetDatabaseConnection().ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE name = 'ProductSearch'"));
        // "espr" is only the start of "Espresso", so the search matches word prefixes. The second
        // product shares no word with it and is not returned.
        var found = await db.GetProductsPageAsync("espr", true, null, null, null, 50);
        Assert.Equal(coffee.Id, Assert.Single(found).Id);
        // The lowercase "pije" still finds the category "Pije", and "kaf-01" finds the code
        // "KAF-01", so these lookups ignore case.
        Assert.Equal(coffee.Id, Assert.Single(await db.GetProductsPageAsync(null, true, "pije", null, null, 50)).Id);
        Assert.Equal(coffee.Id, (await db.GetProductByCodeAsync("kaf-01"))!.Id);

        coffee.Name = "Kafe Lungo";
        // After the rename, the old word finds nothing and the new one finds the product, so the
        // update keeps the search table in step with the row.
        Assert.True(await db.UpdateProductAsync(coffee, null, false));
        Assert.Empty(await db.GetProductsPageAsync("espresso", null, null, null, null, 50));
        Assert.Equal(coffee.Id, Assert.Single(await db.GetProductsPageAsync("lungo", null, null, null, null, 50)).Id);
        // Closed so the database file is released before the profile is disposed.
        await db.GetDatabaseConnection().CloseAsync();
    }

    [Fact]
    public async Task TransactionWithItems_IsReadBackThroughPageCountAndDashboard()
    {
        var db = _profile.Database();
        var now = DateTime.Now;
        // Totals follow the two lines: 5.00 + 5.00 net, 0.90 + 0.90 VAT, so 10.00 + 1.80 = 11.80
        // gross.
        var sale = new Transaction
        {
            TransactionNumber = "RCP202501010001", TransactionDate = now, CreatedDate = now,
            SubTotal = 10m, TaxAmount = 1.8m, TotalAmount = 11.8m, PaymentMethod = "Cash",
            Status = "Fiscalized", SubmissionState = "Confirmed", CustomerName = "Person Fizik",
        };
        var items = new List<TransactionItem>
        {
            new() { ProductCode = "KAF-01", ProductName = "Kafe", Quantity = 2m, UnitPrice = 2.5m, TaxRate = 0.18m, TaxAmount = 0.9m, TotalAmount = 5m },
            new() { ProductCode = "UJ-02", ProductName = "Ujë", Quantity = 5m, UnitPrice = 1m, TaxRate = 0.18m, TaxAmount = 0.9m, TotalAmount = 5m },
        };

        var stored = await db.CreateTransactionWithItemsAsync(sale, items);
        Assert.True(stored!.Id > 0);

        // The window runs from midnight today to midnight tomorrow, which holds a sale dated now.
        DateTime start = DateTime.Today, end = start.AddDays(1);
        Assert.Equal(sale.Id, Assert.Single(await db.GetTransactionsPageAsync(start, end, null, null, null)).Id);
        // Every filter given matches: the raw "Fiscalized" status, payment "Cash" and the number
        // prefix "RCP2025".
        Assert.Equal(sale.Id, Assert.Single(await db.GetTransactionsPageAsync(start, end,
            [TransactionPresentationPolicy.Raw("Fiscalized")], "Cash", "RCP2025")).Id);
        Assert.Equal(1, await db.GetTransactionsCountAsync(start, end));
        // A "Card" filter leaves the cash sale out, so the count drops to 0.
        Assert.Equal(0, await db.GetTransactionsCountAsync(start, end, null, "Card"));
        // The items come back in the order they were inserted.
        Assert.Equal(new[] { "KAF-01", "UJ-02" },
            (await db.GetTransactionItemsAsync(sale.Id)).Select(i => i.ProductCode));

        // The metrics come back as a dictionary of boxed values, so each cast must match the
        // stored type: int for counts, decimal for revenue.
        var metrics = await db.GetDashboardMetricsAsync();
        Assert.Equal(1, (int)metrics["todaysTransactions"]);
        Assert.Equal(11.8m, (decimal)metrics["todaysRevenue"]);
        Assert.Equal(0, (int)metrics["todaysReturns"]);
        await db.GetDatabaseConnection().CloseAsync();
    }

}
