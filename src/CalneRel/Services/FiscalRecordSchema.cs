/*
 * Adds partial unique indexes so no two sales share a non-blank number or coupon id, and delete
 * triggers that make both tables append-only; IF NOT EXISTS lets the migration rerun on every
 * start.
 */
using SQLite;

namespace CalneRel.Services;

public static class FiscalRecordSchema
{
    public static async Task MigrateAsync(SQLiteAsyncConnection database)
    {
        ArgumentNullException.ThrowIfNull(database);

        // NOCASE makes "ab1" and "AB1" collide, while NULL or blank numbers stay out of the index
        // so any count of unnumbered sales can coexist. If stored rows already hold a duplicate,
        // creation fails and the exception propagates.
        await database.ExecuteAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_Transaction_Number_NoCase\r\n                  ON \"Transaction\"(TransactionNumber COLLATE NOCASE)\r\n                  WHERE TransactionNumber IS NOT NULL AND TRIM(TransactionNumber) <> '';");
        await database.ExecuteAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_Transaction_FiscalNumber_NoCase\r\n                  ON \"Transaction\"(FiscalNumber COLLATE NOCASE)\r\n                  WHERE FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> '';");
        await database.ExecuteAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_Transaction_AtkTransactionId_NoCase\r\n                  ON \"Transaction\"(AtkTransactionId COLLATE NOCASE)\r\n                  WHERE AtkTransactionId IS NOT NULL AND TRIM(AtkTransactionId) <> '';");
        // Only positive coupon ids are indexed, so rows with zero or negative ids never conflict.
        await database.ExecuteAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_Transaction_AtkCouponId\r\n                  ON \"Transaction\"(AtkCouponId)\r\n                  WHERE AtkCouponId > 0;");

        // RAISE(ABORT) fails the whole DELETE statement, so even a bulk delete removes nothing.
        await database.ExecuteAsync(
            "CREATE TRIGGER IF NOT EXISTS TR_Transaction_NoPhysicalDelete\r\n                  BEFORE DELETE ON \"Transaction\"\r\n                  BEGIN\r\n                    SELECT RAISE(ABORT, 'Fiscal transactions are append-only; issue a correction instead.');\r\n                  END;");
        await database.ExecuteAsync(
            "CREATE TRIGGER IF NOT EXISTS TR_TransactionItems_NoPhysicalDelete\r\n                  BEFORE DELETE ON \"TransactionItems\"\r\n                  BEGIN\r\n                    SELECT RAISE(ABORT, 'Fiscal transaction items are append-only.');\r\n                  END;");
    }
}
