using Microsoft.Extensions.DependencyInjection;
using CalneRel.ViewModels;
using Font = Microsoft.Maui.Font;

namespace CalneRel.Views;

/// <summary>
/// Fiscal ledger console. Master-detail where the master side is a
/// fixed-column grid (Seq / Phase / TIN / Verdict / HTTP / Latency / Tamper /
/// MRC / Time) bound to <see cref="FiscalLedgerViewModel.Ledger"/>. Selecting
/// a row swaps the detail panel to a <see cref="FiscalLedgerDetailViewModel"/>.
/// Operator-tunable knobs (verify window, time-anomaly threshold) are sourced
/// from <see cref="Services.AppSettings"/> on construction and on every
/// Refresh via <see cref="FiscalLedgerViewModel.ApplySettings(int, int)"/>.
/// </summary>
public partial class FiscalLedgerPage : ContentPage
{
    private readonly FiscalLedgerViewModel _vm;

    public FiscalLedgerPage(FiscalLedgerViewModel vm)
    {
        InitializeComponent();
        _vm = vm;

        // Wire the row-template converters once per page instance.
        BuildRowTemplate();

        // Apply the persisted knobs on every navigation so an edit on the
        // admin page lands the next time the operator opens the ledger.
        ApplyAppSettings();

        BindingContext = _vm;

        // Disposing here stops this view-model's local verdict callbacks. Appearing later
        // re-applies settings and restarts LaunchWatch on the same instance.
        Disappearing += (_, _) =>
        {
            // Stop firing OnVerdictedLocally against the tile once the page
            // leaves the visual tree; the hub tile in SalesPage lives on so
            // future verdicts still flow there.
            try { _vm.Dispose(); } catch { }
        };

        // Seed the launch-watch state on Appearing (best-effort).
        Appearing += async (_, _) =>
        {
            // The constructor already applied the settings, so the first appearance applies them
            // twice. The repeat is what picks up edits made while the page was away.
            ApplyAppSettings();

            // Load the multi-office roster so the OfficeFilterPicker
            // shows live options. Best-effort, fires-and-forgets so the first paint
            // isn't blocked by an unreachable Hub on a fresh install.
            try { _ = _vm.HubManager.RefreshAll(); } catch { }
            // The handler is async void, so this catch is what keeps a StartAsync failure from
            // escaping onto the UI thread.
            try { await _vm.LaunchWatch.StartAsync(); } catch { }
        };
    }

    /// <summary>
    /// Push the persisted <see cref="Services.AppSettings"/> for the verify
    /// window + time-anomaly slack into the view-model. Wrapped in try/catch
    /// so a cold-start before the service is registered silently falls back
    /// to the static defaults.
    /// </summary>
    private void ApplyAppSettings()
    {
        try
        {
            var s = MauiProgram.Services.GetService<Services.AppSettings>();
            // GetService returns null when AppSettings isn't registered, so the fallbacks 100
            // (verify window) and 30 (anomaly minutes) apply then as well as when the lookup
            // throws.
            _vm.ApplySettings(s?.FiscalLedgerVerifyWindow ?? 100,
                              s?.FiscalLedgerTimeAnomalyMinutes ?? 30);
        }
        catch
        {
            // DI not yet wired (design-time / pre-bootstrap) — keep statics.
        }
    }

