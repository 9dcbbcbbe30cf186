/*
 * Drives an admin-only settings screen for a sales connector, split into four tabs (overview,
 * configuration, activity, problems) that are switched by toggling panel visibility. Activation
 * checks the user, selects the overview tab, then refreshes status, the sales-channel mode and the
 * overview in that order. Tab buttons go through SelectTab, which switches panels, cancels loads
 * on hidden tabs and starts a per-tab load without awaiting it. The sales-channel section turns
 * the channel state into labels and button visibility, and the external-activation flow gathers
 * source, instance and transport through prompts, asks for consent, submits an activation request
 * and always refreshes the channel display afterwards.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Devices;
using CalneRel.Core.Connector;
using CalneRel.Resources.Strings;
using CalneRel.Services.Connector;
using CalneRel.Services.Interfaces;
using CalneRel.ViewModels;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace CalneRel.Views;

public partial class ConnectorSettingsPage : SettingsSection
{
  private readonly IPreferencesService _prefs;
  private readonly IHttpServerService _http;
  private readonly IConnectorFileDropService _fileDrop;
  private readonly IFolderPickerService _folderPicker;
  private readonly IDatabaseService _db;
  private readonly IConnectorDiagnostics _diagnostics;
  private readonly IFileWatcherService _fileWatcher;
  private readonly ISalesAgentConsentService _salesAgentConsent;
  /// <summary>
  /// Optional dependency: when it is null, the channel refresh and the activation handler return at
  /// once and leave the channel controls untouched.
  /// </summary>
  private readonly ISalesChannelService? _salesChannel;
  private readonly IIntegrationInboxRepository _inbox;

  private const string FolderKey = "connector.files.root";
  private const string LegacyFolderKey = "receipt_files_path";
  private const string TokenKey = "pos.api_token";
  private const string ExposeKey = "connector.http.expose_lan";
  private const string LegacyCountKey = "connector_legacy_v0_file_count";
  private const int OverviewQuarantineCap = 500;

  /// <summary>
  /// Bound to ActivityPanel and cancelled whenever another tab becomes active.
  /// </summary>
  public ConnectorActivityViewModel Activity { get; }
  public ConnectorProblemsViewModel Problems { get; }

  public ObservableCollection<DiagRow> Diagnostics { get; } = new();

  private bool _initializing;
  private int _activeTab;
  /// <summary>
  /// Set before the first page is requested, so later visits to the Activity tab never reload, even
  /// if that first request threw.
  /// </summary>
  private bool _activityLoaded;
  private bool _problemsLoaded;
  private CancellationTokenSource? _overviewCts;
  private const string Dash = "—";
  private const string CatalogMaxPolicyKey = "connector.catalog.max_policy";

  public ConnectorSettingsPage(
    IAuthenticationService auth,
    IPreferencesService prefs,
    IHttpServerService http,
    IConnectorFileDropService fileDrop,
    IFolderPickerService folderPicker,
    IDatabaseService db,
    IConnectorDiagnostics diagnostics,
    IFileWatcherService fileWatcher,
    ISalesAgentConsentService salesAgentConsent,
    IIntegrationInboxRepository inbox,
    ConnectorActivityViewModel activity,
    ConnectorProblemsViewModel problems,
    ISalesChannelService? salesChannel = null)
    : base(auth)
  {
    // Creates the named XAML elements used below, so it must run before the panels get binding
    // contexts or the size handler is attached.
    InitializeComponent();

    _prefs = prefs;
    _http = http;
    _fileDrop = fileDrop;
    _folderPicker = folderPicker;
    _db = db;
    _diagnostics = diagnostics;
    _fileWatcher = fileWatcher;
    _salesAgentConsent = salesAgentConsent;
    _inbox = inbox;
    _salesChannel = salesChannel;
    Activity = activity;
    Problems = problems;

    // The page binds to itself, while the two panels get their own view models and so override the
    // context they would otherwise inherit.
    BindingContext = this;
    ActivityPanel.BindingContext = Activity;
    ProblemsPanel.BindingContext = Problems;

    TransportCards.SizeChanged += OnTransportCardsSizeChanged;
  }

  /// <summary>
  /// Reparte el ancho disponible entre las tarjetas de carpeta y HTTP según el
  /// número de columnas que admite el ancho actual.
  /// </summary>
  private void OnTransportCardsSizeChanged(object? sender, EventArgs e)
  {
    double width = TransportCards.Width;
    // Before the first layout pass the width is not positive, so there is nothing to divide yet.
    if (width <= 0)
    {
      return;
    }

    int columns = ConnectorConfigLayout.Columns(width);
    double basis = ConnectorConfigLayout.CardBasis(width);
    // Both the flex basis and the width request are set, so the cards keep the computed width.
    FlexLayout.SetBasis(FolderCard, new Microsoft.Maui.Layouts.FlexBasis((float)basis));
    FlexLayout.SetBasis(HttpCard, new Microsoft.Maui.Layouts.FlexBasis((float)basis));
    FolderCard.WidthRequest = basis;
    HttpCard.WidthRequest = basis;
    // The 12-unit right margin is added only when two columns fit, leaving a gap between cards
    // side by side; in one column the cards stack with bottom spacing only.
    FolderCard.Margin = new Thickness(0, 0, columns == 2 ? 12 : 0, 12);
    HttpCard.Margin = new Thickness(0, 0, 0, 12);
  }

  private async void OnCopyFolderPathClicked(object sender, EventArgs e)
  {
    string path = FolderPathLabel.Text;
    if (string.IsNullOrWhiteSpace(path))
    {
      return;
    }

    try
    {
      await Clipboard.Default.SetTextAsync(path);
      await ToastAsync(AppResources.CopiedMsg);
    }
    catch (Exception)
    {
      // El portapapeles puede no estar disponible: el texto sigue visible.
    }
  }

  public override async Task OnActivatedAsync()
  {
    // A null result means no admin user, and the page is left as it is.
    if (await RequireCurrentUserAsync(adminOnly: true) == null)
    {
      return;
    }

    // The internal variant switches panels without starting the unawaited per-tab load; the
    // refreshes below run awaited and in order instead.
    SelectTabInternal(0);
    await RefreshStatusAsync();
    await RefreshChannelModeAsync();
    await RefreshOverviewAsync();
  }

  private void OnTabOverviewClicked(object? sender, EventArgs e) => SelectTab(0);
  private void OnTabConfigClicked(object? sender, EventArgs e) => SelectTab(1);
  private void OnTabActivityClicked(object? sender, EventArgs e) => SelectTab(2);
  private void OnTabProblemsClicked(object? sender, EventArgs e) => SelectTab(3);

  private void SelectTab(int index)
  {
    SelectTabInternal(index);
    // The task is discarded, which is why OnTabShownAsync catches its own exceptions.
    _ = OnTabShownAsync(index);
  }

  private void SelectTabInternal(int index)
  {
    _activeTab = index;
    OverviewPanel.IsVisible = index == 0;
    ConfigPanel.IsVisible = index == 1;
    ActivityPanel.IsVisible = index == 2;
    ProblemsPanel.IsVisible = index == 3;
    ApplyTabStyle(TabOverviewBtn, index == 0);
    ApplyTabStyle(TabConfigBtn, index == 1);
    ApplyTabStyle(TabActivityBtn, index == 2);
    ApplyTabStyle(TabProblemsBtn, index == 3);

    // Cancel only the background tabs; keep whatever loaded.
    if (index != 2)
    {
      Activity.Cancel();
    }
    if (index != 3)
    {
      Problems.Cancel();
    }
  }

  /// <summary>
  /// Estilo activo/inactivo de una pestaña, resuelto por clave en los recursos
  /// de la aplicación. Si la clave no existe, el botón conserva su estilo.
  /// </summary>
  private static void ApplyTabStyle(Button button, bool active)
  {
    var key = active
      ? "ConnectorTabActive"
      : "ConnectorTabInactive";
    if (Application.Current?.Resources != null &&
        Application.Current.Resources.TryGetValue(key, out var res) &&
        res is Style style)
    {
      button.Style = style;
    }
  }

  /// <summary>
  /// Lazy loading per tab. The first visit to Activity fetches page 1;
  /// Overview and Problems are refreshed on every visit.
  /// </summary>
  private async Task OnTabShownAsync(int index)
  {
    try
    {
      switch (index)
      {
        case 0:
          await RefreshOverviewAsync();
          break;
        case 2:
          if (!_activityLoaded)
          {
            _activityLoaded = true;
            await Activity.LoadFirstPageAsync();
          }
          break;
        case 3:
          // Recorded, but Problems is refreshed on every visit regardless of this flag.
          _problemsLoaded = true;
          await RefreshProblemsAsync();
          break;
      }
    }
    catch (Exception)
    {
    }
  }

  // In-app prompt / action sheet resolved from this page's navigation host.
  // Return null when there is no host.
  private async Task<string?> PromptAsync(string title, string message, string initialValue = "")
  {
    if (HostPage == null)
    {
      return null;
    }

    return await AppPromptPage.ShowAsync(
      HostPage,
      title,
      message,
      AppResources.OkBtn,
      AppResources.Cancel,
      null,
      initialValue);
  }

  private async Task<string?> ActionSheetAsync(string title, params string[] options)
  {
    if (HostPage == null)
    {
      return null;
    }

    return await AppActionSheetPage.ShowAsync(HostPage, title, AppResources.Cancel, null, options);
  }

  private async Task<SalesChannelActor> ActorAsync()
  {
    var user = await RequireCurrentUserAsync(adminOnly: true);
    // With no admin user the actor carries id 0 and a false flag instead of throwing, so callers
    // still get a value.
    return new SalesChannelActor(user?.Id ?? 0, user != null);
  }

  private async Task RefreshChannelModeAsync()
  {
    if (_salesChannel == null)
    {
      return;
    }

    try
    {
      var state = await _salesChannel.GetStateAsync();
      string mode = state.Mode;
      // Any unrecognised mode, including null or empty, falls through to the undecided label.
      ChannelModeStatusLabel.Text = mode switch
      {
        "EXTERNAL_MANAGED" => string.Format(AppResources.ChannelModeExternal, state.SourceSystem, state.SourceInstanceId),
        "INTERNAL_EMERGENCY" => AppResources.ChannelModeEmergency,
        "INTERNAL" => AppResources.ChannelModeInternal,
        _ => AppResources.ChannelModeUndecided,
      };

      // For an external mode this gives, for example, "HTTP · nui/branch/pos/env · last handshake"
      // with the time in local short format, or no handshake part when the time is null.
      var detail = mode switch
      {
        "EXTERNAL_MANAGED" =>
          $"{state.Transport} · {state.ScopeNui}/{state.ScopeBranchId}/{state.ScopePosId}/{state.ScopeEnvironment}" +
          (state.LastHandshakeAtUtc is { } h
            ? $" · {AppResources.ChannelLastHandshake} {h.ToLocalTime():g}"
            : ""),
        "INTERNAL_EMERGENCY" => AppResources.ChannelEmergencyReason + ": " + state.Reason,
        _ when SalesChannelPolicy.RequiresOwnerSelection(mode) => AppResources.ChannelModeUndecidedPrompt,
        _ => "",
      };
      if (string.Equals(state.TransitionState, "REVALIDATE_REQUIRED", StringComparison.Ordinal))
      {
        // TrimEnd drops the trailing newline when detail was empty, leaving just the note; the
        // label is then hidden only if the combined text is empty.
        detail = (AppResources.ChannelRevalidateNote + "\n" + detail).TrimEnd();
      }
      ChannelModeDetailLabel.Text = detail;
      ChannelModeDetailLabel.IsVisible = detail.Length > 0;

      // INTERNAL and the modes needing an owner choice can be activated; deactivate and emergency
      // appear only for EXTERNAL_MANAGED, and resolve only for INTERNAL_EMERGENCY.
      bool canMigrate = SalesChannelPolicy.RequiresOwnerSelection(mode);
      ChannelActivateBtn.IsVisible = mode == "INTERNAL" || canMigrate;
      ChannelSelectInternalBtn.IsVisible = canMigrate;
      ChannelDeactivateBtn.IsVisible = mode == "EXTERNAL_MANAGED";
      ChannelEmergencyBtn.IsVisible = mode == "EXTERNAL_MANAGED";
      ChannelResolveEmergencyBtn.IsVisible = mode == "INTERNAL_EMERGENCY";
      ChannelRevalidateBtn.IsVisible = string.Equals(state.TransitionState, "REVALIDATE_REQUIRED", StringComparison.Ordinal);
    }
    catch (Exception)
    {
    }

    // Runs outside the try, so the overview is refreshed even when reading the channel state
    // failed.
    await RefreshOverviewAsync();
  }

  /// <summary>
  /// Two errors "A" and "B" become "• A\n• B"; an empty list gives an empty string.
  /// </summary>
  private static string DescribeErrors(IReadOnlyList<Core.Connector.ValidationError> errors) =>
    string.Join("\n", errors.Select(e => "• " + e.Message));

  private async void OnActivateExternalClicked(object? sender, EventArgs e)
  {
    if (_salesChannel == null)
    {
      return;
    }

    try
    {
      // Resolved before any prompt, so the actor reflects the user at the moment the flow started.
      var actor = await ActorAsync();
      string? system = await PromptAsync(
        AppResources.ChannelModeTitle,
        AppResources.ChannelPromptSourceSystem,
        initialValue: "PLANET_ACCOUNTING");
      // A null result (cancelled, or no host page) and blank input both end the flow; the finally
      // block still refreshes the channel display.
      if (string.IsNullOrWhiteSpace(system))
      {
        return;
      }
      string? instance = await PromptAsync(
        AppResources.ChannelModeTitle,
        AppResources.ChannelPromptInstanceId);
      if (string.IsNullOrWhiteSpace(instance))
      {
        return;
      }
      string? transport = await ActionSheetAsync(
        AppResources.ChannelPromptTransport,
        "HTTP",
        "FILE_DROP",
        "ANDROID_IPC");
      // The sheet can return its cancel label as a normal choice, so that text is treated like a
      // cancellation.
      if (string.IsNullOrWhiteSpace(transport) || transport == AppResources.Cancel)
      {
        return;
      }

      // Informational only: the result is not checked and the flow continues after it closes.
      await DisplayAlertAsync(AppResources.ChannelModeTitle, AppResources.ChannelCapabilityRequired, AppResources.OkBtn);

      var state = await _salesChannel.GetStateAsync();
      string local = await GetLocalScopeTextAsync();
      // The consent text shows the trimmed source and instance, the chosen transport and the local
      // scope text; anything other than accept stops here.
      bool accepted = await DisplayAlertAsync(
        AppResources.ChannelConsentTitle,
        string.Format(AppResources.ChannelConsentBody, system.Trim(), instance.Trim(), transport, local),
        AppResources.ChannelConsentAccept,
        AppResources.Cancel);
      if (!accepted)
      {
        return;
      }
      var parts = await GetLocalScopePartsAsync();
      // The declared scope comes from the local scope parts, so the activation asks for the same
      // scope shown in the consent text.
      var result = await _salesChannel.ActivateExternalAsync(new SalesChannelActivationRequest(
        Actor: actor,
        SourceSystem: system.Trim(),
        SourceInstanceId: instance.Trim(),
        Transport: transport,
        ResultCapability: "1.0",
        DeclaredNui: parts.Nui,
        DeclaredBranchId: parts.Branch,
        DeclaredPosId: parts.PosId,
        DeclaredEnvironment: parts.Channel,
        ConsentVersion: "2026-07-P2-1",
        Reason: "Consent accepted for " + system.Trim()));
      // Validation failures are listed one per bullet line through DescribeErrors.
      if (!result.Success)
      {
        await DisplayAlertAsync(AppResources.ChannelActivationFailedTitle, DescribeErrors(result.Errors), AppResources.OkBtn);
        return;
      }
      await DisplayAlertAsync(AppResources.ChannelModeTitle, AppResources.ChannelActivated, AppResources.OkBtn);
    }
    catch (Exception ex)
    {
      // Exceptions from any step, prompts included, surface only as their message in an alert.
      await DisplayAlertAsync(AppResources.ErrorWord, ex.Message, AppResources.OkBtn);
    }
    finally
    {
      // Runs on every exit, including the early returns, so the buttons and labels always match
      // the stored state.
      await RefreshChannelModeAsync();
    }
  }
}
