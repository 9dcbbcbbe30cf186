using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

namespace CalneRel.Views
{
    public partial class NewTransactionPage : ContentPage
    {
        private void InitializeComponent()
        {
            Frame Card(string backgroundKey, View content)
            {
                var frame = new Frame
                {
                    CornerRadius = 10f,
                    Padding = new Thickness(20d),
                    Content = content
                };
                frame.SetDynamicResource(VisualElement.BackgroundColorProperty, backgroundKey);
                return frame;
            }

            Grid TwoColumnGrid() => new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                RowSpacing = 15d,
                ColumnSpacing = 15d
            };

            T WithEntryBackground<T>(T view) where T : VisualElement
            {
                view.SetDynamicResource(VisualElement.BackgroundColorProperty, "EntryBackgroundColor");
                return view;
            }

            StackLayout Field(string caption, View input)
            {
                var captionLabel = new Label
                {
                    Text = caption,
                    FontSize = 14d,
                    FontAttributes = FontAttributes.Bold
                };
                captionLabel.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");

                var field = new StackLayout();
                field.Children.Add(captionLabel);
                field.Children.Add(input);
                return field;
            }

            Label SectionTitle(string text) => new Label
            {
                Text = text,
                FontSize = 18d,
                FontAttributes = FontAttributes.Bold
            };

