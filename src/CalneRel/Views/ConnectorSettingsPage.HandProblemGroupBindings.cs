/*
 * Exposes six properties of a ConnectorProblemGroup through matching static getter, setter and
 * source methods: accent color key, title, count, explanation, recommended action and health
 * state. Each getter pairs the value with a flag that is true only when a group was given, so a
 * null group reads as the type's default with false rather than throwing. Each setter writes
 * through to the group and does nothing when the group is null. Each source method hands back the
 * group itself as an object, so the same instance is both read from and written to.
 */
using CalneRel.Services.Connector;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class ConnectorSettingsPage : SettingsSection
{
    private sealed partial class ProblemGroupBindings
    {
        /// <summary>
        /// Returns (key, true) for a group and (null, false) for null, so callers can tell a
        /// missing group from a group whose key is null.
        /// </summary>
        private static (string, bool) GetAccentColorKey(ConnectorProblemGroup source)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                return (group.AccentColorKey, true);
            }
            return default((string, bool));
        }

        /// <summary>
        /// A null group is ignored, so a write against a missing group is dropped rather than
        /// failing.
        /// </summary>
        private static void SetAccentColorKey(ConnectorProblemGroup source, string value)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                group.AccentColorKey = value;
            }
        }

        /// <summary>
        /// Returns the group unchanged, null included, typed as object.
        /// </summary>
        private static object AccentColorKeySource(ConnectorProblemGroup source)
        {
            return source;
        }

        private static (string, bool) GetTitle(ConnectorProblemGroup source)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                return (group.Title, true);
            }
            return default((string, bool));
        }

        private static void SetTitle(ConnectorProblemGroup source, string value)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                group.Title = value;
            }
        }

        private static object TitleSource(ConnectorProblemGroup source)
        {
            return source;
        }

        /// <summary>
        /// For null this yields (0, false), so a zero count with a true flag is a real count of
        /// zero, while the false flag marks that no group exists.
        /// </summary>
        private static (int, bool) GetCount(ConnectorProblemGroup source)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                return (group.Count, true);
            }
            return default((int, bool));
        }

        private static void SetCount(ConnectorProblemGroup source, int value)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                group.Count = value;
            }
        }

        private static object CountSource(ConnectorProblemGroup source)
        {
            return source;
        }

        private static (string, bool) GetExplanation(ConnectorProblemGroup source)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                return (group.Explanation, true);
            }
            return default((string, bool));
        }

        private static void SetExplanation(ConnectorProblemGroup source, string value)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                group.Explanation = value;
            }
        }

        private static object ExplanationSource(ConnectorProblemGroup source)
        {
            return source;
        }

        private static (string, bool) GetRecommendedAction(ConnectorProblemGroup source)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                return (group.RecommendedAction, true);
            }
            return default((string, bool));
        }

        private static void SetRecommendedAction(ConnectorProblemGroup source, string value)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                group.RecommendedAction = value;
            }
        }

        private static object RecommendedActionSource(ConnectorProblemGroup source)
        {
            return source;
        }

        /// <summary>
        /// For null this yields the enum's zero-valued default paired with false, so the flag
        /// rather than the state value tells whether a group was read.
        /// </summary>
        private static (ConnectorHealthState, bool) GetState(ConnectorProblemGroup source)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                return (group.State, true);
            }
            return default((ConnectorHealthState, bool));
        }

        private static void SetState(ConnectorProblemGroup source, ConnectorHealthState value)
        {
            ConnectorProblemGroup group = source;
            if (source != null)
            {
                group.State = value;
            }
        }

        private static object StateSource(ConnectorProblemGroup source)
        {
            return source;
        }
    }
}
