using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Controls;
using CalneRel.ViewModels;
using CalneRel.Views;
using CalneRel.Models.Database;
using CalneRel.Services.Archival;
using CalneRel.Services.Stress;
using CalneRel.Services.Notifications;
using CalneRel.Services.Connector;
using CalneRel.Core.Navigation;
using CalneRel.Core.Fiscal;
using CalneRel.Services.Control;
using CalneRel.Services.Identity;
using CalneRel.Core.Identity;
using CalneRel.Core.Startup;
using CalneRel.Core.Updates;
using CalneRel.Services.Updates;
using ZXing.Net.Maui.Controls;

namespace CalneRel;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		// The channel picks the profile folder, so it is registered before the language is read from it.
		Core.FiscalArtifactChannel.Register(ReadAssemblyMetadata(typeof(MauiProgram).Assembly, "TelradorFiscalChannel"));
		try
		{
			var initialLanguage = InitialLanguagePolicy.Resolve(
				CalneRel.Services.ProfilePreferences.Get("app_language", string.Empty),
				ReadInstallerLanguageMarker());
			if (initialLanguage.AdoptedFromInstaller)
			{
				CalneRel.Services.ProfilePreferences.Set("app_language", initialLanguage.Language);
			}

			LocalizationService.Apply(initialLanguage.Language);
		}
		catch
		{
			LocalizationService.Apply("Albanian");
		}

		var builder = MauiApp.CreateBuilder();

#if WINDOWS
		// Single global checkbox style: tighten the native CheckBox minimum width and
		// padding so the checkmark sits close to its label.
		Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.ICheckBox, Microsoft.Maui.Handlers.ICheckBoxHandler>(
			Microsoft.Maui.Handlers.CheckBoxHandler.Mapper, "TelradorTightCheckBox",
			(handler, view) =>
			{
				handler.PlatformView.MinWidth = 0;
				handler.PlatformView.Padding = new Microsoft.UI.Xaml.Thickness(0);
			});
