using System;
using System.Collections.Generic;

namespace CalneRel.Core.Archival
{
    /// <summary>
    /// Pure fiscal-year policy with no external dependencies, unit-testable in
    /// isolation. Boundaries are driven by the start month/day.
    ///
    /// A fiscal year FY = [start, start + 1 year). A hot year is one that can
    /// still receive normal fiscal writes; archive eligibility is decided by
    /// <see cref="IsArchiveEligible"/>.
    /// </summary>
    public sealed class FiscalYearArchivePolicy
    {
        public const int DefaultHotYearCount = 2;

        public int FiscalYearStartMonth { get; }
        public int FiscalYearStartDay { get; }
        public int HotYearCount { get; }

        public FiscalYearArchivePolicy(int fiscalYearStartMonth = 1, int fiscalYearStartDay = 1, int hotYearCount = DefaultHotYearCount)
        {
            if (fiscalYearStartMonth < 1 || fiscalYearStartMonth > 12)
                throw new ArgumentOutOfRangeException(nameof(fiscalYearStartMonth), fiscalYearStartMonth, "Fiscal-year start month must be 1..12.");
            // Capping at 28 keeps every fiscal-year start a real date, so FiscalYearRange never
            // throws for February in any year.
            if (fiscalYearStartDay < 1 || fiscalYearStartDay > 28)
                throw new ArgumentOutOfRangeException(nameof(fiscalYearStartDay), fiscalYearStartDay, "Fiscal-year start day must be 1..28 (valid in every month/year).");
            if (hotYearCount < 1)
                throw new ArgumentOutOfRangeException(nameof(hotYearCount), hotYearCount, "At least one fiscal year must stay hot.");

            FiscalYearStartMonth = fiscalYearStartMonth;
            FiscalYearStartDay = fiscalYearStartDay;
            HotYearCount = hotYearCount;
        }

        /// <summary>Default policy: calendar year FY boundaries, two hot years.</summary>
        public static FiscalYearArchivePolicy CalendarYear => new(1, 1, DefaultHotYearCount);

        /// <summary>Fiscal year a date falls into.</summary>
        public int FiscalYearOf(DateTime date)
        {
            // Month is compared before day; e.g. with a 1 April start, 31 March 2024 belongs to FY
            // 2023 and 1 April 2024 to FY 2024.
            bool onOrAfterStart = date.Month > FiscalYearStartMonth ||
                                  (date.Month == FiscalYearStartMonth && date.Day >= FiscalYearStartDay);
            return onOrAfterStart ? date.Year : date.Year - 1;
        }

        /// <summary>Fiscal year the caller is currently in (never takes the system
        /// clock on its own, so this stays deterministic under test).</summary>
        public int CurrentFiscalYear(DateTime asOf) => FiscalYearOf(asOf);

        /// <summary>[start, end) half-open unspecified-kind boundaries of <paramref name="fiscalYear"/>.</summary>
        public (DateTime start, DateTime end) FiscalYearRange(int fiscalYear)
        {
            // Unspecified kind makes the boundaries local business time, matching the manifest's
            // offset-free Local serialisation.
            var start = new DateTime(fiscalYear, FiscalYearStartMonth, FiscalYearStartDay, 0, 0, 0, DateTimeKind.Unspecified);
            // End is exclusive: a 1 April 2023 start gives [2023-04-01, 2024-04-01).
            var end = start.AddYears(1);
            return (start, end);
        }

        /// <summary>The <see cref="HotYearCount"/> fiscal years still writable right now,
        /// current first.</summary>
        public IReadOnlyList<int> HotYears(DateTime asOf)
        {
            int current = CurrentFiscalYear(asOf);
            var years = new List<int>(HotYearCount);
            for (int i = 0; i < HotYearCount; i++)
                years.Add(current - i);
            return years;
        }

        public bool IsHotYear(int fiscalYear, DateTime asOf)
        {
            int current = CurrentFiscalYear(asOf);
            // With current year 2025 and two hot years, 2025 and 2024 are hot; future years are
            // not hot.
            return fiscalYear <= current && fiscalYear > current - HotYearCount;
        }

        /// <summary>
        /// With current year 2025 and two hot years this is 2023, the first year below the hot
        /// window.
        /// </summary>
        public int OldestArchivableYear(DateTime asOf) =>
            CurrentFiscalYear(asOf) - HotYearCount;

        /// <summary>Archive eligibility is strictly "old", never "still hot".</summary>
        public bool IsArchiveEligible(int fiscalYear, DateTime asOf) =>
            fiscalYear <= OldestArchivableYear(asOf);

        /// <summary>Eligible (old) years, oldest first, from an earliest year that
        /// actually has local data up to the most recent eligible year.</summary>
        public IReadOnlyList<int> ArchiveEligibleYears(int earliestDataYear, DateTime asOf)
        {
            // If earliestDataYear is after the oldest archivable year the loop does not run and
            // the list is empty.
            int oldest = OldestArchivableYear(asOf);
            var years = new List<int>();
            for (int y = earliestDataYear; y <= oldest; y++)
                years.Add(y);
            return years;
        }
    }
}
