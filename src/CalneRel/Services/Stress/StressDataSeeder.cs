/*
 * Bulk-loads stress rows into an SQLite database and reports counts, timings and file size.
 * Products are generated with StressDataFactory and inserted first in buffered batches, because
 * the number inserted becomes the catalog size that CreateSale draws from. Sales then go in
 * chunks: the chunk's sales are inserted, their ids are copied into the chunk's items, and the
 * items are inserted in one more call. The full-text sync triggers are dropped before the sale
 * load, and afterwards the index is rebuilt and the triggers recreated. A WAL checkpoint then runs
 * before the file size is measured.
 */
using System.Diagnostics;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services.Stress;

/// <summary>
/// A BatchSize below 500 is raised to 500 for products and to 1000 for sale chunks.
/// </summary>
public sealed record StressSeedOptions(
    int Products,
    int Transactions,
    int MaxItemsPerSale,
    int SpanDays,
    int BatchSize);

/// <summary>
/// Requested and inserted counts are reported side by side, and TotalSeconds stops before the WAL
/// checkpoint and size scan.
/// </summary>
public sealed record StressSeedReport(
    int RequestedProducts,
    int InsertedProducts,
    int RequestedTransactions,
    int InsertedTransactions,
    long InsertedItems,
    double ProductsSeconds,
    double TransactionsSeconds,
    double FtsRebuildSeconds,
    double TotalSeconds,
    string DatabasePath,
    long DatabaseBytes);

