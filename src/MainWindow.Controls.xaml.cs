/*
 * Declares the main window's controls as fields, each built eagerly with new() so it starts
 * non-null, and groups them by screen area: header and update banner, account summary, watchlist,
 * chart, AI panel, order panel, and the modal overlays. InitializeComponent then subscribes those
 * controls' events to handler methods of the same partial class, which makes it the point where
 * user input enters the window's logic. Many controls share one handler, and that handler must
 * then tell them apart by sender. UpdateSummary is a plain data holder for what an update check
 * reports.
 */
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.IO.Compression;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Property bag with no logic. UpdateAvailable defaults to false and the four strings
        /// default to null, so any reader must treat a missing version, link or release notes as a
        /// normal case rather than assume they were filled in.
        /// </summary>
        public class UpdateSummary
        {
            public bool UpdateAvailable { get; set; }
            public string? CurrentVersion { get; set; }
            public string? LatestVersion { get; set; }
            public string? GithubUrl { get; set; }
            public string? ReleaseNotes { get; set; }
        }

        // Header and update banner
        internal Border BannerUpdate = new();
        /// <summary>
        /// Field initializers run before any constructor body or instance method, so every field in
        /// this file already holds a control when InitializeComponent attaches handlers to it. Only
        /// the apply and dismiss buttons of this banner get events.
        /// </summary>
        internal TextBlock TxtUpdateMsg = new();
        internal Button BtnApplyUpdate = new();
        internal Button BtnDismissUpdate = new();
        internal TextBlock TxtHeaderAppVersion = new();
        internal Border BadgeServer = new();
        internal TextBlock TxtServerStatus = new();
        internal Button BtnModeMock = new();
        internal Button BtnModeReal = new();
        internal TextBlock TxtAccountNo = new();
        /// <summary>
        /// A Border has no Click event, so BadgeUserTier and BadgeLicenseDays are made clickable
        /// through MouseLeftButtonDown. Both are wired to the same
        /// BadgeLicenseDays_MouseLeftButtonDown handler, so pressing either badge has the same
        /// effect.
        /// </summary>
        internal Border BadgeUserTier = new();
        internal TextBlock TxtUserTierIcon = new();
        internal TextBlock TxtUserTierText = new();
        internal Border BadgeLicenseDays = new();
        internal TextBlock TxtLicenseIcon = new();
        internal TextBlock TxtLicenseDays = new();
        internal Border BadgeBotStatus = new();
        internal TextBlock TxtBotStatus = new();
        internal Button BtnStartBot = new();
        internal Button BtnStopBot = new();
        internal Button BtnOpenChangelog = new();
        internal Button BtnOpenAnalytics = new();
        internal Button BtnOpenApiVault = new();
        internal Button BtnOpenNotifications = new();
        internal Border BadgeNotifCount = new();
        internal TextBlock TxtUnreadNotifBadge = new();
        internal Button BtnOpenSettings = new();
        internal Button BtnRefresh = new();
        internal Button BtnExitApp = new();

        // Account summary
        internal TextBlock TxtTotalAssets = new();
        /// <summary>
        /// InitializeComponent subscribes no events on the account summary TextBlocks, so they
        /// change only when other code writes their Text.
        /// </summary>
        internal TextBlock TxtDeposit = new();
        internal TextBlock TxtTotalEval = new();
        internal TextBlock TxtTotalProfit = new();

        // Watchlist
        internal TextBlock TxtWatchlistHeader = new();
        internal TextBox TxtSearch = new();
        /// <summary>
        /// All five filter buttons share BtnFilterWatchlist_Click, so that handler must work out
        /// the chosen filter from its sender. Adding a filter button takes both a field here and a
        /// matching subscription in InitializeComponent.
        /// </summary>
        internal Button BtnFilterAll = new();
        internal Button BtnFilterLeaders = new();
        internal Button BtnFilterGainers = new();
        internal Button BtnFilterLosers = new();
        internal Button BtnFilterVolume = new();
        internal DataGrid GridWatchlist = new();
        internal Button BtnHeaderChangeRate = new();

        // Selected stock and chart
        internal TextBlock TxtSelectedName = new();
        internal TextBlock TxtSelectedCode = new();
        internal TextBlock TxtSelectedPrice = new();
        internal TextBlock TxtSelectedChange = new();
        /// <summary>
        /// The four timeframe buttons share BtnTf_Click in the same way, so the handler decides the
        /// timeframe from its sender, not from separate methods.
        /// </summary>
        internal Button BtnTf1m = new();
        internal Button BtnTf5m = new();
        internal Button BtnTf10m = new();
        internal Button BtnTf1d = new();
        internal Button BtnToggleNews = new();
        internal Border PanelNews = new();
        internal ListBox ListStockNews = new();
        /// <summary>
        /// ChartCanvas receives SizeChanged, MouseMove, MouseLeave and MouseWheel. The crosshair
        /// lines and the hover tooltip fields after it get no events of their own in
        /// InitializeComponent.
        /// </summary>
        internal Canvas ChartCanvas = new();
        internal Line ChartCrosshairV = new();
        internal Line ChartCrosshairH = new();
        internal Border ChartHoverTooltip = new();
        internal TextBlock TxtTooltipDate = new();
        internal TextBlock TxtTooltipOpen = new();
        internal TextBlock TxtTooltipHigh = new();
        internal TextBlock TxtTooltipLow = new();
        internal TextBlock TxtTooltipClose = new();
        internal TextBlock TxtTooltipVolume = new();
        internal TextBlock TxtTooltipValue = new();
        internal ListBox ListLogs = new();

        // AI decision and flow
        internal Border PanelAiDecision = new();
        internal Border BadgeAiDecisionPlan = new();
        internal TextBlock TxtAiDecisionPlanBadge = new();
        internal TextBlock TxtAiDecisionDetail = new();
        internal TextBlock TxtAiDecisionAction = new();
        internal Border BadgeFlowStatus = new();
        internal TextBlock TxtFlowStatus = new();
        internal Button BtnOpenFlowModal = new();
        internal Border BadgeAiSignal = new();
        internal TextBlock TxtAiSignal = new();
        internal TextBlock TxtRsi = new();
        internal TextBlock TxtInstFlow = new();
        internal TextBlock TxtTargetPrice = new();
        internal ProgressBar ProgressPower = new();
        internal TextBlock TxtPower = new();
        internal ItemsControl ListAiReasons = new();
        /// <summary>
        /// GridHoldings has a SelectionChanged subscription of its own, separate from
        /// GridWatchlist's, so picking a row in either grid runs a different handler.
        /// </summary>
        internal DataGrid GridHoldings = new();
        internal TextBlock TxtHogaPower = new();
        internal ItemsControl ListHogaRows = new();

        // Order panel
        internal Button BtnOrderTabBuy = new();
        internal Button BtnOrderTabSell = new();
        internal Button BtnOrderTabHoldings = new();
        internal TextBlock TxtHoldingStatus = new();
        internal Grid PanelOrderBuy = new();
        internal Button BtnBuyTypeMarket = new();
        internal Button BtnBuyTypeLimit = new();
        internal Button BtnBuyPriceMinus = new();
        internal Button BtnBuyPricePlus = new();
        /// <summary>
        /// TxtBuyPrice, TxtOrderQty, TxtSellPrice and TxtSellQty all feed
        /// TxtOrderInput_TextChanged. A WPF TextBox raises TextChanged on every keystroke and also
        /// when Text is assigned from code, so that handler runs often and must cope with partial
        /// or empty input.
        /// </summary>
        internal TextBox TxtBuyPrice = new();
        internal Button BtnBuyQtyMinus = new();
        internal Button BtnBuyQtyPlus = new();
        internal TextBox TxtOrderQty = new();
        /// <summary>
        /// The four quick-add quantity buttons share BtnQtyAdd_Click, which has to tell them apart
        /// by sender.
        /// </summary>
        internal Button BtnQtyAdd1 = new();
        internal Button BtnQtyAdd2 = new();
        internal Button BtnQtyAdd3 = new();
        internal Button BtnQtyAdd4 = new();
        internal TextBlock TxtBuyEstTotal = new();
        internal TextBlock TxtBuyAvailCash = new();
        internal TextBlock TxtBuyRemainCash = new();
        internal Button BtnManualBuy = new();
        internal Grid PanelOrderSell = new();
        internal Button BtnSellTypeMarket = new();
        internal Button BtnSellTypeLimit = new();
        internal Button BtnSellPriceMinus = new();
        internal Button BtnSellPricePlus = new();
        internal TextBox TxtSellPrice = new();
        internal Button BtnSellQtyMinus = new();
        internal Button BtnSellQtyPlus = new();
        internal TextBox TxtSellQty = new();
        /// <summary>
        /// Both sell-quantity shortcut buttons share BtnSellQtyShortcut_Click, just as the buy and
        /// sell type and price/quantity +/- pairs each share one handler.
        /// </summary>
        internal Button BtnSellQtyShortcut1 = new();
        internal Button BtnSellQtyShortcut2 = new();
        internal TextBlock TxtSellEstTotal = new();
        internal TextBlock TxtSellAvgBuy = new();
        internal TextBlock TxtSellEstPnl = new();
        internal Button BtnManualSell = new();
        internal Grid PanelOrderHoldings = new();
        internal Button BtnSellAll = new();
        internal TextBlock TxtHoldingsTabInfo = new();
        internal TextBlock TxtHoldingsTabDetail = new();

        // Flow analysis modal
        internal Grid ModalFlowAnalysis = new();
        internal TextBlock TxtFlowModalTitle = new();
        /// <summary>
        /// The header close button and BtnCloseFlowModalFooter are both wired to
        /// BtnCloseFlowModal_Click, so either way of leaving the flow modal does the same thing.
        /// </summary>
        internal Button BtnCloseFlowModal = new();
        internal TextBlock TxtModalForeignRatio = new();
        internal TextBlock TxtModalForeign5d = new();
        internal TextBlock TxtModalOrgan5d = new();
        internal TextBlock TxtModalSummaryBadge = new();
        /// <summary>
        /// CanvasFlowBarChart subscribes to SizeChanged, so its handler runs whenever the canvas is
        /// resized, including the first time the canvas gets a size.
        /// </summary>
        internal Canvas CanvasFlowBarChart = new();
        internal DataGrid GridFlowHistory = new();
        internal Button BtnCloseFlowModalFooter = new();

        // Trade analytics modal
        internal Grid ModalTradeAnalytics = new();
        internal Border BadgeAnalyticsMode = new();
        internal TextBlock TxtAnalyticsMode = new();
        internal Button BtnRefreshAnalytics = new();
        internal Button BtnExportCsv = new();
        internal Button BtnResetTrades = new();
        internal Button BtnCloseAnalytics = new();
        internal TextBlock TxtStatTotalProfit = new();
        internal TextBlock TxtStatTotalProfitRate = new();
        internal TextBlock TxtStatWinLossCount = new();
        internal TextBlock TxtStatWinRate = new();
        internal ProgressBar ProgressStatWinRate = new();
        internal TextBlock TxtStatProfitFactor = new();
        internal TextBlock TxtStatAvgWinLoss = new();
        internal TextBlock TxtStatBestTrade = new();
        internal TextBlock TxtStatWorstTrade = new();
        /// <summary>
        /// BtnViewJournal and BtnViewDaily share BtnViewMode_Click. The two grids and their borders
        /// below get no events, so switching between them is left to that handler.
        /// </summary>
        internal Button BtnViewJournal = new();
        internal Button BtnViewDaily = new();
        internal StackPanel PanelStatPeriod = new();
        /// <summary>
        /// The four period buttons share BtnStatPeriod_Click, and the three type buttons further
        /// down share BtnStatType_Click. Each handler picks its option from the sender.
        /// </summary>
        internal Button BtnStatPeriodAll = new();
        internal Button BtnStatPeriodToday = new();
        internal Button BtnStatPeriod7D = new();
        internal Button BtnStatPeriod30D = new();
        internal StackPanel PanelStatType = new();
        internal Button BtnStatTypeAll = new();
        internal Button BtnStatTypeWin = new();
        internal Button BtnStatTypeLoss = new();
        internal Border BorderGridJournal = new();
        internal DataGrid GridTradeJournal = new();
        internal Border BorderGridDaily = new();
        internal DataGrid GridDailyBreakdown = new();

        // Settings modal
        internal Grid ModalSettings = new();
        /// <summary>
        /// BtnCloseSettings and BtnCancelSettings are both wired to BtnCloseSettings_Click, so
        /// cancel works exactly like the header close and never goes through BtnSaveSettings_Click.
        /// </summary>
        internal Button BtnCloseSettings = new();
        internal Border BadgeSettingsLicenseState = new();
        internal TextBlock TxtSettingsLicenseBadge = new();
        internal TextBlock TxtSettingsUsername = new();
        internal TextBlock TxtSettingsRemainingDays = new();
        internal TextBlock TxtSettingsValidUntil = new();
        internal Border BadgeTierCardBasic = new();
        internal Border BadgeTierCardPro = new();
        internal Border BadgeTierCardAdmin = new();
        internal TextBlock TxtSettingsLicenseKey = new();
        internal Button BtnCopyLicenseKey = new();
        internal ComboBox ComboTradingStyle = new();
        internal TextBox TxtSetAllocPct = new();
        internal TextBox TxtSetMaxHoldings = new();
        internal TextBox TxtSetMinCashBuffer = new();
        internal TextBox TxtSetFirstTp = new();
        internal TextBox TxtSetTrailingCb = new();
        internal TextBox TxtSetStopLoss = new();
        internal CheckBox ChkSetInstitutionalFilter = new();
        internal CheckBox ChkSetSectorLeader = new();
        /// <summary>
        /// ChkSetExecutionPower wires both Checked and Unchecked to ChkSetExecutionPower_Changed,
        /// so the handler runs on either change and has to read IsChecked. These events also fire
        /// when IsChecked is set from code.
        /// </summary>
        internal CheckBox ChkSetExecutionPower = new();
        internal TextBlock TxtSetMinPower = new();
        /// <summary>
        /// Slider.ValueChanged fires for every intermediate value while the thumb is dragged, not
        /// only once when the drag ends.
        /// </summary>
        internal Slider SliderMinPower = new();
        internal CheckBox ChkSetSmartOvernight = new();
        internal RadioButton RadioOvernightSell = new();
        internal RadioButton RadioOvernightHold = new();
        internal CheckBox ChkSetPyramiding = new();
        internal CheckBox ChkSetMarketClose = new();
        internal TextBox TxtSetInterval = new();
        internal CheckBox ChkSetTelegram = new();
        /// <summary>
        /// The settings modal and the API vault each have a Telegram help button, and both go to
        /// the same BtnTelegramHelp_Click.
        /// </summary>
        internal Button BtnTelegramHelpSettings = new();
        internal CheckBox ChkRunInBackgroundOnClose = new();
        internal Border BorderStandaloneDaemon = new();
        internal Border BadgeDaemonProOnly = new();
        internal CheckBox ChkEnableStandaloneDaemon = new();
        internal Button BtnSaveSettings = new();
        internal Button BtnCancelSettings = new();

        // Update prompt modal
        internal Grid ModalUpdatePrompt = new();
        /// <summary>
        /// BtnDismissUpdateModal and BtnLaterUpdateModal both run BtnDismissUpdateModal_Click. Only
        /// BtnModalUpdateNow starts the update path.
        /// </summary>
        internal Button BtnDismissUpdateModal = new();
        internal TextBlock TxtModalVersionCurrent = new();
        internal TextBlock TxtModalVersionNew = new();
        internal TextBlock TxtModalReleaseNotes = new();
        internal StackPanel PanelUpdateProgress = new();
        internal TextBlock TxtModalUpdateStatus = new();
        internal Grid PanelUpdateActions = new();
        internal Button BtnModalUpdateNow = new();
        internal Button BtnLaterUpdateModal = new();

        // Changelog modal
        internal Grid ModalChangelog = new();
        internal TextBlock TxtChangelogCurrentVer = new();
        /// <summary>
        /// The header and footer close buttons of the changelog share BtnCloseChangelog_Click.
        /// </summary>
        internal Button BtnCloseChangelog = new();
        internal Button BtnCloseChangelogFooter = new();
        internal ItemsControl ItemsChangelog = new();

        // API vault modal
        internal Grid ModalApiSetup = new();
        /// <summary>
        /// BtnCloseApiVault and BtnCancelApiVault both run BtnCloseApiVault_Click, so cancelling
        /// the vault does not go through BtnSaveVault_Click.
        /// </summary>
        internal Button BtnCloseApiVault = new();
        internal Button BtnSaveVault = new();
        internal Button BtnCancelApiVault = new();
        internal Button BtnOpenKiwoomWeb = new();
        internal TextBox TxtPublicIp = new();
        internal Button BtnCopyIp = new();
        internal TextBox TxtVaultMockAcc = new();
        internal TextBox TxtVaultMockKey = new();
        /// <summary>
        /// A PasswordBox keeps its text in the Password property, which is not a dependency
        /// property and cannot be data-bound, so code must read the mock and real secrets directly
        /// from these controls.
        /// </summary>
        internal PasswordBox TxtVaultMockSecret = new();
        internal TextBox TxtVaultRealAcc = new();
        internal TextBox TxtVaultRealKey = new();
        internal PasswordBox TxtVaultRealSecret = new();
        internal Button BtnTelegramHelpVault = new();
        internal TextBox TxtVaultTgToken = new();
        internal TextBox TxtVaultTgChatId = new();
        internal Button BtnDetectChatId = new();
        internal Button BtnSendTelegramTest = new();
        internal TextBlock TxtTelegramTestResult = new();

        // Login modal
        internal Grid ModalClientLogin = new();
        internal Border BadgeAuthServerPing = new();
        internal Ellipse DotAuthServerPing = new();
        internal TextBlock TxtAuthServerPing = new();
        internal Button BtnTabLogin = new();
        internal Button BtnTabRegister = new();
        internal TextBox TxtLoginUsername = new();
        internal Button BtnCheckUsername = new();
        internal TextBlock TxtUsernameFeedback = new();
        /// <summary>
        /// PasswordBox raises PasswordChanged instead of TextChanged. That is why the login
        /// password and the register confirmation each subscribe their own PasswordChanged handler,
        /// while the register name and username boxes get no change events.
        /// </summary>
        internal PasswordBox TxtLoginPassword = new();
        internal StackPanel PanelRegisterPasswordConfirm = new();
        internal PasswordBox TxtRegisterPasswordConfirm = new();
        internal TextBlock TxtPasswordConfirmFeedback = new();
        internal StackPanel PanelRegisterName = new();
        internal TextBox TxtRegisterName = new();
        internal CheckBox ChkRememberLogin = new();
        internal TextBlock TxtLoginError = new();
        internal Button BtnSubmitAuth = new();

        // Telegram help modal
        internal Grid ModalTelegramHelp = new();
        internal Button BtnCloseTelegramHelp = new();
        /// <summary>
        /// Both Telegram help close buttons share BtnCloseTelegramHelp_Click.
        /// </summary>
        internal Button BtnCloseTelegramHelpFooter = new();

        // Notifications modal
        internal Grid ModalNotifications = new();
        /// <summary>
        /// BtnMarkAllNotifRead has its own handler, while the two close buttons share
        /// BtnCloseNotifications_Click. PanelNotificationCards and TxtNoNotifications get no
        /// events.
        /// </summary>
        internal Button BtnMarkAllNotifRead = new();
        internal Button BtnCloseNotifications = new();
        internal Button BtnCloseNotificationsFooter = new();
        internal StackPanel PanelNotificationCards = new();
        internal TextBlock TxtNoNotifications = new();

        // Device conflict modal
        internal Grid ModalDeviceConflict = new();
        internal TextBlock TxtDeviceConflictMsg = new();
        /// <summary>
        /// Confirm and cancel for the device takeover go to separate handlers,
        /// BtnConfirmTakeover_Click and BtnCancelTakeover_Click.
        /// </summary>
        internal Button BtnConfirmTakeover = new();
        internal Button BtnCancelTakeover = new();

        // Splash overlay
        internal Grid SplashLoadingOverlay = new();
        /// <summary>
        /// The splash overlay's progress bar and status text get no events, so only code that
        /// writes their Value and Text changes them.
        /// </summary>
        internal ProgressBar ProgressSplash = new();
        internal TextBlock TxtSplashStatus = new();

        /// <summary>
        /// Only subscribes handlers; it creates no controls and sets no properties. Because +=
        /// appends to an event's invocation list, calling this more than once would subscribe every
        /// handler again, and each click would then run its handler once per call.
        /// </summary>
        public void InitializeComponent()
        {
            BtnApplyUpdate.Click += BtnApplyUpdate_Click;
            BtnDismissUpdate.Click += BtnDismissUpdate_Click;
            BtnModeMock.Click += BtnModeMock_Click;
            BtnModeReal.Click += BtnModeReal_Click;
            BadgeUserTier.MouseLeftButtonDown += BadgeLicenseDays_MouseLeftButtonDown;
            BadgeLicenseDays.MouseLeftButtonDown += BadgeLicenseDays_MouseLeftButtonDown;
            BtnStartBot.Click += BtnStartBot_Click;
            BtnStopBot.Click += BtnStopBot_Click;
            BtnOpenChangelog.Click += BtnOpenChangelog_Click;
            BtnOpenAnalytics.Click += BtnOpenAnalytics_Click;
            BtnOpenApiVault.Click += BtnOpenApiVault_Click;
            BtnOpenNotifications.Click += BtnOpenNotifications_Click;
            BtnOpenSettings.Click += BtnOpenSettings_Click;
            BtnRefresh.Click += BtnRefresh_Click;
            BtnExitApp.Click += BtnExitApp_Click;

            TxtSearch.TextChanged += TxtSearch_TextChanged;
            BtnFilterAll.Click += BtnFilterWatchlist_Click;
            BtnFilterLeaders.Click += BtnFilterWatchlist_Click;
            BtnFilterGainers.Click += BtnFilterWatchlist_Click;
            BtnFilterLosers.Click += BtnFilterWatchlist_Click;
            BtnFilterVolume.Click += BtnFilterWatchlist_Click;
            GridWatchlist.SelectionChanged += GridWatchlist_SelectionChanged;
            BtnHeaderChangeRate.Click += BtnHeaderChangeRate_Click;

            BtnTf1m.Click += BtnTf_Click;
            BtnTf5m.Click += BtnTf_Click;
            BtnTf10m.Click += BtnTf_Click;
            BtnTf1d.Click += BtnTf_Click;
            BtnToggleNews.Click += BtnToggleNews_Click;
            ListStockNews.SelectionChanged += ListStockNews_SelectionChanged;
            ChartCanvas.SizeChanged += ChartCanvas_SizeChanged;
            ChartCanvas.MouseMove += ChartCanvas_MouseMove;
            ChartCanvas.MouseLeave += ChartCanvas_MouseLeave;
            ChartCanvas.MouseWheel += ChartCanvas_MouseWheel;

            BtnOpenFlowModal.Click += BtnOpenFlowModal_Click;
            GridHoldings.SelectionChanged += GridHoldings_SelectionChanged;

            BtnOrderTabBuy.Click += BtnOrderTab_Click;
            BtnOrderTabSell.Click += BtnOrderTab_Click;
            BtnOrderTabHoldings.Click += BtnOrderTab_Click;
            BtnBuyTypeMarket.Click += BtnBuyType_Click;
            BtnBuyTypeLimit.Click += BtnBuyType_Click;
            BtnBuyPriceMinus.Click += BtnBuyPriceAdjust_Click;
            BtnBuyPricePlus.Click += BtnBuyPriceAdjust_Click;
            TxtBuyPrice.TextChanged += TxtOrderInput_TextChanged;
            BtnBuyQtyMinus.Click += BtnBuyQtyAdjust_Click;
            BtnBuyQtyPlus.Click += BtnBuyQtyAdjust_Click;
            TxtOrderQty.TextChanged += TxtOrderInput_TextChanged;
            BtnQtyAdd1.Click += BtnQtyAdd_Click;
            BtnQtyAdd2.Click += BtnQtyAdd_Click;
            BtnQtyAdd3.Click += BtnQtyAdd_Click;
            BtnQtyAdd4.Click += BtnQtyAdd_Click;
            BtnManualBuy.Click += BtnManualBuy_Click;
            BtnSellTypeMarket.Click += BtnSellType_Click;
            BtnSellTypeLimit.Click += BtnSellType_Click;
            BtnSellPriceMinus.Click += BtnSellPriceAdjust_Click;
            BtnSellPricePlus.Click += BtnSellPriceAdjust_Click;
            TxtSellPrice.TextChanged += TxtOrderInput_TextChanged;
            BtnSellQtyMinus.Click += BtnSellQtyAdjust_Click;
            BtnSellQtyPlus.Click += BtnSellQtyAdjust_Click;
            TxtSellQty.TextChanged += TxtOrderInput_TextChanged;
            BtnSellQtyShortcut1.Click += BtnSellQtyShortcut_Click;
            BtnSellQtyShortcut2.Click += BtnSellQtyShortcut_Click;
            BtnManualSell.Click += BtnManualSell_Click;
            BtnSellAll.Click += BtnSellAll_Click;

            BtnCloseFlowModal.Click += BtnCloseFlowModal_Click;
            CanvasFlowBarChart.SizeChanged += CanvasFlowBarChart_SizeChanged;
            BtnCloseFlowModalFooter.Click += BtnCloseFlowModal_Click;

            BtnRefreshAnalytics.Click += BtnRefreshAnalytics_Click;
            BtnExportCsv.Click += BtnExportCsv_Click;
            BtnResetTrades.Click += BtnResetTrades_Click;
            BtnCloseAnalytics.Click += BtnCloseAnalytics_Click;
            BtnViewJournal.Click += BtnViewMode_Click;
            BtnViewDaily.Click += BtnViewMode_Click;
            BtnStatPeriodAll.Click += BtnStatPeriod_Click;
            BtnStatPeriodToday.Click += BtnStatPeriod_Click;
            BtnStatPeriod7D.Click += BtnStatPeriod_Click;
            BtnStatPeriod30D.Click += BtnStatPeriod_Click;
            BtnStatTypeAll.Click += BtnStatType_Click;
            BtnStatTypeWin.Click += BtnStatType_Click;
            BtnStatTypeLoss.Click += BtnStatType_Click;

            BtnCloseSettings.Click += BtnCloseSettings_Click;
            BtnCopyLicenseKey.Click += BtnCopyLicenseKey_Click;
            ChkSetExecutionPower.Unchecked += ChkSetExecutionPower_Changed;
            ChkSetExecutionPower.Checked += ChkSetExecutionPower_Changed;
            SliderMinPower.ValueChanged += SliderMinPower_ValueChanged;
            BtnTelegramHelpSettings.Click += BtnTelegramHelp_Click;
            BtnSaveSettings.Click += BtnSaveSettings_Click;
            BtnCancelSettings.Click += BtnCloseSettings_Click;

            BtnDismissUpdateModal.Click += BtnDismissUpdateModal_Click;
            BtnModalUpdateNow.Click += BtnModalUpdateNow_Click;
            BtnLaterUpdateModal.Click += BtnDismissUpdateModal_Click;

            BtnCloseChangelog.Click += BtnCloseChangelog_Click;
            BtnCloseChangelogFooter.Click += BtnCloseChangelog_Click;

            BtnCloseApiVault.Click += BtnCloseApiVault_Click;
            BtnSaveVault.Click += BtnSaveVault_Click;
            BtnCancelApiVault.Click += BtnCloseApiVault_Click;
            BtnOpenKiwoomWeb.Click += BtnOpenKiwoomWeb_Click;
            BtnCopyIp.Click += BtnCopyIp_Click;
            BtnTelegramHelpVault.Click += BtnTelegramHelp_Click;
            BtnDetectChatId.Click += BtnDetectChatId_Click;
            BtnSendTelegramTest.Click += BtnSendTelegramTest_Click;

            BtnTabLogin.Click += BtnTabLogin_Click;
            BtnTabRegister.Click += BtnTabRegister_Click;
            BtnCheckUsername.Click += BtnCheckUsername_Click;
            TxtLoginPassword.PasswordChanged += TxtLoginPassword_PasswordChanged;
            TxtRegisterPasswordConfirm.PasswordChanged += TxtRegisterPasswordConfirm_PasswordChanged;
            BtnSubmitAuth.Click += BtnSubmitAuth_Click;

            BtnCloseTelegramHelp.Click += BtnCloseTelegramHelp_Click;
            BtnCloseTelegramHelpFooter.Click += BtnCloseTelegramHelp_Click;

            BtnMarkAllNotifRead.Click += BtnMarkAllNotifRead_Click;
            BtnCloseNotifications.Click += BtnCloseNotifications_Click;
            BtnCloseNotificationsFooter.Click += BtnCloseNotifications_Click;

            BtnConfirmTakeover.Click += BtnConfirmTakeover_Click;
            BtnCancelTakeover.Click += BtnCancelTakeover_Click;
        }
    }
}
