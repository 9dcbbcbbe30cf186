/*
 * Shows toast notifications with at most three on screen at once and holds any extra ones in a
 * first-in, first-out queue. Show builds a ToastMessage and, on the main thread, either activates
 * it or queues it. Activate lists the toast and starts a one-shot timer that calls BeginDismiss.
 * BeginDismiss marks the toast as leaving, then after a short delay calls Finalize, which removes
 * the toast and promotes the next queued one.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using CalneRel.Services.Interfaces;
using System.Collections.ObjectModel;

namespace CalneRel.Services;

/// <summary>
/// Shfaq njoftime toast sipas rëndësisë.
/// Maks 3 toast-a njëkohësisht; mesazhet shtesë vendosen në radhë dhe shfaqen kur lirohet vend.
/// </summary>
public class ToastService : IToastService
{
	/// <summary>
	/// Toasts waiting for a free slot, taken out in the order they arrived.
	/// </summary>
	private readonly Queue<ToastMessage> _queue = new();
	/// <summary>
	/// Auto-dismiss timers keyed by toast Id, so a manual close can stop the timer before it fires.
	/// </summary>
	private readonly Dictionary<Guid, IDispatcherTimer> _timers = new();
	private const int MaxVisible = 3;
	/// <summary>
	/// Delay between setting IsLeaving and removing the toast, which gives the exit animation time
	/// to run.
	/// </summary>
	private const int ExitAnimMs = 320;

	public ObservableCollection<ToastMessage> ActiveToasts { get; } = new();

	public void Show(string message, ToastSeverity severity, int? durationMs = null)
	{
		// A blank or whitespace-only message is dropped without being queued.
		if (string.IsNullOrWhiteSpace(message))
			return;

		// A null durationMs falls back to the per-severity default, so an error shown without a
		// duration gets 6000 ms.
		var toast = new ToastMessage
		{
			Message = message.Trim(),
			Severity = severity,
			Glyph = GlyphFor(severity),
			AccentColor = AccentFor(severity),
			ShowClose = severity is ToastSeverity.Error or ToastSeverity.Warning,
			DurationMs = durationMs ?? DefaultDuration(severity)
		};
		// The close command goes through the same BeginDismiss path as the timer.
		toast.Dismiss = new Command(() => BeginDismiss(toast));

		Run(() =>
		{
			// The slot check runs inside Run, so the count is read and changed on the main thread.
			if (ActiveToasts.Count < MaxVisible)
				Activate(toast);
			else
				_queue.Enqueue(toast);
		});
	}

	public void ShowSuccess(string message) => Show(message, ToastSeverity.Success);
	public void ShowError(string message) => Show(message, ToastSeverity.Error);
	public void ShowWarning(string message) => Show(message, ToastSeverity.Warning);
	public void ShowInfo(string message) => Show(message, ToastSeverity.Info);

	// ─── Lifecycle ────────────────────────────────────────
	private void Activate(ToastMessage toast)
	{
		ActiveToasts.Add(toast);

		var dispatcher = Application.Current?.Dispatcher;
		var timer = dispatcher?.CreateTimer();
		// Without an application dispatcher, the toast is still listed but gets no auto-dismiss
		// timer.
		if (timer is null) return;

		// The interval has a floor of 1500 ms, so a requested 500 ms becomes 1500 ms and 6000 ms
		// stays 6000 ms.
		timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1500, toast.DurationMs));
		timer.IsRepeating = false;
		timer.Tick += (_, _) => BeginDismiss(toast);
		_timers[toast.Id] = timer;
		timer.Start();
	}

	private void BeginDismiss(ToastMessage toast)
	{
		Run(() =>
		{
			// The timer is stopped and forgotten first, so that a manual close does not leave it
			// to fire a second dismissal.
			if (_timers.TryGetValue(toast.Id, out var timer))
			{
				timer.Stop();
				_timers.Remove(toast.Id);
			}

			// If the toast was already removed, there is nothing more to animate.
			if (!ActiveToasts.Contains(toast)) return;

			toast.IsLeaving = true;

			var dispatcher = Application.Current?.Dispatcher;
			var exitTimer = dispatcher?.CreateTimer();
			if (exitTimer is null)
			{
				// With no dispatcher there is no exit delay, and the toast is removed at once.
				Finalize(toast);
				return;
			}

			exitTimer.Interval = TimeSpan.FromMilliseconds(ExitAnimMs);
			exitTimer.IsRepeating = false;
			exitTimer.Tick += (_, _) => Finalize(toast);
			exitTimer.Start();
		});
	}

	private void Finalize(ToastMessage toast)
	{
		ActiveToasts.Remove(toast);

		// Each finalized toast frees one slot, so at most one queued toast is promoted per
		// removal.
		if (_queue.Count > 0 && ActiveToasts.Count < MaxVisible)
			Activate(_queue.Dequeue());
	}

	// ─── Helpers ──────────────────────────────────────────
	private static void Run(Action action)
	{
		// Runs inline on the main thread and posts otherwise, so a call from a background thread
		// returns before the toast is listed.
		if (MainThread.IsMainThread)
			action();
		else
			MainThread.BeginInvokeOnMainThread(action);
	}

	private static int DefaultDuration(ToastSeverity s) => s switch
	{
		ToastSeverity.Error => 6000,
		ToastSeverity.Warning => 4500,
		_ => 3000
	};

	private static string GlyphFor(ToastSeverity s) => s switch
	{
		ToastSeverity.Success => "\uf0be",
		ToastSeverity.Error => "\uf8b6",
		ToastSeverity.Warning => "\uf083",
		_ => "\ue88e",
	};

	private static Color AccentFor(ToastSeverity s)
	{
		var key = s switch
		{
			ToastSeverity.Success => "Tertiary",
			ToastSeverity.Error => "Error",
			ToastSeverity.Warning => "WarningColor",
			_ => "Primary",
		};

		// The colour comes from the application resources under the severity's key, and Gray is
		// used if the key is missing or the value is not a Color.
		if (Application.Current?.Resources is { } res &&
			res.TryGetValue(key, out var value) &&
			value is Color color)
			return color;

		return Colors.Gray;
	}
}