/// <summary>
/// Seeds large volumes of rows through plain async SQLite batch inserts.
///
/// FTS triggers are dropped for the bulk insert and the index is rebuilt once at the end.
/// </summary>
public static class StressDataSeeder
{
    public static async Task<StressSeedReport> SeedAsync(
        SQLiteAsyncConnection conn,
        StressSeedOptions opts,
        DateTime endUtc,
        Action<string>? log = null)
    {
        // A no-op logger lets every progress call below skip null checks.
        log ??= _ => { };
        var batch = Math.Max(500, opts.BatchSize);
        var swTotal = Stopwatch.StartNew();

        // ---------------------------------------------------------------- products
        var swProducts = Stopwatch.StartNew();
        var insertedProducts = 0;
        var bufferP = new List<Product>(batch);

        for (var i = 0; i < opts.Products; i++)
        {
            bufferP.Add(StressDataFactory.CreateProduct(i));

            // Each full buffer is one transaction; Products 1200 with batch 500 flushes 500 and
            // 500, and the 200 left over go in after the loop without a progress line.
            if (bufferP.Count >= batch)
            {
                await conn.InsertAllAsync(bufferP, runInTransaction: true).ConfigureAwait(false);
                insertedProducts += bufferP.Count;
                bufferP.Clear();
                log($"products {insertedProducts}/{opts.Products}");
            }
        }

        if (bufferP.Count > 0)
        {
            await conn.InsertAllAsync(bufferP, runInTransaction: true).ConfigureAwait(false);
            insertedProducts += bufferP.Count;
        }

        swProducts.Stop();
        log($"products done: {insertedProducts} in {swProducts.Elapsed.TotalSeconds:F1}s");

        // With no products inserted the catalog is 1, so every sale line refers to product index
        // 0.
        var catalog = insertedProducts > 0 ? insertedProducts : 1;

        // ---------------------------------------------------------------- transactions
        var swTx = Stopwatch.StartNew();
        var ftsDeferred = false;

        if (opts.Transactions > 0)
        {
            try
            {
                foreach (var dropSql in TransactionSearchSchema.DropSyncTriggersSql)
                {
                    await conn.ExecuteAsync(dropSql).ConfigureAwait(false);
                }
                // Set only after every drop succeeded, so the rebuild and trigger re-creation
                // below run only then; on failure, rows go in with the triggers active.
                ftsDeferred = true;
                log("transaction FTS triggers dropped for bulk insert (one rebuild at end)");
            }
            catch (Exception ex)
            {
                log($"FTS trigger drop skipped ({ex.Message}); inserting with triggers active");
            }
        }

        var insertedTx = 0;
        long insertedItems = 0;
        var chunk = Math.Max(1000, batch);

        // Transactions 2500 with chunk 1000 gives chunks of 1000, 1000 and 500; the sale index i +
        // k stays global, so the generated sales do not depend on chunk size.
        for (var i = 0; i < opts.Transactions; i += chunk)
        {
            var n = Math.Min(chunk, opts.Transactions - i);
            var txns = new List<Transaction>(n);
            var itemLists = new List<List<TransactionItem>>(n);

            for (var k = 0; k < n; k++)
            {
                var (sale, items) = StressDataFactory.CreateSale(i + k, catalog, endUtc, opts.SpanDays, opts.MaxItemsPerSale);
                txns.Add(sale);
                itemLists.Add(items);
            }

            await conn.InsertAllAsync(txns, runInTransaction: true).ConfigureAwait(false);
            insertedTx += txns.Count;

            // Ids exist now. Flatten the items of this chunk into one insert.
            var allItems = new List<TransactionItem>(n * 2);
            // Items are linked by position, since itemLists[k] was built together with txns[k],
            // and the parent Id is read only after the sale insert.
            for (var k = 0; k < txns.Count; k++)
            {
                var saleId = txns[k].Id;
                foreach (var item in itemLists[k])
                {
                    item.TransactionId = saleId;
                    allItems.Add(item);
                }
            }

            await conn.InsertAllAsync(allItems, runInTransaction: true).ConfigureAwait(false);
            insertedItems += allItems.Count;

            log($"transactions {insertedTx}/{opts.Transactions} (items {insertedItems})");
        }

        swTx.Stop();
        log($"transactions inserted: {insertedTx} (+{insertedItems} items) in {swTx.Elapsed.TotalSeconds:F1}s");

        double ftsRebuildSeconds = 0;
        if (ftsDeferred)
        {
            var swFts = Stopwatch.StartNew();
            try
            {
                // SQLite's FTS rebuild command regenerates the TransactionSearch index from its
                // content in one pass.
                await conn.ExecuteAsync("INSERT INTO TransactionSearch(TransactionSearch) VALUES('rebuild')").ConfigureAwait(false);
            }
            finally
            {
                // In finally, so the triggers are recreated even if the rebuild throws; that
                // exception still propagates afterwards.
                foreach (var createSql in TransactionSearchSchema.CreateSyncTriggersSql)
                {
                    await conn.ExecuteAsync(createSql).ConfigureAwait(false);
                }
                swFts.Stop();
                ftsRebuildSeconds = swFts.Elapsed.TotalSeconds;
            }

            log($"transaction FTS rebuilt + triggers restored in {ftsRebuildSeconds:F1}s");
        }

        swTotal.Stop();
        log($"transactions done: {insertedTx} (+{insertedItems} items) in {swTx.Elapsed.TotalSeconds:F1}s (FTS {ftsRebuildSeconds:F1}s)");

        // Fold the WAL back in so the on-disk size reflects reality.
        try
        {
            // TRUNCATE copies the WAL into the main file and resets the WAL to zero length.
            await conn.ExecuteAsync("PRAGMA wal_checkpoint(TRUNCATE)").ConfigureAwait(false);
        }
        catch
        {
            // Best effort.
        }

        var path = conn.DatabasePath;
        long bytes = 0;
        try
        {
            // Sums the main file plus any -wal and -shm siblings; absent files count as zero, and
            // an exception keeps whatever was summed so far.
            foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
            {
                var file = new FileInfo(path + suffix);
                if (file.Exists)
                {
                    bytes += file.Length;
                }
            }
        }
        catch
        {
            // Best effort.
        }

        return new StressSeedReport(
            opts.Products,
            insertedProducts,
            opts.Transactions,
            insertedTx,
            insertedItems,
            swProducts.Elapsed.TotalSeconds,
            swTx.Elapsed.TotalSeconds,
            ftsRebuildSeconds,
            swTotal.Elapsed.TotalSeconds,
            path,
            bytes);
    }
}