#endif

		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkitCore()
			.ConfigureMauiHandlers(handlers =>
			{
				handlers.AddHandler<CameraBarcodeReaderView, ZXing.Net.Maui.CameraBarcodeReaderViewHandler>();
			})
			.ConfigureLifecycleEvents(events =>
			{
#if WINDOWS
				events.AddWindows(windows => windows.OnWindowCreated(window =>
				{
					window.Title = "MimeNia";
					var titleBar = window.AppWindow.TitleBar;
					var navy = Windows.UI.Color.FromArgb(255, 2, 13, 32);       // #020D20 --telrador-navy-deep
					var white = Windows.UI.Color.FromArgb(255, 255, 255, 255);  // #FFFFFF --telrador-white
					titleBar.BackgroundColor = navy;
					titleBar.ButtonBackgroundColor = navy;
					titleBar.InactiveBackgroundColor = navy;
					titleBar.ButtonInactiveBackgroundColor = navy;
					titleBar.ForegroundColor = white;
					titleBar.ButtonForegroundColor = white;
					titleBar.InactiveForegroundColor = white;
					titleBar.ButtonInactiveForegroundColor = white;
				}));
#endif
			})
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
				fonts.AddFont("MaterialIcons.ttf", "MaterialIcons");
				fonts.AddFont("Inter-Regular.ttf", "Inter");
				fonts.AddFont("Inter-Medium.ttf", "InterMedium");
				fonts.AddFont("Inter-Bold.ttf", "InterBold");
				fonts.AddFont("HankenGrotesk-SemiBold.ttf", "HankenGrotesk");
				fonts.AddFont("HankenGrotesk-Bold.ttf", "HankenGroteskBold");
				fonts.AddFont("JetBrainsMono-Medium.ttf", "JetBrainsMono");
				fonts.AddFont("WorkSans-Regular.ttf", "WorkSans");
				fonts.AddFont("WorkSans-SemiBold.ttf", "WorkSansSemibold");
				fonts.AddFont("WorkSans-Bold.ttf", "WorkSansBold");
				fonts.AddFont("MaterialSymbolsOutlined.ttf", "MaterialSymbols");
			});

		// Register HttpClient factory
		builder.Services.AddHttpClient();
		// HttpClient factory for ATK calls.
		builder.Services.AddSingleton<IAtkHttpClientFactory, AtkHttpClientFactory>();

		AtkApplicationIdentity.Register(ReadAssemblyMetadata(typeof(MauiProgram).Assembly, "TelradorAtkApplicationId"));

		builder.Services.AddSingleton(new AtkInspectorRuntimeOptions
		{
			Verifier = ReadAssemblyMetadata(typeof(MauiProgram).Assembly, "PlanetAtkInspectorVerifier") ?? string.Empty,
		});
		builder.Services.AddSingleton<IAtkInspectorGate, AtkInspectorGate>();
		builder.Services.AddSingleton<IAtkInspectorSessionRecovery, AtkInspectorSessionRecovery>();
		builder.Services.AddTransient<AtkInspectorAccessPage>();

		IdentityProductionKeyLoader.RegisterFromAssemblyOrThrow(typeof(MauiProgram).Assembly);

		// Customer-facing identity always goes through the cloud identity service.
		var identityOptions = new IdentityRuntimeOptions
		{
			Enabled = true,
			BaseUrl = ResolvePlanetIdentityBaseUrl(),
			RequireStrictCloudCutover = true,
		};
		// RC builds must fail at the gate before resolving any identity/control/storage services.
		IdentityReleaseGate.AssertCustomerReleaseReady(identityOptions.ToFeatureOptions());
		builder.Services.AddSingleton(identityOptions);
		builder.Services.AddSingleton<IPlanetIdentityHttpClientFactory, PlanetIdentityHttpClientFactory>();
		builder.Services.AddSingleton<IPlanetIdentityClient, PlanetIdentityClient>();
		builder.Services.AddSingleton<IInstallationMintLock>(sp =>
			new FileInstallationMintLock(FileInstallationMintLock.ResolvePath(sp.GetRequiredService<IDataProfilePaths>().SettingsDirectory)));
		builder.Services.AddSingleton<IPlanetInstallationIdentityService, PlanetInstallationIdentityService>();
		builder.Services.AddSingleton<ILocalSessionService, LocalSessionService>();
		builder.Services.AddSingleton<IPlanetIdentityOrchestrator, PlanetIdentityOrchestrator>();

		var controlOptions = new ControlRuntimeOptions
		{
			BaseUrl = ResolvePlanetControlBaseUrl(),
		};
		builder.Services.AddSingleton(controlOptions);
		builder.Services.AddSingleton<IPlanetControlHttpClientFactory, PlanetControlHttpClientFactory>();
		builder.Services.AddSingleton<IPlanetControlClient, PlanetControlClient>();
		builder.Services.AddSingleton<IDeviceCheckinFactsProvider, DeviceCheckinFactsProvider>();
		builder.Services.AddSingleton<IDeviceCheckinStateStore, DeviceCheckinStateStore>();
		builder.Services.AddSingleton<IDeviceCheckinService>(sp => new DeviceCheckinService(
			sp.GetRequiredService<IPlanetControlClient>(),
			sp.GetRequiredService<IPlanetInstallationIdentityService>(),
			facts: sp.GetRequiredService<IDeviceCheckinFactsProvider>(),
			stateStore: sp.GetRequiredService<IDeviceCheckinStateStore>()));
		builder.Services.AddSingleton<Services.Support.ISupportBundleUploader>(sp => new Services.Support.SupportBundleUploader(
			sp.GetRequiredService<IPlanetControlClient>(),
			sp.GetRequiredService<IPlanetInstallationIdentityService>(),
			sp.GetRequiredService<ISupportBundleService>()));

		var releaseKeyBuild = ReleaseKeyLoader.FromAssembly(typeof(MauiProgram).Assembly);
		if (!releaseKeyBuild.IsValid)
		{
			throw new InvalidOperationException(
				$"Release signing key metadata is invalid ({releaseKeyBuild.Status}" +
				(string.IsNullOrEmpty(releaseKeyBuild.OffendingKeyId) ? string.Empty : $", key '{releaseKeyBuild.OffendingKeyId}'") +
				"). Rebuild with a correct -p:PlanetReleaseProdKid / -p:PlanetReleaseProdSpkiB64 pair.");
		}
		builder.Services.AddSingleton<IReleaseKeyRegistry>(releaseKeyBuild.Registry);
		var releaseOptions = new ReleaseUpdateOptions
		{
			BaseUrl = ResolvePlanetReleaseBaseUrl(),
			InstallTrust = UpdateInstallTrustPolicy.Parse(
				ResolveAssemblyMetadata("PlanetUpdateTrustMode")),
			ReleaseKeySpkiB64 = ResolveAssemblyMetadata("PlanetReleaseProdSpkiB64"),
			ReleaseKeyId = ResolveAssemblyMetadata("PlanetReleaseProdKid"),
			WindowsPublisherThumbprint = ResolveAssemblyMetadata("PlanetWindowsPublisherThumbprint"),
		};
		builder.Services.AddSingleton(releaseOptions);
		builder.Services.AddSingleton<IReleaseManifestClient>(_ => new ReleaseManifestClient(releaseOptions));
		builder.Services.AddSingleton<IUpdateCheckService>(sp => new UpdateCheckService(
			sp.GetRequiredService<IReleaseManifestClient>(),
			sp.GetRequiredService<IReleaseKeyRegistry>(),
			releaseOptions,
			InstalledBuildReader.Current));
		builder.Services.AddSingleton<IReleaseArtifactDownloader>(sp => new ReleaseArtifactDownloader(
			releaseOptions,
			Path.Combine(sp.GetRequiredService<CalneRel.Services.Interfaces.IDataProfilePaths>().DataDirectory, "updates")));
		builder.Services.AddSingleton<UpdateMaintenanceGate>();
		builder.Services.AddSingleton<IUpdatePreparationService, UpdatePreparationService>();
		builder.Services.AddSingleton<IUpdateInstaller>(sp => new UpdateInstaller(
			sp.GetRequiredService<IReleaseArtifactDownloader>(),
			releaseOptions));
		builder.Services.AddSingleton<IUpdateReadinessProbe, UpdateReadinessProbe>();
		builder.Services.AddSingleton<IUpdateAuditRecorder>(sp => new UpdateAuditRecorder(
			new PreferencesUpdateStateStore(sp.GetRequiredService<IPreferencesService>()),
			(type, details) => sp.GetRequiredService<IAuditService>().LogSystemModificationRequiredAsync(
				type,
				details,
				"system",
				DateTime.UtcNow)));

		// Core services
		builder.Services.AddSingleton<IDataProfilePaths, DataProfilePaths>();
		builder.Services.AddSingleton<ISecureKeyStore, SecureKeyStore>();
		builder.Services.AddSingleton<IPreDatabaseDiagnosticsService, PreDatabaseDiagnosticsService>();
		builder.Services.AddSingleton<IDeviceIdentityService, DeviceIdentityService>();
		builder.Services.AddSingleton<ITimeService, TimeService>();
		builder.Services.AddSingleton<IOfflineStateService, OfflineStateService>();
		builder.Services.AddSingleton<IAuditAccessGate, AuditAccessGate>();
		builder.Services.AddSingleton<IIntegrityService, IntegrityService>();
		builder.Services.AddSingleton<IZReportService, ZReportService>();
		builder.Services.AddSingleton<ICertRenewalService, CertRenewalService>();
		// Non-failing stand-in for any code path that still resolves IBluetoothPrinterService.
		builder.Services.AddSingleton<IBluetoothPrinterService, NullBluetoothPrinterService>();
		builder.Services.AddSingleton<Services.Interfaces.ISalesAgentConsentService, DefaultSalesAgentConsentService>();
		builder.Services.AddSingleton<Services.Interfaces.IFiscalDrainSignal, DefaultFiscalDrainSignal>();
