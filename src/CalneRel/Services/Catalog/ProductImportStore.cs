/*
 * Reads the product catalog for import and writes validated import rows to the Products table as
 * one recorded batch, which can later be reversed. ApplyAsync inserts or updates each accepted row
 * inside one transaction and logs a ProductImportChange per product holding its prior values and
 * the stamp it wrote. UndoLatestAsync takes the newest batch not yet undone and replays those
 * changes backwards, refusing if any product moved since. Both run under one static semaphore, so
 * applies and undos in the process never overlap. Failures come back as result codes, not
 * exceptions.
 */
using CalneRel.Core.Catalog;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services.Catalog;

public sealed class ProductImportStore
{
    /// <summary>
    /// Failure codes handed back in ProductImportApplyResult or ProductImportUndoResult; the Kind
    /// values tag each recorded change so undo knows whether to deactivate or restore.
    /// </summary>
    public const string ErrorNothingToApply = "ImpNoAccepted";
    public const string ErrorApplyConcurrency = "ImpApplyConcurrency";
    public const string ErrorUndoConcurrency = "ImpUndoRefused";
    public const string ErrorNothingToUndo = "ImpNothingToUndo";
    public const string ErrorApplyFailed = "ImpApplyFailed";
    public const string KindInsert = "Insert";
    public const string KindUpdate = "Update";

    /// <summary>
    /// Invoked afresh for each operation rather than held as one connection.
    /// </summary>
    private readonly Func<SQLiteAsyncConnection> _connection;
    /// <summary>
    /// Its value is re-tagged as UTC without conversion, so the supplier must already return UTC
    /// time.
    /// </summary>
    private readonly Func<DateTime> _nowUtc;

    public ProductImportStore(Func<SQLiteAsyncConnection> connection, Func<DateTime> nowUtc)
    {
        _connection = connection;
        _nowUtc = nowUtc;
    }

    /// <summary>
    /// Returns every product, inactive ones included, in no set order; null text columns become ""
    /// so callers need no null checks.
    /// </summary>
    public async Task<IReadOnlyList<ProductImportCatalogItem>> LoadCatalogAsync()
    {
        var rows = await _connection().QueryAsync<Product>(
            "SELECT Id, ProductCode, Name, Price, TaxRateCode, TaxRate, Unit, Category, CategoryCode, ModifiedDate FROM Products");
        var list = new List<ProductImportCatalogItem>(rows.Count);
        foreach (var p in rows)
        {
            list.Add(new ProductImportCatalogItem
            {
                Id = p.Id, Code = p.ProductCode, Name = p.Name ?? "", Price = p.Price,
                TaxRateCode = p.TaxRateCode ?? "", TaxRate = p.TaxRate, Unit = p.Unit ?? "",
                Category = p.Category ?? "", CategoryCode = p.CategoryCode ?? "",
                ModifiedDate = p.ModifiedDate,
            });
        }
        return list;
    }

