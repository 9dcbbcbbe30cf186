/*
 * Runs an optional headless stress job chosen by environment variables: MaybeRun returns at once
 * unless TELRADOR_STRESS_SEED or TELRADOR_STRESS_BENCH is non-blank, and otherwise runs RunAsync
 * on a pool thread and ends the process with exit code 0 on success or 2 on any exception.
 * RunAsync requires the guarded stress data directory, initializes the database for the stress
 * admin, creates that admin when the profile has no users, then seeds and/or runs one named
 * benchmark over a single shared SQLite connection. Results accumulate in one dictionary that
 * WriteOut prints as indented JSON and can also save to a file; the failure path writes a small
 * ok=false object through the same method.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using CalneRel.Models.Database;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Stress;

/// <summary>
/// Headless entry point for stress runs driven by environment variables.
/// Every normal launch must behave EXACTLY as before: this returns immediately — with no
/// logging, database write, or UI change — when stress mode is off. Inside stress mode a
/// separate, clearly-named stress folder holds the generated data.
/// </summary>
public static class StressSeedEntryPoint
{
    /// <summary>Runs the seeder and/or the benchmark requested through environment variables,
    /// then exits with code 0 or 2. No-op unless TELRADOR_STRESS_SEED or TELRADOR_STRESS_BENCH is set.
    /// </summary>
    public static void MaybeRun(IServiceProvider services)
    {
        // Blank or whitespace-only values count as off; any other text, even "0", counts as on.
        var seedOn = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TELRADOR_STRESS_SEED"));
        var benchOn = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TELRADOR_STRESS_BENCH"));
        // No-op unless at least one of the two is explicitly requested.
        if (!seedOn && !benchOn) return;

        // Headless-by-design: a synchronously blocking SeedAsync on the UI thread would stall
        // input dispatch, so the whole run happens on a background thread.
        try
        {
            // GetAwaiter().GetResult() rethrows the task's original exception rather than an
            // AggregateException, so the catch below reports the real message; Environment.Exit is
            // reached only after the whole job, including its JSON output, has finished.
            Task.Run(() => RunAsync(services)).GetAwaiter().GetResult();
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Every failure lands here, including the guard exception from StressProfile; the full
            // exception goes to stderr while the JSON carries only its message.
            Console.Error.WriteLine("[stress] SEED FAILED: " + ex);
            WriteOut(new { ok = false, error = ex.Message });
            Environment.Exit(2);
        }
    }

    private static async Task RunAsync(IServiceProvider services)
    {
        // OverrideDataDir throws when the variable is set without the marker and yields null when
        // it is unset; the null case is rejected here, so nothing below runs without a validated
        // stress directory.
        var overrideDir = StressProfile.OverrideDataDir;
        if (string.IsNullOrEmpty(overrideDir))
            throw new InvalidOperationException(
                "Refusing to seed: TELRADOR_STRESS_DATA_DIR is not set to a disposable 'TELRADOR-Stress' directory.");

        // Unknown env vars are silently ignored; unparseable or negative values fall back to defaults.
        var products = ParseInt("TELRADOR_STRESS_PRODUCTS", 0);
        var transactions = ParseInt("TELRADOR_STRESS_TRANSACTIONS", 0);
        // Zero is an accepted explicit value, while a negative or unparseable one is not: "-3" or
        // "abc" gives the fallback 5, but "0" gives 0.
        var maxItems = ParseInt("TELRADOR_STRESS_ITEMS_MAX", 5);
        var spanDays = ParseInt("TELRADOR_STRESS_SPAN_DAYS", 540);
        var batch = ParseInt("TELRADOR_STRESS_BATCH", 5000);
        var adminUser = Environment.GetEnvironmentVariable("TELRADOR_STRESS_ADMIN_USER") ?? "stressadmin";
        var adminPass = Environment.GetEnvironmentVariable("TELRADOR_STRESS_ADMIN_PASS") ?? "<stress-admin-password>";

        var db = services.GetRequiredService<IDatabaseService>();

        Console.WriteLine("[stress] disposable profile=" + overrideDir);
        Console.WriteLine($"[stress] products={products} transactions={transactions} " +
                          $"maxItems={maxItems} span={spanDays}d batch={batch}");

        await db.InitializeDatabaseForUser(adminUser, adminPass).ConfigureAwait(false);

        var users = await db.GetAllUsersAsync().ConfigureAwait(false);
        // A null or empty user list marks a fresh profile; any existing user, whatever its name,
        // means no admin is created, so changing TELRADOR_STRESS_ADMIN_USER on a reused profile
        // adds no new account.
        if (users == null || users.Count == 0)
        {
            // The profile picks up its admin account here — hashing via the same
            // method the app uses, never hand-built hashes.
            var admin = new User
            {
                Username = adminUser,
                FullName = "Stress Admin",
                Role = "Admin",
                IsActive = true,
                IsFirstAccount = true,
                MustChangePassword = false,
                CreatedDate = DateTime.Now,
            };
            // A false return aborts the run, which MaybeRun turns into exit code 2.
            if (!await db.CreateUserAsync(admin, adminPass).ConfigureAwait(false))
                throw new InvalidOperationException("Could not create the stress admin user.");
            Console.WriteLine("[stress] created admin '" + adminUser + "'");
        }
        else
        {
            Console.WriteLine("[stress] existing profile — reusing DB + admin");
        }

        // This one connection is handed to the seeder and to whichever benchmark runs, alongside
        // the IDatabaseService that issues its own queries.
        var conn = services.GetRequiredService<ISqliteConnectionProvider>().GetConnection();

        // These first entries are fixed literals written on every successful run, not measured
        // values.
        var output = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["ok"] = true,
            ["noAtkCalls"] = true,
            ["secureStorageTouched"] = false,
            ["adminUser"] = adminUser,
            ["profile"] = overrideDir,
        };

        // Same test as seedOn in MaybeRun, so a bench-only run skips seeding and benchmarks
        // whatever data the profile already holds.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TELRADOR_STRESS_SEED")))
        {
            var report = await StressDataSeeder.SeedAsync(
                conn,
                new StressSeedOptions(products, transactions, maxItems, spanDays, batch),
                DateTime.UtcNow,
                msg => Console.WriteLine("[stress] " + msg)).ConfigureAwait(false);

            output["RequestedProducts"] = report.RequestedProducts;
            output["InsertedProducts"] = report.InsertedProducts;
            output["RequestedTransactions"] = report.RequestedTransactions;
            output["InsertedTransactions"] = report.InsertedTransactions;
            output["InsertedItems"] = report.InsertedItems;
            output["ProductsSeconds"] = report.ProductsSeconds;
            output["TransactionsSeconds"] = report.TransactionsSeconds;
            output["FtsRebuildSeconds"] = report.FtsRebuildSeconds;
            output["TotalSeconds"] = report.TotalSeconds;
            output["DatabasePath"] = report.DatabasePath;
            output["DatabaseBytes"] = report.DatabaseBytes;
            // Megabytes rounded to one decimal: 52,428,800 bytes gives 50.0.
            output["databaseMB"] = Math.Round(report.DatabaseBytes / 1024.0 / 1024.0, 1);
        }

        var bench = Environment.GetEnvironmentVariable("TELRADOR_STRESS_BENCH");
        // At most one benchmark runs, compared case-insensitively; a value matching none of the
        // four names, such as "1", still starts the run but adds no benchmark entry.
        if (string.Equals(bench, "products", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("[stress] running products benchmark...");
            var res = await StressProductBenchmark.RunAsync(db, conn,
                msg => Console.WriteLine("[bench] " + msg)).ConfigureAwait(false);
            output["benchmark"] = res;
        }
        else if (string.Equals(bench, "transactions", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("[stress] running transactions benchmark...");
            var txn = await StressTransactionBenchmark.RunAsync(db, conn, DateTime.UtcNow,
                msg => Console.WriteLine("[bench] " + msg)).ConfigureAwait(false);
            output["txnBenchmark"] = txn;
        }
        else if (string.Equals(bench, "dashboard", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("[stress] running dashboard probe (incl. ANALYZE experiment)...");
            var sync = services.GetRequiredService<ISyncService>();
            var dash = await StressDashboardProbe.RunAsync(db, sync, conn, DateTime.UtcNow,
                msg => Console.WriteLine("[probe] " + msg)).ConfigureAwait(false);
            output["dashboardProbe"] = dash;
        }
        else if (string.Equals(bench, "txnrefresh", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("[stress] running transactions-refresh probe " +
                              "(per-query timing + shared-conn blocking)...");
            var txnR = await StressTxnRefreshProbe.RunAsync(db, conn, DateTime.UtcNow,
                msg => Console.WriteLine("[probe] " + msg)).ConfigureAwait(false);
            output["txnRefreshProbe"] = txnR;
        }

        // Output is written only once everything above has succeeded; an exception before this
        // point leaves only the ok=false object from MaybeRun.
        WriteOut(output);
    }

    private static int ParseInt(string name, int fallback)
    {
        var raw = Environment.GetEnvironmentVariable(name);
        // TryParse fails on a null value, so an unset variable takes the fallback just like
        // unparseable text.
        return int.TryParse(raw, out var value) && value >= 0 ? value : fallback;
    }

    private static void WriteOut(object payload)
    {
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        Console.WriteLine(json);
        var outPath = Environment.GetEnvironmentVariable("TELRADOR_STRESS_OUT");
        if (!string.IsNullOrWhiteSpace(outPath))
        {
            try
            {
                var outDir = Path.GetDirectoryName(outPath);
                // GetDirectoryName returns an empty string for a bare file name, which is then
                // written relative to the current directory without creating any folder.
                if (!string.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);
                File.WriteAllText(outPath, json);
            }
            catch (Exception ex)
            {
                // File errors are reported but swallowed, so a bad TELRADOR_STRESS_OUT path does
                // not change the exit code; the JSON has already reached stdout.
                Console.Error.WriteLine("[stress] could not write metrics file: " + ex.Message);
            }
        }
    }
}