#if WINDOWS
		builder.Services.AddSingleton<IAutoStartService, WindowsAutoStartService>();
#else
		builder.Services.AddSingleton<IAutoStartService, NullAutoStartService>();
#endif
		builder.Services.AddSingleton<IPreferencesService, PreferencesService>();
		builder.Services.AddSingleton<IDatabaseService>(sp =>
		{
			var db = new DatabaseService(
				sp.GetRequiredService<ISecureKeyStore>(),
				sp.GetRequiredService<IDataProfilePaths>());
			// The audit chain is resolved lazily; it depends on the database itself.
			db.UseAuditChain(
				() => sp.GetRequiredService<AuditChainService>(),
				() => sp.GetRequiredService<AuditChainService>().StartAsync());
			return db;
		});
		// Report export.
		builder.Services.AddSingleton<IReportExportService, Services.Reports.ReportExportService>();
		builder.Services.AddSingleton<Services.Export.IUntransmittedAtkExportService, Services.Export.UntransmittedAtkExportService>();
		// Backup.
		builder.Services.AddSingleton<Services.Backup.IBackupService, Services.Backup.BackupService>();
		builder.Services.AddSingleton<Services.Backup.IBackupWorkflow, Services.Backup.BackupWorkflow>();

		// Connector and its integration foundations.
		builder.Services.AddSingleton<Services.Connector.ISqliteConnectionProvider>(sp =>
			(Services.Connector.ISqliteConnectionProvider)sp.GetRequiredService<IDatabaseService>());
		// Integration durable intake.
		builder.Services.AddSingleton<IIntegrationInboxRepository, IntegrationInboxRepository>();
		builder.Services.AddSingleton<AuditChainService>(sp =>
		{
			// Chunk files + key sidecar sit beside the database under the active data profile.
			var archives = Path.Combine(ProfilePaths.DataDirectory, "archives", "audit");
			var sink = new FileAuditArchiveSink(archives, (IStrictSecretStore)sp.GetRequiredService<ISecureKeyStore>());
			return new AuditChainService(
				() => ((DatabaseService)sp.GetRequiredService<IDatabaseService>()).OpenAuditChainConnection(),
				new SecureStoreAuditChainAnchorStore(
					(IStrictSecretStore)sp.GetRequiredService<ISecureKeyStore>(), Core.Audit.AuditChainKind.AuditLog),
				sink);
		});
		builder.Services.AddSingleton<IAuditChainWriter>(sp => sp.GetRequiredService<AuditChainService>());
		builder.Services.AddSingleton<TransmissionLedgerAnchorService>(sp => new TransmissionLedgerAnchorService(
			new SecureStoreAuditChainAnchorStore(
				(IStrictSecretStore)sp.GetRequiredService<ISecureKeyStore>(), Core.Audit.AuditChainKind.TransmissionLedger)));
		builder.Services.AddSingleton<Core.Audit.IAuditArchiveSink>(sp => new FileAuditArchiveSink(
			Path.Combine(ProfilePaths.DataDirectory, "archives", "audit"),
			(IStrictSecretStore)sp.GetRequiredService<ISecureKeyStore>()));
		builder.Services.AddSingleton<Services.Email.CouponEmailDeliveryStore>(sp => new Services.Email.CouponEmailDeliveryStore(
			() => sp.GetRequiredService<Services.Connector.ISqliteConnectionProvider>().GetConnection(),
			() => DateTime.UtcNow));
		// Coupon email.
		builder.Services.AddSingleton<Services.Email.CouponEmailSettingsStore>(sp => new Services.Email.CouponEmailSettingsStore(
			sp.GetRequiredService<Services.Interfaces.IPreferencesService>(),
			sp.GetRequiredService<Services.ISecureKeyStore>()));
		builder.Services.AddSingleton<Services.Email.ICouponEmailTransport, Services.Email.SmtpCouponEmailTransport>();
		// Device handoff for operator-controlled “Open in Mail”.
		builder.Services.AddSingleton<Services.Email.DeviceMailAppHandOff>();
		builder.Services.AddSingleton<Services.Email.CouponEmailService>(sp => new Services.Email.CouponEmailService(
			sp.GetRequiredService<Services.Email.CouponEmailDeliveryStore>(),
			sp.GetRequiredService<Services.Email.CouponEmailSettingsStore>(),
			sp.GetRequiredService<Services.Email.ICouponEmailTransport>(),
			sp.GetRequiredService<Services.Interfaces.IThermalPrinterService>(),
			sp.GetRequiredService<Services.Interfaces.IPreferencesService>(),
			sp.GetRequiredService<Services.Interfaces.IDatabaseService>(),
			sp.GetRequiredService<Services.Email.DeviceMailAppHandOff>(),
			sp.GetRequiredService<Services.Printing.ICouponDocumentLoader>()));

		// Notification Center: store + probes + view model.
		builder.Services.AddSingleton<Services.Notifications.INotificationCenter>(sp =>
			new Services.Notifications.NotificationCenter(
				() => sp.GetRequiredService<Services.Connector.ISqliteConnectionProvider>().GetConnection(),
				() => DateTime.UtcNow));
		builder.Services.AddSingleton<Services.Notifications.INotificationConditionProbe>(sp =>
			new CalneRel.Services.Notifications.Probes.AwaitingReconciliationProbe(
				() => sp.GetRequiredService<Services.Connector.ISqliteConnectionProvider>().GetConnection()));
		builder.Services.AddSingleton<Services.Notifications.INotificationConditionProbe>(sp =>
			new CalneRel.Services.Notifications.Probes.OfflineQueueProbe(
				() => sp.GetRequiredService<Services.Connector.ISqliteConnectionProvider>().GetConnection()));
		builder.Services.AddSingleton<Services.Notifications.INotificationConditionProbe>(sp =>
			new CalneRel.Services.Notifications.Probes.CorrectionBlockedProbe(
				() => sp.GetRequiredService<Services.Connector.ISqliteConnectionProvider>().GetConnection()));
		builder.Services.AddSingleton<Services.Notifications.INotificationConditionProbe>(sp =>
			new CalneRel.Services.Notifications.Probes.TransmissionFailureProbe(
				() => sp.GetRequiredService<Services.Connector.ISqliteConnectionProvider>().GetConnection()));
		builder.Services.AddSingleton<Services.Notifications.INotificationConditionProbe>(sp =>
			new CalneRel.Services.Notifications.Probes.LedgerChainProbe(
				() => sp.GetRequiredService<Services.Interfaces.IFiscalTransmissionLedger>().VerifyChainAsync()));
		builder.Services.AddSingleton<Services.Notifications.NotificationDropdownController>();
		builder.Services.AddSingleton<Services.Notifications.NotificationNavigationService>();
		// App-wide notification badge count.
		builder.Services.AddSingleton<Services.Notifications.NotificationBadgeService>(sp =>
			new Services.Notifications.NotificationBadgeService(
				sp.GetRequiredService<Services.Notifications.INotificationCenter>(),
				() => sp.GetRequiredService<Services.Interfaces.IAuthenticationService>().GetCurrentUserAsync()));
		builder.Services.AddTransient<NotificationsViewModel>(sp =>
			new NotificationsViewModel(
				sp.GetRequiredService<Services.Notifications.INotificationCenter>(),
				sp.GetRequiredService<Services.Notifications.NotificationConditionRefresher>(),
				sp.GetRequiredService<Services.Notifications.NotificationNavigationService>(),
				() => sp.GetRequiredService<Services.Interfaces.IAuthenticationService>().GetCurrentUserAsync()));
		builder.Services.AddTransient<NotificationsPage>();
		builder.Services.AddSingleton(sp => new Services.Notifications.NotificationConditionRefresher(
			sp.GetRequiredService<Services.Notifications.INotificationCenter>(),
			sp.GetServices<Services.Notifications.INotificationConditionProbe>()));
		builder.Services.AddSingleton<Services.Connector.IConnectorSaleStore,
			Services.Connector.ConnectorSaleStore>();
		// Connector catalog foundation (offline item lookup intake model).
		builder.Services.AddSingleton<IConnectorCatalogStore, DatabaseConnectorCatalogStore>();
		builder.Services.AddSingleton<IConnectorCatalogSynchronizer, ConnectorCatalogSynchronizer>();
		builder.Services.AddSingleton<IConnectorFiscalGateway,
			Services.Connector.ConnectorFiscalGateway>();
		builder.Services.AddSingleton<Services.Connector.IConnectorPrintGateway,
			Services.Connector.ConnectorPrintGateway>();
		builder.Services.AddSingleton<Services.Connector.IIntegrationProcessor,
			Services.Connector.IntegrationProcessor>();
		// Connector original-document correction.
		builder.Services.AddSingleton<Services.Connector.IConnectorCorrectionStore,
			Services.Connector.ConnectorCorrectionStore>();
		builder.Services.AddSingleton<IConnectorCorrectionFiscalGateway,
			Services.Connector.ConnectorCorrectionFiscalGateway>();
		builder.Services.AddSingleton<Services.Connector.ICorrectionProcessor,
			Services.Connector.CorrectionProcessor>();
		builder.Services.AddSingleton<IConnectorReferenceDataProvider,
			Services.Connector.ConnectorReferenceDataProvider>();
		builder.Services.AddSingleton<IIntegrationResultOutboxRepository,
			Services.Connector.IntegrationResultOutboxRepository>();
		builder.Services.AddSingleton<Services.Connector.IConnectorResultService,
			Services.Connector.ConnectorResultService>();
		// Durable operating state so diagnostics survive process restart.
		builder.Services.AddSingleton<IConnectorOperatingStateRepository,
			Services.Connector.ConnectorOperatingStateRepository>();
		// Sales-channel configuration, intake gate and capability observer share one instance.
		builder.Services.AddSingleton<ISalesChannelEnvironment,
			Services.Connector.AppSalesChannelEnvironment>();
		builder.Services.AddSingleton<Services.Connector.SalesChannelService>();
		builder.Services.AddSingleton<ISalesChannelService>(sp =>
			sp.GetRequiredService<Services.Connector.SalesChannelService>());
		builder.Services.AddSingleton<ISalesChannelIntakeGate>(sp =>
			sp.GetRequiredService<Services.Connector.SalesChannelService>());
		builder.Services.AddSingleton<IConnectorCapabilityObserver>(sp =>
			sp.GetRequiredService<Services.Connector.SalesChannelService>());
		// Downloads fallback + file-drop input + embedded HTTP intake + diagnostics.
		builder.Services.AddSingleton<IConnectorArtifactSink,
			Services.Connector.DurableDownloadsArtifactSink>();
		builder.Services.AddSingleton<IConnectorFileDropService,
			Services.Connector.ConnectorFileDropService>();
		builder.Services.AddSingleton<Services.Connector.IConnectorHttpAuthTokenProvider,
			Services.Connector.ConnectorHttpAuthTokenProvider>();
		builder.Services.AddSingleton<IConnectorHttpIntake,
			Services.Connector.ConnectorHttpIntake>();
		builder.Services.AddSingleton<IConnectorDiagnostics,
			Services.Connector.ConnectorDiagnostics>();

		// Services
		builder.Services.AddSingleton<Services.Interfaces.IAuthenticationService, AuthenticationService>();
		builder.Services.AddSingleton<Services.Interfaces.IToastService, ToastService>();
		builder.Services.AddSingleton<ToastHost>();
		builder.Services.AddSingleton<IAlertService, CalneRel.Services.AlertService>();
		builder.Services.AddSingleton<Services.Interfaces.IAuditService, EnhancedAuditService>();
		builder.Services.AddSingleton<Services.Interfaces.INavigationService>(serviceProvider => new NavigationService(serviceProvider));
		builder.Services.AddSingleton<Services.Interfaces.IFiscalCertificateService, FiscalCertificateService>();
		builder.Services.AddSingleton(sp => new FiscalTransmissionLedger(
			sp.GetRequiredService<IDatabaseService>(),
			sp.GetService<ISecureKeyStore>(),
			sp.GetService<INotificationCenter>(),
			sp.GetRequiredService<TransmissionLedgerAnchorService>()));
		builder.Services.AddSingleton<IFiscalTransmissionLedger>(sp =>
			sp.GetRequiredService<FiscalTransmissionLedger>());
		// Fiscal-year offloading — move a closed year out of the hot fiscal_artifacts table
		// into a checksum-verified archive database, with an offline/restore path.
		builder.Services.AddSingleton<IFiscalYearArchiveService, FiscalYearArchiveService>();
		builder.Services.AddTransient<CalneRel.Views.FiscalYearArchivesPage>();
		builder.Services.AddSingleton<IFiscalDeviceBindingService, FiscalDeviceBindingService>();
		builder.Services.AddSingleton<CalneRel.Services.IAtkConnectivityDiagnostics, CalneRel.Services.AtkConnectivityDiagnostics>();