    /// <summary>
    /// Same projection limited to active rows, sorted by name ignoring case with Id as tiebreak so
    /// equal names keep a stable order.
    /// </summary>
    public async Task<IReadOnlyList<ProductImportCatalogItem>> LoadActiveCatalogAsync()
    {
        var rows = await _connection().QueryAsync<Product>(
            @"SELECT Id, ProductCode, Name, Price, TaxRateCode, TaxRate, Unit, ModifiedDate, Category, CategoryCode
                  FROM Products WHERE IsActive = 1
                  ORDER BY Name COLLATE NOCASE, Id");
        var list = new List<ProductImportCatalogItem>(rows.Count);
        foreach (var p in rows)
        {
            list.Add(new ProductImportCatalogItem
            {
                Id = p.Id, Code = p.ProductCode, Name = p.Name ?? "", Price = p.Price,
                TaxRateCode = p.TaxRateCode ?? "", TaxRate = p.TaxRate, Unit = p.Unit ?? "",
                Category = p.Category ?? "", CategoryCode = p.CategoryCode ?? "",
                ModifiedDate = p.ModifiedDate,
            });
        }
        return list;
    }

    /// <summary>
    /// Undo is last-in-first-out: once the newest batch is undone, the next older one not undone
    /// becomes the candidate.
    /// </summary>
    public async Task<ProductImportBatch?> GetLatestUndoableAsync()
    {
        var batches = await _connection().QueryAsync<ProductImportBatch>(
            @"SELECT * FROM ProductImportBatches
                  WHERE UndoneUtc IS NULL
                  ORDER BY Id DESC
                  LIMIT 1");
        return batches.Count == 0 ? null : batches[0];
    }

    /// <summary>
    /// Product lookups are checked against the identity the validator saw, so a catalog changed
    /// since validation fails the whole batch instead of applying half of it.
    /// </summary>
    public async Task<ProductImportApplyResult> ApplyAsync(
        IReadOnlyList<ProductImportValidatedRow> rows,
        string? fileName,
        int operatorUserId,
        CancellationToken cancellationToken = default)
    {
        var accepted = new List<ProductImportValidatedRow>();
        var rejected = 0;
        foreach (var r in rows)
        {
            // Rejected rows are only counted for the batch record; they never touch Products.
            if (r.Action == ProductImportAction.Reject) { rejected++; continue; }
            accepted.Add(r);
        }
        // Checked before taking the gate, so an all-rejected file costs no lock or transaction.
        if (accepted.Count == 0)
            return ProductImportApplyResult.Fail(ErrorNothingToApply);

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cancellation is honoured only up to here; once the transaction starts it runs to
            // completion.
            cancellationToken.ThrowIfCancellationRequested();
            var now = DateTime.SpecifyKind(_nowUtc(), DateTimeKind.Utc);
            // Format "N" gives 32 hex digits without hyphens; this string links the batch to its
            // change rows.
            var batchId = Guid.NewGuid().ToString("N");
            var inserted = 0;
            var updated = 0;

            try
            {
                await _connection().RunInTransactionAsync(tran =>
                {
                    // The batch row goes in first with zero counts and is updated with the real
                    // totals at the end; a throw rolls both writes back together.
                    var batch = new ProductImportBatch
                    {
                        BatchId = batchId,
                        AppliedUtc = now,
                        OperatorUserId = operatorUserId,
                        FileName = fileName ?? "",
                        InsertCount = 0,
                        UpdateCount = 0,
                        RejectCount = rejected,
                    };
                    tran.Insert(batch);

                    foreach (var row in accepted)
                    {
                        // Example: validation saw product 5 and the lookup finds 5, so it is an
                        // update; both null means insert; finding 7, or nothing, while 5 was
                        // expected throws.
                        var existing = FindForApply(tran, row);
                        if (existing?.Id != row.ExistingProductId)
                            throw new ProductImportConcurrencyException();

                        if (existing is null)
                        {
                            InsertProduct(tran, row, batchId, now);
                            inserted++;
                        }
                        else
                        {
                            UpdateProduct(tran, row, batchId, now);
                            updated++;
                        }
                    }

                    batch.InsertCount = inserted;
                    batch.UpdateCount = updated;
                    tran.Update(batch);
                }).ConfigureAwait(false);

                return ProductImportApplyResult.Done(batchId, inserted, updated);
            }
            catch (ProductImportConcurrencyException)
            {
                // The throw already rolled back the transaction, so no batch or change rows
                // remain.
                return ProductImportApplyResult.Fail(ErrorApplyConcurrency);
            }
            catch (SQLiteException)
            {
                // Any other exception type is not caught here and reaches the caller.
                return ProductImportApplyResult.Fail(ErrorApplyFailed);
            }
        }
        finally
        {
            // Released on every path, including early returns and propagated exceptions.
            Gate.Release();
        }
    }

    private static Product? FindForApply(SQLiteConnection tran, ProductImportValidatedRow row)
    {
        // With a code, identity is the normalized code compared case-insensitively, skipping rows
        // whose code is null or blank; SQLite's NOCASE folds only ASCII letters.
        if (ProductIdentityPolicy.HasCode(row.Code))
        {
            return tran.FindWithQuery<Product>(
                "SELECT * FROM Products WHERE ProductCode IS NOT NULL AND TRIM(ProductCode) <> ''"
                + "   AND ProductCode = ? COLLATE NOCASE LIMIT 1",
                ProductIdentityPolicy.NormalizeCode(row.Code));
        }

        // Without a code the row can only match the product id chosen during validation.
        return row.ExistingProductId is { } id ? tran.Find<Product>(id) : null;
    }

    public async Task<ProductImportUndoResult> UndoLatestAsync(CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read while holding the gate, so no apply can add a newer batch between this lookup
            // and the undo.
            var batch = await GetLatestUndoableAsync().ConfigureAwait(false);
            if (batch is null)
                return ProductImportUndoResult.Fail(ErrorNothingToUndo);

            var restored = 0;
            var deactivated = 0;
            try
            {
                await _connection().RunInTransactionAsync(tran =>
                {
                    // Newest change first: if one product has several changes in the batch, the
                    // values from its earliest change are what remain.
                    var changes = tran.Query<ProductImportChange>(
                        "SELECT * FROM ProductImportChanges WHERE BatchId = ? ORDER BY Id DESC",
                        batch.BatchId);

                    foreach (var ch in changes)
                    {
                        var p = tran.Find<Product>(ch.ProductId);
                        if (p is null)
                            throw new ProductImportConcurrencyException();

                        // Any edit after the apply altered the stamp, so that product, and with it
                        // the whole undo, is refused rather than overwritten.
                        if (!SameModified(p.ModifiedDate, ch.AppliedModifiedDate))
                            throw new ProductImportConcurrencyException();

                        // Inserted products are deactivated, not deleted, and get a fresh stamp.
                        if (ch.Kind == KindInsert)
                        {
                            p.IsActive = false;
                            p.ModifiedDate = DateTime.SpecifyKind(_nowUtc(), DateTimeKind.Utc);
                            tran.Update(p);
                            deactivated++;
                        }
                        else
                        {
                            // Name and Unit keep the current value when nothing was recorded;
                            // TaxRateCode falls back to "", while both category fields take the
                            // recorded value even if null.
                            p.Name = ch.PreviousName ?? p.Name;
                            p.Price = ch.PreviousPrice;
                            p.TaxRateCode = ch.PreviousTaxRateCode ?? "";
                            p.TaxRate = ch.PreviousTaxRate;
                            p.Unit = ch.PreviousUnit ?? p.Unit;
                            p.Category = ch.PreviousCategory;
                            p.CategoryCode = ch.PreviousCategoryCode;
                            p.IsActive = ch.PreviousIsActive;
                            // The product's own date comes back too, so an older batch's undo still
                            // finds the stamp its apply wrote.
                            p.ModifiedDate = ch.PreviousModifiedDate;
                            tran.Update(p);
                            restored++;
                        }
                    }

                    // Marking the batch undone is what lets GetLatestUndoableAsync move on to the
                    // next older batch.
                    batch.UndoneUtc = DateTime.SpecifyKind(_nowUtc(), DateTimeKind.Utc);
                    tran.Update(batch);
                }).ConfigureAwait(false);
            }
            catch (ProductImportConcurrencyException)
            {
                return ProductImportUndoResult.Fail(ErrorUndoConcurrency);
            }

            return ProductImportUndoResult.Done(restored, deactivated);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// ProductCode is stored only when the row has a real code, and a blank category code is stored
    /// as null.
    /// </summary>
    private static void InsertProduct(
        SQLiteConnection tran, ProductImportValidatedRow row, string batchId, DateTime now)
    {
        var p = new Product
        {
            ProductCode = ProductIdentityPolicy.HasCode(row.Code) ? row.Code : null,
            Name = row.DisplayName,
            Price = row.NetPrice,
            TaxRate = row.TaxRate,
            TaxRateCode = row.TaxCode,
            Unit = row.Unit,
            Category = row.Category,
            CategoryCode = string.IsNullOrWhiteSpace(row.CategoryCode) ? null : row.CategoryCode,
            IsActive = true,
            IsAutoCreated = false,
            CreatedDate = now,
            ModifiedDate = now,
        };
        tran.Insert(p);

        // Only ProductId, Kind and AppliedModifiedDate matter for undoing an insert; the Previous
        // fields are placeholders. ProductId is read after the insert, where the new key becomes
        // available.
        tran.Insert(new ProductImportChange
        {
            BatchId = batchId,
            ProductId = p.Id,
            Kind = KindInsert,
            PreviousName = null,
            PreviousPrice = 0m,
            PreviousTaxRateCode = null,
            PreviousTaxRate = 0m,
            PreviousUnit = null,
            PreviousCategory = null,
            PreviousCategoryCode = null,
            PreviousIsActive = false,
            AppliedModifiedDate = now,
        });
    }

    /// <summary>
    /// Re-checks that the product still exists and carries the stamp validation saw, then snapshots
    /// it before overwriting.
    /// </summary>
    private static void UpdateProduct(
        SQLiteConnection tran, ProductImportValidatedRow row, string batchId, DateTime now)
    {
        if (row.ExistingProductId is not { } existingId)
            throw new ProductImportConcurrencyException();

        var p = tran.Find<Product>(existingId)
            ?? throw new ProductImportConcurrencyException();

        if (!SameModified(p.ModifiedDate, row.ExistingModifiedDate))
            throw new ProductImportConcurrencyException();

        // The snapshot is written before any field changes, so it holds the pre-import state that
        // undo restores.
        tran.Insert(new ProductImportChange
        {
            BatchId = batchId,
            ProductId = p.Id,
            Kind = KindUpdate,
            PreviousName = p.Name,
            PreviousPrice = p.Price,
            PreviousTaxRateCode = p.TaxRateCode,
            PreviousTaxRate = p.TaxRate,
            PreviousUnit = p.Unit,
            PreviousCategory = p.Category,
            PreviousCategoryCode = p.CategoryCode,
            PreviousIsActive = p.IsActive,
            PreviousModifiedDate = p.ModifiedDate,
            AppliedModifiedDate = now,
        });

        p.Name = row.DisplayName;
        p.Price = row.NetPrice;
        p.TaxRate = row.TaxRate;
        p.TaxRateCode = row.TaxCode;
        p.Unit = row.Unit;
        // Никогаш не брише податок кој што недостигал во датотеката: ако ред нема Категорија,
        // постоечката останува; ако нема ШифраКатегорија, ниту таа не се брише.
        p.Category = string.IsNullOrWhiteSpace(row.Category) ? p.Category : row.Category;
        if (!string.IsNullOrWhiteSpace(row.CategoryCode))
            p.CategoryCode = row.CategoryCode;
        // An import reactivates a product that had been deactivated; the snapshot keeps the old
        // flag for undo.
        p.IsActive = true;
        p.ModifiedDate = now;

        // A code is only filled in when the product has none; an existing code is never replaced.
        if (ProductIdentityPolicy.HasCode(row.Code)
            && !ProductIdentityPolicy.HasCode(p.ProductCode))
        {
            p.ProductCode = row.Code;
        }

        tran.Update(p);
    }

    /// <summary>
    /// Both null counts as equal, one null as different; otherwise ticks are compared, so
    /// DateTimeKind is ignored and values differing by one tick differ.
    /// </summary>
    private static bool SameModified(DateTime? live, DateTime? expected)
    {
        if (!live.HasValue && !expected.HasValue) return true;
        if (!live.HasValue || !expected.HasValue) return false;
        return live.Value.Ticks == expected.Value.Ticks;
    }

    /// <summary>
    /// Static, so it is shared by every instance of the store, not just one.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Private signal used only to abort the transaction and be mapped to a concurrency failure
    /// code.
    /// </summary>
    private sealed class ProductImportConcurrencyException : Exception
    {
    }
}
