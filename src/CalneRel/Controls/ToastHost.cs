using System.Collections.Specialized;
using CalneRel.Services;
using CalneRel.Services.Interfaces;

namespace CalneRel.Controls;

/// <summary>
/// Page overlay that stacks one ToastCardView per active toast of the toast service at the top
/// right, adding and removing cards as ActiveToasts changes.
/// </summary>
public class ToastHost : VerticalStackLayout
{
    public ToastHost(IToastService toastService)
    {
        Spacing = 8;
        Padding = 12;
        MaximumWidthRequest = 420;
        HorizontalOptions = LayoutOptions.End;
        VerticalOptions = LayoutOptions.Start;
        // Only the cards take taps; the space around them lets taps reach the page below.
        InputTransparent = true;
        CascadeInputTransparent = false;

        foreach (var toast in toastService.ActiveToasts)
            Add(CardFor(toast));
        toastService.ActiveToasts.CollectionChanged += OnToastsChanged;
    }

    private void OnToastsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (ToastMessage toast in e.OldItems)
            {
                if (Children.FirstOrDefault(c => c is ToastCardView card && card.BindingContext == toast) is { } view)
                    Remove(view);
            }
        }

        if (e.NewItems is not null)
        {
            foreach (ToastMessage toast in e.NewItems)
                Add(CardFor(toast));
        }
    }

    private static ToastCardView CardFor(ToastMessage toast)
    {
        var card = new ToastCardView { BindingContext = toast };
        // The whole card is the tap target for the toast's Dismiss command (see ToastMessage).
        card.GestureRecognizers.Add(new TapGestureRecognizer { Command = toast.Dismiss });
        return card;
    }
}