#if WINDOWS
		builder.Services.AddSingleton<CalneRel.Services.Interfaces.ISigningInfoService,
			CalneRel.Platforms.Windows.WindowsSigningInfoService>();
#else
		builder.Services.AddSingleton<CalneRel.Services.Interfaces.ISigningInfoService, DefaultSigningInfoService>();
#endif
		builder.Services.AddSingleton<CalneRel.Services.Support.ISupportEventLog>(_ =>
		{
			string? dir = null;
			try { dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "Support"); }
			catch (Exception) { }
			return new CalneRel.Services.Support.SupportEventLog(dir);
		});
		builder.Services.AddSingleton<CalneRel.Services.Support.IOperatorContextStore>(_ =>
			new CalneRel.Services.Support.OperatorContextStore());
		builder.Services.AddSingleton<CalneRel.Services.ISupportBundleService, CalneRel.Services.SupportBundleService>();
		builder.Services.AddSingleton<Services.Interfaces.IFiscalService>(sp => new FiscalService(
			sp.GetRequiredService<IAtkHttpClientFactory>(),
			sp.GetRequiredService<Services.Interfaces.IFiscalCertificateService>(),
			sp.GetRequiredService<IDatabaseService>(),
			sp.GetRequiredService<IPreferencesService>(),
			sp.GetRequiredService<ITimeService>(),
			sp.GetRequiredService<IOfflineStateService>(),
			sp.GetRequiredService<IFiscalTransmissionLedger>(),
			sp.GetRequiredService<IFiscalDeviceBindingService>(),
			sp.GetRequiredService<Services.Licensing.ILicenseService>(),
			sp.GetService<ISalesChannelService>(),
			() => sp.GetService<Services.Printing.IReceiptSnapshotFactory>(),
			sp.GetService<INotificationCenter>(),
			sp.GetRequiredService<UpdateMaintenanceGate>()));
		builder.Services.AddSingleton<Services.Interfaces.ITransactionFiscalService, TransactionFiscalService>();
		builder.Services.AddSingleton<Services.Interfaces.IThermalPrinterService, ThermalPrinterService>();
		builder.Services.AddSingleton<Services.Printing.IPrinterTestSlipService, Services.Printing.PrinterTestSlipService>();
		// Canonical coupon geometry storage + asset bytes live under the active profile data dir.
		builder.Services.AddSingleton<Core.Printing.CouponAssetStore>(_ =>
			new Core.Printing.CouponAssetStore(Services.ProfilePaths.DataDirectory));
		// Print-time receipt snapshot factory.
		builder.Services.AddSingleton<Services.Printing.IReceiptSnapshotFactory, Services.Printing.ReceiptSnapshotFactory>();
		builder.Services.AddSingleton<Services.Printing.ISnapshotBoundaryService, Services.Printing.SnapshotBoundaryService>();
		// Canonical coupon print.
		builder.Services.AddSingleton<Services.Printing.ICouponDocumentLoader, Services.Printing.CouponDocumentLoader>();
		builder.Services.AddSingleton<Services.Printing.ICanonicalCouponPrinter, Services.Printing.CanonicalCouponPrinter>();
		builder.Services.AddSingleton<Services.Interfaces.ISyncService, SyncService>();
		builder.Services.AddSingleton<Services.Interfaces.IFileWatcherService, FileWatcherService>();
		builder.Services.AddSingleton<Services.Interfaces.IFolderPickerService, FolderPickerService>();
		builder.Services.AddSingleton<Services.Interfaces.IJsonReceiptParser, JsonReceiptParser>();
		builder.Services.AddSingleton<Services.Interfaces.IProductAutoCreateService, ProductAutoCreateService>();
		builder.Services.AddSingleton<Services.Interfaces.IReceiptTransactionService, ReceiptTransactionService>();
		builder.Services.AddSingleton<Services.Interfaces.IHttpServerService, HttpServerService>();
		builder.Services.AddSingleton<IRolePermissionService, RolePermissionService>();

        // ViewModels
        builder.Services.AddSingleton<AppShell>();
		builder.Services.AddTransient<LoginViewModel>();
		builder.Services.AddTransient<DashboardViewModel>();
		builder.Services.AddTransient<ProductViewModel>();
		builder.Services.AddTransient<AddProductModalViewModel>();
		builder.Services.AddSingleton<IFiscalLedgerNavigationIntent, FiscalLedgerNavigationIntent>();
		builder.Services.AddTransient<TransactionsViewModel>();
		builder.Services.AddTransient<SalesViewModel>();
		builder.Services.AddTransient<ReportsViewModel>();
		builder.Services.AddTransient<AuditorDashboardViewModel>();
		builder.Services.AddTransient<FiscalLedgerViewModel>();
		builder.Services.AddTransient<ReturnItemsViewModel>();
		builder.Services.AddTransient<ProductImportViewModel>();
		builder.Services.AddSingleton<CertStatusViewModel>();
		builder.Services.AddSingleton<Services.Licensing.ILicenseService, Services.Licensing.LicenseService>();
		builder.Services.AddSingleton<LicenseStatusViewModel>();
		// Setup-readiness hub (Dashboard tile provider + setup banner).
		builder.Services.AddSingleton<ISetupReadinessService, SetupReadinessService>();
		builder.Services.AddSingleton<SetupReadinessViewModel>();
		builder.Services.AddSingleton<Services.Legal.IPolicyAcceptanceService, Services.Legal.PolicyAcceptanceService>();

		// Pages
		builder.Services.AddTransient<LoadingPage>();
		builder.Services.AddTransient<WelcomePage>();
		builder.Services.AddTransient<LoginPage>();
		builder.Services.AddTransient<SignUpViewModel>();
		builder.Services.AddTransient<OnboardingViewModel>();
		builder.Services.AddTransient<ForgotPasswordViewModel>();
		builder.Services.AddTransient<SignUpPage>();
		builder.Services.AddTransient<ForgotPasswordPage>();
		builder.Services.AddTransient<DatabaseUnavailablePage>();
		builder.Services.AddTransient<StartupRecoveryPage>();
		builder.Services.AddTransient<OnboardingPage>();
		builder.Services.AddTransient<DashboardPage>();
		builder.Services.AddTransient<ProductsPage>();
		builder.Services.AddTransient<AddProductModal>();
		builder.Services.AddTransient<TransactionsPage>();
		builder.Services.AddTransient<SettingsView>();
		builder.Services.AddTransient<SettingsLandingSection>();
		builder.Services.AddTransient<AccountSecuritySettingsPage>();
		builder.Services.AddTransient<FiscalSettingsPage>();
		builder.Services.AddTransient<BusinessReceiptSettingsPage>();
		builder.Services.AddTransient<UsersSettingsPage>();
		builder.Services.AddTransient<DevicesSettingsPage>();
		builder.Services.AddTransient<ReceiptMonitoringSettingsPage>();
		builder.Services.AddTransient<ConnectorSettingsPage>();
		builder.Services.AddTransient<LicenseScanPage>();
		builder.Services.AddTransient<ConnectorActivityViewModel>();
		builder.Services.AddTransient<ConnectorProblemsViewModel>();
		builder.Services.AddTransient<PreferencesDataSettingsPage>();
		builder.Services.AddTransient<LicenseSettingsPage>();
		builder.Services.AddTransient<LegalPoliciesSettingsPage>();
		builder.Services.AddTransient<HelpUpdatesSettingsPage>();
		builder.Services.AddTransient<LegalAcceptancePage>();
		builder.Services.AddTransient<SalesPage>();
		builder.Services.AddTransient<ReportsPage>();
		builder.Services.AddTransient<AuditorDashboard>();
		builder.Services.AddTransient<FiscalLedgerPage>();
		builder.Services.AddTransient<ReturnItemsPage>();
		builder.Services.AddTransient<ProductImportPage>();
		// Product import.
		builder.Services.AddSingleton<Services.Catalog.ProductImportStore>(sp =>
			new Services.Catalog.ProductImportStore(
				() => sp.GetRequiredService<Services.Connector.ISqliteConnectionProvider>().GetConnection(),
				() => DateTime.UtcNow));
		builder.Services.AddSingleton<Services.Catalog.ProductImportService>();