    /// <summary>
    /// Build the fixed-column row DataTemplate. Every cell is a <see cref="Label"/>
    /// with a fixed WidthRequest matching the header label so the header reads
    /// as a sticky column header (the operator's column-locked requirement).
    /// </summary>
    private void BuildRowTemplate()
    {
        LedgerRows.ItemTemplate = new DataTemplate(() =>
        {
            // These widths must stay in step with the header labels or the columns drift out of
            // line. Width is 790 of cells plus 8 gaps × 8 = 64 plus 24 of padding, so 878 per row.
            var root = new Grid
            {
                Padding = new Thickness(12, 8),
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(70),
                    new ColumnDefinition(80),
                    new ColumnDefinition(140),
                    new ColumnDefinition(110),
                    new ColumnDefinition(60),
                    new ColumnDefinition(80),
                    new ColumnDefinition(70),
                    new ColumnDefinition(60),
                    new ColumnDefinition(120),
                },
            };

            // Seq pill (colour tinted by the row's PhaseColor).
            var seqFrame = new Frame
            {
                Padding = new Thickness(6, 2),
                CornerRadius = 10,
                HasShadow = false,
                BorderColor = Color.FromArgb("#E5E7EB"),
                BackgroundColor = Color.FromArgb("#F3F4F6"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
            };
            var seqLabel = new Label
            {
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#111827"),
            };
            // The binding source is the row's LedgerRowView. A null context gives null text,
            // leaving the cell empty instead of throwing.
            seqLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.SeqText);
            seqFrame.Content = seqLabel;
            // BackgroundColorProperty resolves to VisualElement's shared bindable property, so it
            // targets the frame here, not the page. The pill and the phase text share PhaseColor.
            seqFrame.SetBinding(BackgroundColorProperty,
                static (LedgerRowView? r) => r?.PhaseColor);

            var phaseLabel = new Label
            {
                FontSize = 11,
                VerticalOptions = LayoutOptions.Center,
            };
            phaseLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.Phase);
            phaseLabel.SetBinding(Label.TextColorProperty,
                static (LedgerRowView? r) => r?.PhaseColor);

            var tinLabel = new Label { FontSize = 10, TextColor = Color.FromArgb("#374151"), VerticalOptions = LayoutOptions.Center };
            tinLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.TransactionNumber);

            var verdictLabel = new Label
            {
                FontSize = 10,
                FontAttributes = FontAttributes.Italic,
                TextColor = Color.FromArgb("#6B7280"),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            verdictLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.Verdict);

            var httpLabel = new Label { FontSize = 10, TextColor = Color.FromArgb("#374151"), VerticalOptions = LayoutOptions.Center };
            httpLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.HttpText);

            var latLabel = new Label { FontSize = 10, TextColor = Color.FromArgb("#374151"), VerticalOptions = LayoutOptions.Center };
            latLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.LatencyText);

            var tamperLabel = new Label { FontSize = 10, VerticalOptions = LayoutOptions.Center };
            tamperLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.TamperText);
            // With no row bound, the tamper cell falls back to red rather than a neutral colour.
            tamperLabel.SetBinding(Label.TextColorProperty,
                static (LedgerRowView? r) => r == null ? Color.FromArgb("#DC2626") : r.TamperColor);

            var mrcLabel = new Label { FontSize = 10, TextColor = Color.FromArgb("#374151"), VerticalOptions = LayoutOptions.Center };
            mrcLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.MrcText);

            var timeLabel = new Label { FontSize = 10, TextColor = Color.FromArgb("#6B7280"), VerticalOptions = LayoutOptions.Center };
            timeLabel.SetBinding(Label.TextProperty, static (LedgerRowView? r) => r?.TimeText);

            // The column indices follow the header order Seq, Phase, TIN, Verdict, HTTP, Latency,
            // Tamper, MRC, Time. Reordering cells means reordering the ColumnDefinitions and
            // header too.
            root.Add(seqFrame, 0, 0);
            root.Add(phaseLabel, 1, 0);
            root.Add(tinLabel, 2, 0);
            root.Add(verdictLabel, 3, 0);
            root.Add(httpLabel, 4, 0);
            root.Add(latLabel, 5, 0);
            root.Add(tamperLabel, 6, 0);
            root.Add(mrcLabel, 7, 0);
            root.Add(timeLabel, 8, 0);

            // Tap gesture per-row so the detail panel swaps without taking
            // over the whole CollectionView's SelectionChanged behaviour
            // (single-select CollectionView would force every other row to
            // deselect, which fights the operator's keyboard-arrow nav).
            var tap = new TapGestureRecognizer();
            // The parameter is the row itself, so the command receives the exact LedgerRowView
            // that was tapped.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (LedgerRowView? r) => r);
            // Reach the page's view-model from inside the row's
            // BindingContext (the row's own context is the LedgerRowView).
            tap.Command = new Command<LedgerRowView?>(row =>
            {
                // A tap that lands before the row's context is set passes null, which is ignored.
                if (row != null) _vm.SelectRowCommand.Execute(row);
            });
            root.GestureRecognizers.Add(tap);

            return root;
        });
    }
}
