using Microsoft.Maui.Controls;
using CalneRel.Services;

namespace CalneRel.Controls;

/// <summary>
/// One toast card — slides DOWN from above its slot while fading in, and
/// fades out while lifting back when its model is marked as leaving.
/// </summary>
public partial class ToastCardView : Border
{
    /// <summary>
    /// Always the ToastMessage this view is subscribed to, or null when the context is anything
    /// else; kept so the handler can be detached from the old model.
    /// </summary>
    private ToastMessage? _model;

    public ToastCardView()
    {
        InitializeComponent();

        // Reset before first layout — otherwise a recycled view flashes at its
        // last pose.
        Opacity = 0;
        TranslationY = -46;

        Loaded        += OnLoaded;
        Unloaded      += OnUnloaded;
        BindingContextChanged += OnBindingContextChanged;
    }

    private void OnBindingContextChanged(object? sender, EventArgs e)
    {
        // Detach before switching, otherwise a recycled view would still animate out when a toast
        // it no longer shows starts leaving.
        if (_model is not null) _model.PropertyChanged -= OnModelChanged;
        _model = BindingContext as ToastMessage;
        if (_model is not null) _model.PropertyChanged += OnModelChanged;
    }

    /// <summary>
    /// Runs the entrance inside a try/catch so a cancelled animation (view
    /// recycled mid-fade) never throws into the UI thread.
    /// </summary>
    private async void OnLoaded(object? sender, EventArgs e)
    {
        try
        {
            // 460 ms with SpringOut overshoot: reads as a toast snapping into
            // its slot, not a sheet sliding off a desk.
            await Task.WhenAll(
                this.FadeTo(1, 200, Easing.CubicOut),
                this.TranslateTo(0, 0, 460, Easing.SpringOut));
        }
        catch
        {
            // view recycled mid-fade — stop quietly.
        }
    }

    /// <summary>
    /// Model flips IsLeaving → fade out + lift back. If the view is being
    /// recycled mid-fade, TranslateTo may abort and that's fine.
    /// </summary>
    private async void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ToastMessage.IsLeaving)) return;
        // Reacts only to the flip to true; a flip back to false leaves the card faded.
        if (_model is null || !_model.IsLeaving) return;
        try
        {
            // 220 ms ease-in: snappier exit than the entrance — reads as
            // "gone now" but still lets the eye catch the travel. Mild
            // ease-in (CubicIn, not Bounce) so nothing visibly bounces
            // while on its way out.
            await Task.WhenAll(
                this.FadeTo(0, 220, Easing.CubicIn),
                this.TranslateTo(0, -34, 220, Easing.CubicIn));
        }
        catch
        {
            // view recycled mid-fade — stop quietly.
        }
    }

    private void OnUnloaded(object? sender, EventArgs e)
    {
        // Only unsubscribes; _model stays set, so a later context change detaches again
        // harmlessly.
        if (_model is not null) _model.PropertyChanged -= OnModelChanged;
    }
}