#if WINDOWS
		// Borderless text inputs with a shared zero Thickness.
		var noBorder = new Microsoft.UI.Xaml.Thickness(0);
		Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.IEntry, Microsoft.Maui.Handlers.IEntryHandler>(
			Microsoft.Maui.Handlers.EntryHandler.Mapper, "TELRADORNoBorder", (handler, view) =>
			{
				Microsoft.UI.Xaml.Controls.TextBox tb = handler.PlatformView;
				tb.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark;
				tb.BorderThickness = noBorder;
				tb.Resources["TextControlBorderThemeThickness"] = noBorder;
				tb.Resources["TextControlBorderThemeThicknessFocused"] = noBorder;
			});
		Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.IEditor, Microsoft.Maui.Handlers.IEditorHandler>(
			Microsoft.Maui.Handlers.EditorHandler.Mapper, "TELRADORNoBorder", (handler, view) =>
			{
				Microsoft.UI.Xaml.Controls.TextBox tb = handler.PlatformView;
				tb.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark;
				tb.BorderThickness = noBorder;
				tb.Resources["TextControlBorderThemeThickness"] = noBorder;
				tb.Resources["TextControlBorderThemeThicknessFocused"] = noBorder;
			});

		// Pickers render as solid boxes in native dropdown chrome (ComboBox/CalendarDatePicker).
		Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.IPicker, Microsoft.Maui.Handlers.IPickerHandler>(
			Microsoft.Maui.Handlers.PickerHandler.Mapper, "TELRADORNoBorder", (handler, view) =>
			{
				Microsoft.UI.Xaml.Controls.ComboBox cb = handler.PlatformView;
				cb.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark;
				cb.BorderThickness = noBorder;
				cb.Resources["ComboBoxBorderThemeThickness"] = noBorder;
				cb.VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
				cb.MinHeight = 0;
			});
		Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.IDatePicker, Microsoft.Maui.Handlers.IDatePickerHandler>(
			Microsoft.Maui.Handlers.DatePickerHandler.Mapper, "TELRADORNoBorder", (handler, view) =>
			{
				Microsoft.UI.Xaml.Controls.CalendarDatePicker dp = handler.PlatformView;
				dp.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark;
				dp.BorderThickness = noBorder;
				dp.Resources["TextControlBorderThemeThickness"] = noBorder;
				dp.Resources["TextControlBorderThemeThicknessFocused"] = noBorder;
				dp.VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
				dp.MinHeight = 0;
			});
