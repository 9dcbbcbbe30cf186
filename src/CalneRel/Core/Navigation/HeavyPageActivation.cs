using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneRel.Core.Navigation
{
    /// <summary>
    /// Decides whether a route is one of the heavy tab pages whose constructor
    /// fans out into expensive services.
    /// Every Tabs page constructor must be side-effect-minimal; this guard lets the route factory
    /// and lifecycle callers enforce that contract even as the tab set grows.
    /// </summary>
    public sealed class HeavyPageActivation
    {
        public static IReadOnlyList<string> HeavyRoutes { get; } = new[]
        {
            "DashboardPage",
            "SalesPage",
            "ProductsPage",
            "TransactionsPage",
            "ReportsPage",
            "FiscalLedgerPage",
        };

        private static readonly HashSet<string> Heavy = new(HeavyRoutes, StringComparer.Ordinal);

        private readonly HashSet<string> _created = new(StringComparer.Ordinal);

        public IReadOnlyCollection<string> Created => _created;

        public bool AnyCreated => _created.Count > 0;

        /// <summary>True when <paramref name="route"/> names a heavy tab page. Probe; no side effects.</summary>
        public bool IsHeavy(string route) => Heavy.Contains(Normalise(route));

        /// <summary>True the first time a heavy <paramref name="route"/> is seen — the single moment it is allowed to construct.</summary>
        public bool ShouldCreate(string route)
        {
            // Normalise reduces any path to its last segment, so "//Tabs/SalesPage/" and
            // "SalesPage" share one key and one creation.
            var key = Normalise(route);
            if (key.Length == 0 || !Heavy.Contains(key))
            {
                return false;
            }

            // HashSet.Add returns false on a repeat, so only the first call per route returns
            // true; this instance owns that once-only state.
            return _created.Add(key);
        }

        private static string Normalise(string route)
        {
            if (string.IsNullOrWhiteSpace(route))
            {
                return "";
            }

            var t = route.Trim().Trim('/');
            if (t.Length == 0)
            {
                return "";
            }

            // Example: " /Tabs//ReportsPage/ " trims to "Tabs//ReportsPage", splits to
            // ["Tabs","ReportsPage"] and yields "ReportsPage".
            return t.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        }
    }
}
