using System.ComponentModel;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace CalneRel.Services
{
    /// <summary>
    /// One toast: a status glyph on a severity-tinted tile next to the message.
    /// The whole row is the tap target; it optionally shows a trailing close chip.
    /// </summary>
    public class ToastMessage : INotifyPropertyChanged
    {
        private bool _isLeaving;

        /// <summary>Stable identity, independent of the message text, so a duplicate
        /// toast never matches (and removes) the earlier one by value equality.</summary>
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>The user-facing message.</summary>
        public string Message { get; init; } = string.Empty;

        /// <summary>The status glyph drawn in the tile.</summary>
        public string Glyph { get; init; } = string.Empty;

        /// <summary>Tile background hue for the toast's severity.</summary>
        public Color AccentColor { get; init; } = Colors.Gray;

        /// <summary>Severity of the toast.</summary>
        public ToastSeverity Severity { get; init; }

        /// <summary>Whether this toast shows a trailing close chip.</summary>
        public bool ShowClose { get; init; }

        /// <summary>Intended auto-dismiss duration (ms); 0 = sticky until dismissed.</summary>
        public int DurationMs { get; init; }

        /// <summary>Command bound to the whole toast row (tap anywhere to dismiss).</summary>
        public System.Windows.Input.ICommand? Dismiss { get; set; }

        /// <summary>True once the dismiss motion has been committed; raises a change
        /// notification when it flips.</summary>
        public bool IsLeaving
        {
            get => _isLeaving;
            set
            {
                // The notification is raised only on a real change, so setting the same value
                // again does not restart any leave motion bound to it.
                if (_isLeaving != value)
                {
                    _isLeaving = value;
                    OnPropertyChanged(nameof(IsLeaving));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