#endif

		var app = builder.Build();
		StressSeedEntryPoint.MaybeRun(app.Services);
		return app;
	}

	private static string? ReadAssemblyMetadata(System.Reflection.Assembly assembly, string key)
	{
		foreach (System.Reflection.AssemblyMetadataAttribute attribute in
			assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
				.OfType<System.Reflection.AssemblyMetadataAttribute>())
		{
			if (string.Equals(attribute.Key, key, StringComparison.Ordinal) &&
				!string.IsNullOrWhiteSpace(attribute.Value))
			{
				return attribute.Value.Trim();
			}
		}

		return null;
	}

	private static string? ReadInstallerLanguageMarker()
	{
		try
		{
			var markerPath = Path.Combine(AppContext.BaseDirectory, "initial-language.txt");
			return File.Exists(markerPath) ? File.ReadAllText(markerPath) : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// A missing or unreadable marker never blocks startup.
			return null;
		}
	}

	private static string ResolvePlanetIdentityBaseUrl()
	{
		foreach (System.Reflection.AssemblyMetadataAttribute attribute in
			typeof(MauiProgram).Assembly.GetCustomAttributes(
				typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
				.OfType<System.Reflection.AssemblyMetadataAttribute>())
		{
			if (string.Equals(attribute.Key, "PlanetIdentityBaseUrl", StringComparison.Ordinal) &&
				!string.IsNullOrWhiteSpace(attribute.Value))
			{
				return attribute.Value.Trim();
			}
		}

		throw new InvalidOperationException(
			"TELRADOR_IDENTITY_CUTOVER build is missing AssemblyMetadata PlanetIdentityBaseUrl. " +
			"Rebuild with -p:TelradorIdentityCutover=true -p:PlanetIdentityBaseUrl=https://…/v1/identity");
	}

	private static string ResolvePlanetReleaseBaseUrl() =>
		ResolveAssemblyMetadata("PlanetReleaseBaseUrl");

	private static string ResolveAssemblyMetadata(string key)
	{
		foreach (System.Reflection.AssemblyMetadataAttribute attribute in
			typeof(MauiProgram).Assembly.GetCustomAttributes(
				typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
				.OfType<System.Reflection.AssemblyMetadataAttribute>())
		{
			if (string.Equals(attribute.Key, key, StringComparison.Ordinal) &&
				!string.IsNullOrWhiteSpace(attribute.Value))
			{
				return attribute.Value.Trim();
			}
		}

		return "";
	}

	private static string ResolvePlanetControlBaseUrl()
	{
		foreach (System.Reflection.AssemblyMetadataAttribute attribute in
			typeof(MauiProgram).Assembly.GetCustomAttributes(
				typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
				.OfType<System.Reflection.AssemblyMetadataAttribute>())
		{
			if (string.Equals(attribute.Key, "PlanetControlBaseUrl", StringComparison.Ordinal) &&
				!string.IsNullOrWhiteSpace(attribute.Value))
			{
				return attribute.Value.Trim();
			}
		}

		return "";
	}
}
