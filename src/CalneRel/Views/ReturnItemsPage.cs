using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class ReturnItemsPage
{
    private readonly ReturnItemsViewModel _viewModel;

    private ReturnItemsPage ReturnPageRoot;

    public ReturnItemsPage(ReturnItemsViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        BindingContext = viewModel;
    }

    /// <summary>Route query: <c>transactionId</c> names the original sale.</summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // If transactionId is missing or not an integer, nothing loads. LoadAsync is not awaited,
        // so its failures are not seen here.
        if (query.TryGetValue("transactionId", out var raw) && int.TryParse(raw?.ToString(), out var id))
            _ = _viewModel.LoadAsync(id);
    }

    /// <summary>One returnable line: name, sold/returnable quantities and the -/+ stepper.</summary>
    private sealed class LineTemplateLoader
    {
        public object[] parentValues = Array.Empty<object>();
        public ReturnItemsPage root = null!;

        public object LoadDataTemplate()
        {
            var grid = new Grid { Padding = new Thickness(0, 6), ColumnSpacing = 8 };
            grid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto));

            var info = new VerticalStackLayout();
            var name = new Label { FontAttributes = FontAttributes.Bold };
            name.SetBinding(Label.TextProperty, new Binding(nameof(ReturnLineViewModel.ProductName)));
            var returnable = new Label { FontSize = 12 };
            // "0.###" shows at most three decimals and drops trailing zeros: 2.5000 shows as 2.5,
            // 3 as 3, and 1.23456 as 1.235.
            returnable.SetBinding(Label.TextProperty, new Binding(nameof(ReturnLineViewModel.Returnable), stringFormat: "{0:0.###}"));
            info.Children.Add(name);
            info.Children.Add(returnable);
            grid.Children.Add(info);

            var minus = new Button { Text = "-", WidthRequest = 40 };
            minus.SetBinding(Button.CommandProperty, new Binding(nameof(ReturnLineViewModel.DecrementCommand)));
            Grid.SetColumn(minus, 1);
            grid.Children.Add(minus);

            var qty = new Entry { WidthRequest = 70, Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.Center };
            // This binds TwoWay to the text form, so what the user types reaches
            // ReturnQuantityText as entered.
            qty.SetBinding(Entry.TextProperty, new Binding(nameof(ReturnLineViewModel.ReturnQuantityText), BindingMode.TwoWay));
            // Only the entry follows CanReturn. The -/+ buttons have no binding to it.
            qty.SetBinding(VisualElement.IsEnabledProperty, new Binding(nameof(ReturnLineViewModel.CanReturn)));
            Grid.SetColumn(qty, 2);
            grid.Children.Add(qty);

            var plus = new Button { Text = "+", WidthRequest = 40 };
            plus.SetBinding(Button.CommandProperty, new Binding(nameof(ReturnLineViewModel.IncrementCommand)));
            Grid.SetColumn(plus, 3);
            grid.Children.Add(plus);
            return grid;
        }
    }

    /// <summary>One refund split line: method picker, amount and remove button.</summary>
    private sealed class RefundPaymentTemplateLoader
    {
        public object[] parentValues = Array.Empty<object>();
        public ReturnItemsPage root = null!;

        public object LoadDataTemplate()
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(120)),
                new ColumnDefinition(GridLength.Auto));

            var method = new Picker();
            // The picker's choices come from the page's view model, not from the line.
            // root.BindingContext is read when the row is built, so root and its BindingContext
            // must already be set by then.
            method.SetBinding(Picker.ItemsSourceProperty, new Binding(nameof(ReturnItemsViewModel.PaymentMethods), source: root.BindingContext));
            method.SetBinding(Picker.SelectedItemProperty, new Binding(nameof(PaymentLine.Method), BindingMode.TwoWay));
            grid.Children.Add(method);

            var amount = new Entry { Keyboard = Keyboard.Numeric };
            amount.SetBinding(Entry.TextProperty, new Binding(nameof(PaymentLine.Amount), BindingMode.TwoWay));
            Grid.SetColumn(amount, 1);
            grid.Children.Add(amount);

            var remove = new Button { Text = "✕" };
            remove.SetBinding(Button.CommandProperty, new Binding(nameof(ReturnItemsViewModel.RemoveRefundLineCommand), source: root.BindingContext));
            // "." passes the line itself as the parameter, so the shared command knows which line
            // to remove.
            remove.SetBinding(Button.CommandParameterProperty, new Binding("."));
            Grid.SetColumn(remove, 2);
            grid.Children.Add(remove);
            return grid;
        }
    }
}
