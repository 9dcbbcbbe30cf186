/*
 * Builds the return page in code: an invoice header, a bound list of lines, reason, totals and
 * refund controls, and a busy overlay.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

namespace CalneRel.Views {
    public partial class ReturnItemsPage : ContentPage, IQueryAttributable {
        /// <summary>
        /// The attribute tells nullable analysis that ReturnPageRoot is non-null after this runs,
        /// because the method assigns it to this.
        /// </summary>
        [MemberNotNull("ReturnPageRoot")]
        private void InitializeComponent() {
            Microsoft.Maui.Controls.Internals.INameScope nameScope = Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this);
            if (nameScope == null) {
                nameScope = new Microsoft.Maui.Controls.Internals.NameScope();
            }
            Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("ReturnPageRoot", this);
            if (StyleId == null) {
                StyleId = "ReturnPageRoot";
            }
            ReturnPageRoot = this;

            Title = AppResources.ReturnPageTitle;
            SetDynamicResource(BackgroundColorProperty, "PageBackgroundColor");
            Shell.SetNavBarIsVisible(this, false);
            Shell.SetPresentationMode(this, PresentationMode.ModalAnimated);

            var rootGrid = new Grid();
            rootGrid.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto));

            // Header with the original invoice
            var borderInvoice = new Border();
            Grid.SetRow(borderInvoice, 0);
            borderInvoice.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceColor");
            borderInvoice.SetDynamicResource(Border.StrokeProperty, "BorderColor");
            borderInvoice.StrokeThickness = 1;
            borderInvoice.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) };
            borderInvoice.Padding = new Thickness(0);
            borderInvoice.Margin = new Thickness(16, 16, 16, 10);

            var gridHeader = new Grid();
            gridHeader.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star));
            gridHeader.ColumnSpacing = 0;

            var accentBar = new BoxView();
            Grid.SetColumn(accentBar, 0);
            accentBar.SetDynamicResource(BoxView.ColorProperty, "WarningColor");
            accentBar.HorizontalOptions = LayoutOptions.Fill;
            gridHeader.Children.Add(accentBar);

            var buttonBack = new Button();
            Grid.SetColumn(buttonBack, 1);
            buttonBack.Text = "←";
            buttonBack.SetBinding(Button.CommandProperty, new Binding("BackCommand"));
            buttonBack.WidthRequest = 40;
            buttonBack.HeightRequest = 40;
            buttonBack.Padding = new Thickness(0);
            buttonBack.CornerRadius = 20;
            buttonBack.FontSize = 20;
            buttonBack.FontAttributes = FontAttributes.Bold;
            buttonBack.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceAltColor");
            buttonBack.SetDynamicResource(Button.TextColorProperty, "PrimaryTextColor");
            buttonBack.SetDynamicResource(Button.BorderColorProperty, "BorderColor");
            buttonBack.BorderWidth = 1;
            buttonBack.VerticalOptions = LayoutOptions.Center;
            buttonBack.Margin = new Thickness(14, 0, 0, 0);
            AutomationProperties.SetName(buttonBack, AppResources.BackBtn);
            ToolTipProperties.SetText(buttonBack, AppResources.BackBtn);
            gridHeader.Children.Add(buttonBack);

            var stackHeaderLeft = new VerticalStackLayout();
            Grid.SetColumn(stackHeaderLeft, 2);
            stackHeaderLeft.Spacing = 3;
            stackHeaderLeft.VerticalOptions = LayoutOptions.Center;
            stackHeaderLeft.Padding = new Thickness(14, 16);

            var labelTitle = new Label();
            labelTitle.Text = AppResources.ReturnPageTitle;
            labelTitle.SetDynamicResource(Label.TextColorProperty, "PrimaryTextColor");
            labelTitle.FontSize = 17;
            labelTitle.FontAttributes = FontAttributes.Bold;
            stackHeaderLeft.Children.Add(labelTitle);

            var labelOriginalNumber = new Label();
            labelOriginalNumber.SetBinding(Label.TextProperty, new Binding("OriginalNumber"));
            labelOriginalNumber.SetDynamicResource(Label.FontFamilyProperty, "FontMono");
            labelOriginalNumber.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");
            labelOriginalNumber.FontSize = 12;
            stackHeaderLeft.Children.Add(labelOriginalNumber);

            gridHeader.Children.Add(stackHeaderLeft);
            borderInvoice.Content = gridHeader;
            rootGrid.Children.Add(borderInvoice);

            // Returnable lines
            var collectionItems = new CollectionView();
            Grid.SetRow(collectionItems, 1);
            collectionItems.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Lines"));
            collectionItems.Margin = new Thickness(16, 0);
            var itemsTemplate = new DataTemplate();
            var lineTemplateLoader = new LineTemplateLoader();
            lineTemplateLoader.parentValues = new object[] { itemsTemplate, collectionItems, rootGrid, this };
            lineTemplateLoader.root = this;
            itemsTemplate.LoadTemplate = lineTemplateLoader.LoadDataTemplate;
            collectionItems.ItemTemplate = itemsTemplate;
            rootGrid.Children.Add(collectionItems);

            // Reason, totals, refund and confirmation
            var borderActions = new Border();
            Grid.SetRow(borderActions, 2);
            borderActions.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceColor");
            borderActions.Padding = new Thickness(16);
            borderActions.Margin = new Thickness(0);

            var stackActions = new VerticalStackLayout();
            stackActions.Spacing = 10;

            var labelReasonTitle = new Label();
            labelReasonTitle.Text = AppResources.ReturnReasonTitle;
            labelReasonTitle.FontAttributes = FontAttributes.Bold;
            labelReasonTitle.FontSize = 14;
            labelReasonTitle.SetDynamicResource(Label.TextColorProperty, "PrimaryTextColor");
            stackActions.Children.Add(labelReasonTitle);

            var borderReason = new Border();
            borderReason.SetDynamicResource(Border.StrokeProperty, "PrimaryColor");
            borderReason.StrokeThickness = 1;
            borderReason.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) };
            borderReason.SetDynamicResource(VisualElement.BackgroundColorProperty, "EntryBackgroundColor");
            borderReason.Padding = new Thickness(6, 0);

            var entryReason = new Entry();
            entryReason.Placeholder = AppResources.ReturnReasonPlaceholder;
            entryReason.SetBinding(Entry.TextProperty, new Binding("Reason"));
            entryReason.SetDynamicResource(Entry.PlaceholderColorProperty, "SecondaryTextColor");
            entryReason.SetDynamicResource(Entry.TextColorProperty, "PrimaryTextColor");
            entryReason.BackgroundColor = Colors.Transparent;
            borderReason.Content = entryReason;
            stackActions.Children.Add(borderReason);

            var borderSummary = new Border();
            borderSummary.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceAltColor");
            borderSummary.SetDynamicResource(Border.StrokeProperty, "BorderColor");
            borderSummary.StrokeThickness = 1;
            borderSummary.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) };
            borderSummary.Padding = new Thickness(14, 12);
            borderSummary.Margin = new Thickness(0, 2);

            var stackSummary = new VerticalStackLayout();
            stackSummary.Spacing = 8;

            var gridReturnTotal = new Grid();
            gridReturnTotal.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto));

            var labelTotalReturnTitle = new Label();
            Grid.SetColumn(labelTotalReturnTitle, 0);
            labelTotalReturnTitle.Text = AppResources.TotalToReturnLabel;
            labelTotalReturnTitle.FontSize = 14;
            labelTotalReturnTitle.VerticalTextAlignment = TextAlignment.Center;
            labelTotalReturnTitle.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");
            gridReturnTotal.Children.Add(labelTotalReturnTitle);

            var labelTotalReturnValue = new Label();
            Grid.SetColumn(labelTotalReturnValue, 1);
            labelTotalReturnValue.SetBinding(Label.TextProperty, new Binding("TotalReturn", stringFormat: "-{0:0.00} €"));
            labelTotalReturnValue.FontSize = 18;
            labelTotalReturnValue.FontAttributes = FontAttributes.Bold;
            labelTotalReturnValue.SetDynamicResource(Label.FontFamilyProperty, "FontMono");
            labelTotalReturnValue.SetDynamicResource(Label.TextColorProperty, "DangerColor");
            gridReturnTotal.Children.Add(labelTotalReturnValue);
            stackSummary.Children.Add(gridReturnTotal);

            var dividerSummary = new BoxView();
            dividerSummary.HeightRequest = 1;
            dividerSummary.SetDynamicResource(BoxView.ColorProperty, "BorderColor");
            dividerSummary.Opacity = 0.5;
            stackSummary.Children.Add(dividerSummary);

            var gridRemaining = new Grid();
            gridRemaining.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto));

            var labelRemainingTitle = new Label();
            Grid.SetColumn(labelRemainingTitle, 0);
            labelRemainingTitle.Text = AppResources.RemainingLabel;
            labelRemainingTitle.FontSize = 14;
            labelRemainingTitle.VerticalTextAlignment = TextAlignment.Center;
            labelRemainingTitle.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");
            gridRemaining.Children.Add(labelRemainingTitle);

            var labelRemainingValue = new Label();
            Grid.SetColumn(labelRemainingValue, 1);
            labelRemainingValue.SetBinding(Label.TextProperty, new Binding("TotalRemaining", stringFormat: "{0:0.00} €"));
            labelRemainingValue.FontSize = 18;
            labelRemainingValue.FontAttributes = FontAttributes.Bold;
            labelRemainingValue.SetDynamicResource(Label.FontFamilyProperty, "FontMono");
            labelRemainingValue.SetDynamicResource(Label.TextColorProperty, "PrimaryTextColor");
            gridRemaining.Children.Add(labelRemainingValue);
            stackSummary.Children.Add(gridRemaining);

            borderSummary.Content = stackSummary;
            stackActions.Children.Add(borderSummary);

            var refundTopDivider = new BoxView();
            refundTopDivider.HeightRequest = 1;
            refundTopDivider.SetDynamicResource(BoxView.ColorProperty, "SecondaryTextColor");
            refundTopDivider.Opacity = 0.2;
            refundTopDivider.Margin = new Thickness(0, 2);
            refundTopDivider.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowRefundEditor"));
            stackActions.Children.Add(refundTopDivider);

            var refundTitleLabel = new Label();
            refundTitleLabel.Text = AppResources.RefundPaymentTitle;
            refundTitleLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowRefundEditor"));
            refundTitleLabel.FontAttributes = FontAttributes.Bold;
            refundTitleLabel.FontSize = 14;
            refundTitleLabel.SetDynamicResource(Label.TextColorProperty, "PrimaryTextColor");
            stackActions.Children.Add(refundTitleLabel);

            var refundLinesView = new VerticalStackLayout();
            refundLinesView.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("RefundPayments"));
            refundLinesView.Spacing = 6;
            refundLinesView.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowRefundEditor"));
            var refundTemplate = new DataTemplate();
            var refundTemplateLoader = new RefundPaymentTemplateLoader();
            refundTemplateLoader.parentValues = new object[] { refundTemplate, refundLinesView, stackActions, borderActions, rootGrid, this };
            refundTemplateLoader.root = this;
            refundTemplate.LoadTemplate = refundTemplateLoader.LoadDataTemplate;
            BindableLayout.SetItemTemplate(refundLinesView, refundTemplate);
            stackActions.Children.Add(refundLinesView);

            var addRefundButton = new Button();
            addRefundButton.Text = AppResources.RefundAddPayment;
            addRefundButton.SetBinding(Button.CommandProperty, new Binding("AddRefundLineCommand"));
            addRefundButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowRefundEditor"));
            addRefundButton.BackgroundColor = Colors.Transparent;
            addRefundButton.SetDynamicResource(Button.TextColorProperty, "PrimaryColor");
            addRefundButton.SetDynamicResource(Button.BorderColorProperty, "PrimaryColor");
            addRefundButton.BorderWidth = 1;
            addRefundButton.CornerRadius = 8;
            addRefundButton.HeightRequest = 40;
            stackActions.Children.Add(addRefundButton);

            var gridRefundRemaining = new Grid();
            gridRefundRemaining.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto));
            gridRefundRemaining.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasRefundRemaining"));

            var labelRefundRemainingTitle = new Label();
            Grid.SetColumn(labelRefundRemainingTitle, 0);
            labelRefundRemainingTitle.Text = AppResources.RefundRemainingLabel;
            labelRefundRemainingTitle.FontSize = 13;
            labelRefundRemainingTitle.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");
            gridRefundRemaining.Children.Add(labelRefundRemainingTitle);

            var labelRefundRemainingValue = new Label();
            Grid.SetColumn(labelRefundRemainingValue, 1);
            labelRefundRemainingValue.SetBinding(Label.TextProperty, new Binding("RefundRemaining", stringFormat: "{0:0.00} €"));
            labelRefundRemainingValue.FontSize = 14;
            labelRefundRemainingValue.FontAttributes = FontAttributes.Bold;
            labelRefundRemainingValue.SetDynamicResource(Label.TextColorProperty, "DangerColor");
            gridRefundRemaining.Children.Add(labelRefundRemainingValue);
            stackActions.Children.Add(gridRefundRemaining);

            var gridRefundOverpaid = new Grid();
            gridRefundOverpaid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto));
            gridRefundOverpaid.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasRefundOverpay"));

            var labelRefundOverpaidTitle = new Label();
            Grid.SetColumn(labelRefundOverpaidTitle, 0);
            labelRefundOverpaidTitle.Text = AppResources.RefundOverpaidLabel;
            labelRefundOverpaidTitle.FontSize = 13;
            labelRefundOverpaidTitle.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");
            gridRefundOverpaid.Children.Add(labelRefundOverpaidTitle);

            var labelRefundOverpaidValue = new Label();
            Grid.SetColumn(labelRefundOverpaidValue, 1);
            labelRefundOverpaidValue.SetBinding(Label.TextProperty, new Binding("RefundOverpay", stringFormat: "{0:0.00} €"));
            labelRefundOverpaidValue.FontSize = 14;
            labelRefundOverpaidValue.FontAttributes = FontAttributes.Bold;
            labelRefundOverpaidValue.SetDynamicResource(Label.TextColorProperty, "DangerColor");
            gridRefundOverpaid.Children.Add(labelRefundOverpaidValue);
            stackActions.Children.Add(gridRefundOverpaid);

            var confirmButton = new Button();
            confirmButton.Text = AppResources.ConfirmReturnBtn;
            confirmButton.SetBinding(Button.CommandProperty, new Binding("ConfirmCommand"));
            confirmButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryColor");
            confirmButton.SetDynamicResource(Button.TextColorProperty, "OnPrimary");
            confirmButton.FontAttributes = FontAttributes.Bold;
            confirmButton.FontSize = 15;
            confirmButton.CornerRadius = 8;
            confirmButton.HeightRequest = 48;
            stackActions.Children.Add(confirmButton);

            borderActions.Content = stackActions;
            rootGrid.Children.Add(borderActions);

            // Busy overlay
            var gridOverlay = new Grid();
            Grid.SetRowSpan(gridOverlay, 3);
            gridOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy"));
            gridOverlay.InputTransparent = false;
            gridOverlay.BackgroundColor = new Color(0f, 0f, 0f, 0.6f);

            var stackOverlay = new VerticalStackLayout();
            stackOverlay.VerticalOptions = LayoutOptions.Center;
            stackOverlay.HorizontalOptions = LayoutOptions.Center;
            stackOverlay.Spacing = 10;

            var activityIndicatorOverlay = new ActivityIndicator();
            activityIndicatorOverlay.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsBusy"));
            activityIndicatorOverlay.Color = Colors.White;
            activityIndicatorOverlay.WidthRequest = 48;
            activityIndicatorOverlay.HeightRequest = 48;
            stackOverlay.Children.Add(activityIndicatorOverlay);

            var labelOverlay = new Label();
            labelOverlay.Text = AppResources.ReturningMsg;
            labelOverlay.TextColor = Colors.White;
            labelOverlay.FontSize = 16;
            labelOverlay.HorizontalOptions = LayoutOptions.Center;
            stackOverlay.Children.Add(labelOverlay);

            gridOverlay.Children.Add(stackOverlay);
            rootGrid.Children.Add(gridOverlay);

            Content = rootGrid;
        }
    }
}
