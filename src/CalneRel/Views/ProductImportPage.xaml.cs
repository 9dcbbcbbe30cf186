/*
 * Binds the page to a ProductImportViewModel, gives it a callback that navigates back one Shell
 * level, and builds an import-preview section in code that is added to the XAML content. The
 * section has a title, three colored count chips, Accepted and Rejected tab buttons with
 * underlines and hints, a paged list of rows, and export, undo and apply buttons. Each of these
 * binds by property name to the view model. Most parts are shown only while HasPreview is true,
 * and tab styling follows ShowingAccepted and ShowingRejected through data triggers. Each time the
 * page appears, the view model's OnAppearingAsync runs.
 */
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class ProductImportPage : ContentPage
{
	public ProductImportPage(ProductImportViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
		// Lets the view model close the page without touching Shell itself. The route ".." pops
		// one level off the navigation stack.
		viewModel.ClosePageAsync = () => Shell.Current.GoToAsync("..");
		var preview = BuildPreviewSection();
		// If the XAML root is a Layout, the preview is appended below its existing children.
		// Otherwise the preview replaces Content, so any single non-layout view that was there is
		// no longer shown.
		if (Content is Layout layout)
			layout.Add(preview);
		else
			Content = preview;
	}

	/// <summary>
	/// This is async void because it overrides a void method, so an exception thrown from
	/// OnAppearingAsync is not caught here. The type test skips the call if BindingContext holds
	/// some other object.
	/// </summary>
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		if (BindingContext is ProductImportViewModel vm)
			await vm.OnAppearingAsync();
	}

	View BuildPreviewSection()
	{
		var title = new Label { Text = "Import preview", FontSize = 18, FontAttributes = FontAttributes.Bold };
		// These bindings pass only a path, so they resolve against the page's BindingContext,
		// which child views inherit.
		title.SetBinding(VisualElement.IsVisibleProperty, nameof(ProductImportViewModel.HasPreview));

		var chips = new HorizontalStackLayout { Spacing = 8 };
		chips.SetBinding(VisualElement.IsVisibleProperty, nameof(ProductImportViewModel.HasPreview));
		chips.Add(CreateChip(nameof(ProductImportViewModel.NewChipText), Colors.SeaGreen));
		chips.Add(CreateChip(nameof(ProductImportViewModel.UpdateChipText), Colors.SteelBlue));
		chips.Add(CreateChip(nameof(ProductImportViewModel.RejectChipText), Colors.IndianRed));

		var tabs = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
		};
		tabs.SetBinding(VisualElement.IsVisibleProperty, nameof(ProductImportViewModel.HasPreview));

		var acceptedTab = new Button { Text = "Accepted" };
		acceptedTab.SetBinding(Button.CommandProperty, nameof(ProductImportViewModel.ShowAcceptedCommand));
		// Each tab gets two triggers. When its flag is true the text is bold, and when the flag is
		// false the button is dimmed to 0.6 opacity. Each setter is undone once the flag stops
		// matching.
		acceptedTab.Triggers.Add(CreateTabTrigger(nameof(ProductImportViewModel.ShowingAccepted), true, Button.FontAttributesProperty, FontAttributes.Bold));
		acceptedTab.Triggers.Add(CreateTabTrigger(nameof(ProductImportViewModel.ShowingAccepted), false, VisualElement.OpacityProperty, 0.6));
		var acceptedUnderline = new BoxView { HeightRequest = 3, Color = Colors.SeaGreen };
		acceptedUnderline.SetBinding(VisualElement.IsVisibleProperty, nameof(ProductImportViewModel.ShowingAccepted));
		var acceptedHint = new Label { Text = "Rows that will be added or updated" };
		acceptedHint.SetBinding(VisualElement.IsVisibleProperty, nameof(ProductImportViewModel.ShowingAccepted));

		var rejectedTab = new Button { Text = "Rejected" };
		rejectedTab.SetBinding(Button.CommandProperty, nameof(ProductImportViewModel.ShowRejectedCommand));
		rejectedTab.Triggers.Add(CreateTabTrigger(nameof(ProductImportViewModel.ShowingRejected), true, Button.FontAttributesProperty, FontAttributes.Bold));
		rejectedTab.Triggers.Add(CreateTabTrigger(nameof(ProductImportViewModel.ShowingRejected), false, VisualElement.OpacityProperty, 0.6));
		var rejectedUnderline = new BoxView { HeightRequest = 3, Color = Colors.IndianRed };
		rejectedUnderline.SetBinding(VisualElement.IsVisibleProperty, nameof(ProductImportViewModel.ShowingRejected));
		var rejectedHint = new Label { Text = "Rows that cannot be imported" };
		rejectedHint.SetBinding(VisualElement.IsVisibleProperty, nameof(ProductImportViewModel.ShowingRejected));

		// Grid cells are given as (column, row): buttons in row 0, underlines in row 1, hints in
		// row 2.
		tabs.Add(acceptedTab, 0, 0);
		tabs.Add(acceptedUnderline, 0, 1);
		tabs.Add(rejectedTab, 1, 0);
		tabs.Add(rejectedUnderline, 1, 1);
		// Both hints sit in the same cell spanning both columns. They overlap, so which one is
		// seen depends on the two Showing flags.
		tabs.Add(acceptedHint, 0, 2);
		tabs.SetColumnSpan(acceptedHint, 2);
		tabs.Add(rejectedHint, 0, 2);
		tabs.SetColumnSpan(rejectedHint, 2);

		var table = new VerticalStackLayout { Spacing = 8 };
		table.SetBinding(VisualElement.IsVisibleProperty, nameof(ProductImportViewModel.HasPreview));

		var priceHeader = new Label { FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.End };
		priceHeader.SetBinding(Label.TextProperty, nameof(ProductImportViewModel.PriceColumnHeader));

		var rows = new CollectionView();
		rows.SetBinding(ItemsView.ItemsSourceProperty, nameof(ProductImportViewModel.PageRows));
		rows.ItemTemplate = CreateImportRowTemplate();

		var prevButton = new Button { Text = "‹" };
		prevButton.SetBinding(Button.CommandProperty, nameof(ProductImportViewModel.PrevPageCommand));
		var nextButton = new Button { Text = "›" };
		nextButton.SetBinding(Button.CommandProperty, nameof(ProductImportViewModel.NextPageCommand));
		var pageLabel = new Label { VerticalTextAlignment = TextAlignment.Center };
		pageLabel.SetBinding(Label.TextProperty, nameof(ProductImportViewModel.PageText));
		var paging = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center };
		paging.Add(prevButton);
		paging.Add(pageLabel);
		paging.Add(nextButton);

		var exportButton = new Button { Text = "Export rejected" };
		exportButton.SetBinding(Button.CommandProperty, nameof(ProductImportViewModel.ExportRejectedCommand));
		var undoButton = new Button { Text = "Undo" };
		undoButton.SetBinding(Button.CommandProperty, nameof(ProductImportViewModel.UndoCommand));
		var applyButton = new Button { Text = "Apply" };
		applyButton.SetBinding(Button.CommandProperty, nameof(ProductImportViewModel.ApplyCommand));
		var actions = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.End };
		actions.Add(exportButton);
		actions.Add(undoButton);
		actions.Add(applyButton);

		table.Add(priceHeader);
		table.Add(rows);
		table.Add(paging);
		table.Add(actions);

		var root = new VerticalStackLayout { Padding = 12, Spacing = 12 };
		root.Add(title);
		root.Add(chips);
		root.Add(tabs);
		root.Add(table);
		return root;
	}

	/// <summary>
	/// Returns a borderless colored pill whose white label text is bound to the given view-model
	/// path, for example NewChipText on sea green.
	/// </summary>
	static Border CreateChip(string textPath, Color color)
	{
		var text = new Label { TextColor = Colors.White };
		text.SetBinding(Label.TextProperty, textPath);
		return new Border
		{
			BackgroundColor = color,
			Padding = new Thickness(10, 4),
			StrokeThickness = 0,
			Content = text
		};
	}

	/// <summary>
	/// Builds a DataTrigger whose setter applies while the bound value equals value. For example,
	/// with path ShowingAccepted and value false, a false flag sets Opacity to 0.6, and a true flag
	/// restores the button's own opacity.
	/// </summary>
	static DataTrigger CreateTabTrigger(string path, bool value, BindableProperty property, object setterValue)
	{
		var trigger = new DataTrigger(typeof(Button))
		{
			Binding = new Binding(path),
			Value = value
		};
		trigger.Setters.Add(new Setter { Property = property, Value = setterValue });
		return trigger;
	}
}
