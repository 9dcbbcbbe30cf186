using System.Collections.ObjectModel;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Service for displaying transient toast notifications (success/warning/error alerts).
/// </summary>
public interface IToastService
{
    /// <summary>
    /// Collection of currently active toasts (empty if none).
    /// </summary>
    ObservableCollection<ToastMessage> ActiveToasts { get; }
    
    /// <summary>
    /// Shows a toast notification with specified message and severity.
    /// </summary>
    void Show(string message, ToastSeverity severity, int? durationMs = null);
    
    /// <summary>
    /// Shows a success toast.
    /// </summary>
    void ShowSuccess(string message);
    
    /// <summary>
    /// Shows an error toast.
    /// </summary>
    void ShowError(string message);
    
    /// <summary>
    /// Shows a warning toast.
    /// </summary>
    void ShowWarning(string message);
    
    /// <summary>
    /// Shows an info toast.
    /// </summary>
    void ShowInfo(string message);
}