            Label AmountLabel(string path)
            {
                var label = new Label
                {
                    TextColor = Colors.White,
                    FontAttributes = FontAttributes.Bold
                };
                label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: "{0:F2} €"));
                return label;
            }

            // Page
            Title = AppResources.NewTransactionTitle;
            this.SetDynamicResource(VisualElement.BackgroundColorProperty, "PageBackgroundColor");

            var saveToolbarItem = new ToolbarItem
            {
                Text = AppResources.Save,
                IconImageSource = ImageSource.FromFile("save.png"),
                Priority = 0
            };
            saveToolbarItem.SetBinding(MenuItem.CommandProperty, new Binding("SaveTransactionCommand"));
            ToolbarItems.Add(saveToolbarItem);

            var cancelToolbarItem = new ToolbarItem
            {
                Text = AppResources.Cancel,
                IconImageSource = ImageSource.FromFile("cancel.png"),
                Priority = 1
            };
            cancelToolbarItem.SetBinding(MenuItem.CommandProperty, new Binding("CancelCommand"));
            ToolbarItems.Add(cancelToolbarItem);

            var pageLayout = new StackLayout
            {
                Padding = new Thickness(20d),
                Spacing = 20d
            };

            // Header
            var headerTitles = new StackLayout();
            headerTitles.Children.Add(new Label
            {
                Text = AppResources.NewTransactionTitle,
                FontSize = 20d,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White
            });
            var transactionNumberLabel = new Label
            {
                FontSize = 14d,
                TextColor = Colors.White,
                Opacity = 0.8d
            };
            transactionNumberLabel.SetBinding(Label.TextProperty, new Binding("TransactionNumber"));
            headerTitles.Children.Add(transactionNumberLabel);

            var headerRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 15d
            };
            headerRow.Children.Add(new Label
            {
                Text = "📝",
                FontSize = 24d,
                VerticalOptions = LayoutOptions.Center
            });
            headerRow.Children.Add(headerTitles);
            pageLayout.Children.Add(Card("PrimaryColor", headerRow));

            // Transaction details
            var detailsGrid = TwoColumnGrid();

            var datePicker = WithEntryBackground(new DatePicker());
            datePicker.SetBinding(DatePicker.DateProperty, new Binding("TransactionDate"));
            var dateField = Field(AppResources.TransactionDate, datePicker);
            Grid.SetRow(dateField, 0);
            Grid.SetColumn(dateField, 0);
            detailsGrid.Children.Add(dateField);

            var timePicker = WithEntryBackground(new TimePicker());
            timePicker.SetBinding(TimePicker.TimeProperty, new Binding("TransactionTime"));
            var timeField = Field(AppResources.TransactionTime, timePicker);
            Grid.SetRow(timeField, 0);
            Grid.SetColumn(timeField, 1);
            detailsGrid.Children.Add(timeField);

            var paymentMethodPicker = WithEntryBackground(new Picker { Title = AppResources.SelectPaymentMethod });
            paymentMethodPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("PaymentMethods"));
            paymentMethodPicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedPaymentMethod"));
            var paymentMethodField = Field(AppResources.PaymentMethodLabel, paymentMethodPicker);
            Grid.SetRow(paymentMethodField, 1);
            Grid.SetColumn(paymentMethodField, 0);
            detailsGrid.Children.Add(paymentMethodField);

            var statusPicker = WithEntryBackground(new Picker { Title = AppResources.SelectStatus });
            statusPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("StatusOptions"));
            statusPicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedStatus"));
            var statusField = Field(AppResources.Status, statusPicker);
            Grid.SetRow(statusField, 1);
            Grid.SetColumn(statusField, 1);
            detailsGrid.Children.Add(statusField);

            var notesEditor = WithEntryBackground(new Editor
            {
                Placeholder = AppResources.NotesPlaceholder,
                HeightRequest = 80d
            });
            notesEditor.SetBinding(Editor.TextProperty, new Binding("Notes"));
            var notesField = Field(AppResources.Notes, notesEditor);
            Grid.SetRow(notesField, 2);
            Grid.SetColumnSpan(notesField, 2);
            detailsGrid.Children.Add(notesField);

            var detailsLayout = new StackLayout { Spacing = 15d };
            detailsLayout.Children.Add(SectionTitle(AppResources.TransactionDetails));
            detailsLayout.Children.Add(detailsGrid);
            pageLayout.Children.Add(Card("SurfaceColor", detailsLayout));

            // Customer information
            var customerGrid = TwoColumnGrid();

            var customerNameEntry = WithEntryBackground(new Entry { Placeholder = AppResources.EnterCustomerName });
            customerNameEntry.SetBinding(Entry.TextProperty, new Binding("CustomerName"));
            var customerNameField = Field(AppResources.CustomerName, customerNameEntry);
            Grid.SetRow(customerNameField, 0);
            Grid.SetColumn(customerNameField, 0);
            customerGrid.Children.Add(customerNameField);

            var customerPhoneEntry = WithEntryBackground(new Entry
            {
                Placeholder = AppResources.EnterPhoneNumber,
                Keyboard = Keyboard.Telephone
            });
            customerPhoneEntry.SetBinding(Entry.TextProperty, new Binding("CustomerPhone"));
            var customerPhoneField = Field(AppResources.PhoneNumber, customerPhoneEntry);
            Grid.SetRow(customerPhoneField, 0);
            Grid.SetColumn(customerPhoneField, 1);
            customerGrid.Children.Add(customerPhoneField);

            var customerEmailEntry = WithEntryBackground(new Entry
            {
                Placeholder = AppResources.EnterEmailAddress,
                Keyboard = Keyboard.Email
            });
            customerEmailEntry.SetBinding(Entry.TextProperty, new Binding("CustomerEmail"));
            var customerEmailField = Field(AppResources.EmailAddress, customerEmailEntry);
            Grid.SetRow(customerEmailField, 1);
            Grid.SetColumnSpan(customerEmailField, 2);
            customerGrid.Children.Add(customerEmailField);

            var customerLayout = new StackLayout { Spacing = 15d };
            customerLayout.Children.Add(SectionTitle(AppResources.CustomerInformation));
            customerLayout.Children.Add(customerGrid);
            pageLayout.Children.Add(Card("SurfaceColor", customerLayout));

            // Transaction items
            var itemsTitle = SectionTitle(AppResources.TransactionItems);
            itemsTitle.HorizontalOptions = LayoutOptions.StartAndExpand;

            var addItemButton = new Button
            {
                Text = AppResources.AddItem,
                TextColor = Colors.White,
                FontSize = 12d,
                CornerRadius = 5,
                Padding = new Thickness(15d, 8d)
            };
            addItemButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryColor");
            addItemButton.SetBinding(Button.CommandProperty, new Binding("AddItemCommand"));

            var itemsHeader = new StackLayout { Orientation = StackOrientation.Horizontal };
            itemsHeader.Children.Add(itemsTitle);
            itemsHeader.Children.Add(addItemButton);

            var itemsView = new CollectionView
            {
                EmptyView = AppResources.NoItemsYet,
                HeightRequest = 200d,
                ItemTemplate = CreateLineItemTemplate()
            };
            itemsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("TransactionItems"));

            var itemsLayout = new StackLayout { Spacing = 15d };
            itemsLayout.Children.Add(itemsHeader);
            itemsLayout.Children.Add(itemsView);
            pageLayout.Children.Add(Card("SurfaceColor", itemsLayout));

            // Summary
            var subtotalRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            subtotalRow.Children.Add(new Label
            {
                Text = AppResources.SubtotalLabel,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.StartAndExpand
            });
            subtotalRow.Children.Add(AmountLabel("SubTotal"));

            var taxRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            taxRow.Children.Add(new Label
            {
                Text = AppResources.TaxColon,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.StartAndExpand
            });
            taxRow.Children.Add(AmountLabel("TaxAmount"));

            var totalAmountLabel = AmountLabel("TotalAmount");
            totalAmountLabel.FontSize = 24d;
            var totalRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            totalRow.Children.Add(new Label
            {
                Text = AppResources.TotalLabel,
                TextColor = Colors.White,
                FontSize = 20d,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.StartAndExpand
            });
            totalRow.Children.Add(totalAmountLabel);

            var amountsLayout = new StackLayout { Spacing = 5d };
            amountsLayout.Children.Add(subtotalRow);
            amountsLayout.Children.Add(taxRow);
            amountsLayout.Children.Add(new BoxView
            {
                HeightRequest = 1d,
                BackgroundColor = Colors.White,
                Opacity = 0.5d
            });
            amountsLayout.Children.Add(totalRow);

            var summaryLayout = new StackLayout { Spacing = 10d };
            summaryLayout.Children.Add(new Label
            {
                Text = AppResources.TransactionSummary,
                FontSize = 18d,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White
            });
            summaryLayout.Children.Add(amountsLayout);
            pageLayout.Children.Add(Card("SuccessColor", summaryLayout));

            // Actions
            var saveButton = new Button
            {
                Text = AppResources.SaveTransaction,
                TextColor = Colors.White,
                FontSize = 16d,
                FontAttributes = FontAttributes.Bold,
                HeightRequest = 50d
            };
            saveButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryColor");
            saveButton.SetBinding(Button.CommandProperty, new Binding("SaveTransactionCommand"));
            saveButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanSaveTransaction"));

            var saveDraftButton = new Button
            {
                Text = AppResources.SaveAsDraft,
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold,
                HeightRequest = 45d
            };
            saveDraftButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "InfoColor");
            saveDraftButton.SetBinding(Button.CommandProperty, new Binding("SaveDraftCommand"));
            saveDraftButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("HasTransactionItems"));

            var cancelButton = new Button
            {
                Text = AppResources.Cancel,
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold,
                HeightRequest = 45d
            };
            cancelButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "ErrorColor");
            cancelButton.SetBinding(Button.CommandProperty, new Binding("CancelCommand"));

            var actionsLayout = new StackLayout { Spacing = 10d };
            actionsLayout.Children.Add(saveButton);
            actionsLayout.Children.Add(saveDraftButton);
            actionsLayout.Children.Add(cancelButton);
            pageLayout.Children.Add(actionsLayout);

            Content = new ScrollView { Content = pageLayout };
        }
    }
}
