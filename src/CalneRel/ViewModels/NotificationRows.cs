/*
 * Holds the display data for notification rows and groups them under titled headers, with each
 * row's font, action and chip flags derived from its plain fields.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;
using CalneRel.Services.Notifications;

namespace CalneRel.ViewModels {
    public class NotificationRowVm {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string Since { get; set; } = "";
        public Color SeverityColor { get; set; } = Colors.Transparent;
        public string Glyph { get; set; } = "";
        public string ActionLabel { get; set; } = "";
        public bool IsUnread { get; set; }
        public bool HasTarget { get; set; }
        public bool IsCondition { get; set; }
        public NotificationSeverity Severity { get; set; }

        public string TitleFontFamily => IsUnread ? "InterBold" : "InterRegular";
        /// <summary>
        /// True only when ActionLabel is neither null nor empty, so the default "" hides the
        /// action.
        /// </summary>
        public bool HasAction => !string.IsNullOrEmpty(ActionLabel);
        /// <summary>
        /// The chip follows IsCondition directly.
        /// </summary>
        public bool ShowActiveChip => IsCondition;
        public string ActiveChipText => AppResources.NotificationsActiveChip;
    }

    public class NotificationGroup : ObservableCollection<NotificationRowVm> {
        /// <summary>
        /// The base constructor copies the given rows into the collection at once, and the title
        /// cannot change afterward.
        /// </summary>
        public NotificationGroup(string title, IEnumerable<NotificationRowVm> rows) : base(rows) {
            Title = title;
        }
        public string Title { get; }
    }
}
