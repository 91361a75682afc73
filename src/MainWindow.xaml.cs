/*
 * Runs the main window's lifecycle. On load it shows a splash overlay, waits for the backend
 * health check, does one forced data refresh and only then starts the 1.5‑second refresh timer. It
 * then checks authentication, shows the changelog after an update, and checks for updates. Closing
 * either hides the window to the tray or runs a one-time exit. The exit stops the timers, sends a
 * logout, and unless a PRO or ADMIN user enabled the standalone daemon, stops the bot, requests
 * server shutdown and kills the Python processes it matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using System.IO.Compression;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Attribute id passed to DwmSetWindowAttribute; OnSourceInitialized sends the value 1 to
        /// turn the immersive dark mode setting on for this window.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        /// <summary>
        /// Runs once the native window handle exists, which WindowInteropHelper.Handle needs, so
        /// the attribute cannot be set earlier in the constructor. The HRESULT return value is
        /// ignored and any interop exception is swallowed, so the window still opens.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                int useImmersiveDarkMode = 1;
                DwmSetWindowAttribute(helper.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersiveDarkMode, sizeof(int));
            }
            catch { }
        }
        /// <summary>
        /// Single client shared by every backend call here: health, logout, bot control and server
        /// shutdown.
        /// </summary>
        private readonly ApiService _api;
        private readonly DispatcherTimer _timer;
        private bool _isBotRunning = false;

        private string _selectedCode = "005930";
        private string _selectedTimeframe = "5m";
        private string _currentMode = "MOCK";
        private List<StockQuote> _currentWatchlist = new List<StockQuote>();
        private string _currentFilterTag = "DEFAULT";
        private List<HoldingItem> _currentHoldings = new List<HoldingItem>();
        private List<FlowHistoryRecord> _currentFlowHistory = new List<FlowHistoryRecord>();
        private readonly HashSet<string> _seenLogKeys = new HashSet<string>();
        /// <summary>
        /// Three-state cycle kept as 0, 1 or 2 as the inline note lists.
        /// </summary>
        private int _changeRateSortCycle = 0; // 0: Default, 1: Descending, 2: Ascending
        private Process? _pythonBackendProcess;
        private readonly Dictionary<string, (DateTime UpdatedAt, List<CandleItem> Candles)> _uiCandleCache = new Dictionary<string, (DateTime, List<CandleItem>)>();
        private bool _isRefreshing = false;

        /// <summary>
        /// ExitApplication sends a logout only when both this and _currentSessionToken are
        /// non-empty.
        /// </summary>
        private string _currentUsername = ""; // 계정 미상 시 기본 DB 폴백
        private string _currentSessionToken = "";
        private string _pendingConflictUsername = "";
        private string _pendingConflictPassword = "";
        /// <summary>
        /// True makes closing the window hide it to the tray instead of exiting; false sends
        /// closing straight to ExitApplication.
        /// </summary>
        private bool _runInBackgroundOnClose = true;
        private DispatcherTimer? _heartbeatTimer;
        private List<CandleItem> _cachedCandles = new List<CandleItem>();
        private int _visibleCandleCount = 40;

        private string _activeOrderTab = "BUY";
        private string _buyOrderType = "MARKET";
        private string _sellOrderType = "MARKET";

        private DispatcherTimer? _updateTimer;
        private string _remoteDownloadUrl = "https://releases.example/KiwoomAutoTrader/archive/refs/heads/main.zip";
        private string _remoteVersion = "1.0.0";
        private const string CURRENT_APP_VERSION = "1.0.45";
        private const string VERSION_CHECK_URL = "https://updates.example/api/version";
        /// <summary>
        /// Set by ExitApplication so the Closing handler lets the real close go through instead of
        /// hiding to the tray again.
        /// </summary>
        private bool _isForceExiting = false;
        private TrayIconHelper? _trayIcon;

        private int _refreshTick = 0;
        private int _universeSize = 0;
        private const int WatchlistReloadEveryTicks = 20;
        /// <summary>
        /// Makes ExitApplication run only once, even though the button, Closing, Closed and
        /// Application.Shutdown can all reach it.
        /// </summary>
        private bool _hasExited = false;
        private bool _isPreWarming = false;
        private TradeAnalyticsResponse? _analyticsData;
        private string _statPeriod = "ALL";
        private string _statType = "ALL";
        private string _statViewMode = "JOURNAL";

        private bool _isRegisterMode = false;
        private AuthResponse? _currentUserAuth = null;
        private string _sessionFile = "";
        private string _currentUserTier = "ADMIN"; // 웹 DB 로그인 캐시 (기본값: ADMIN)
        /// <summary>
        /// Only keeps the backend alive on exit when the tier is also PRO or ADMIN.
        /// </summary>
        private bool _enableStandaloneDaemon = false;
        private bool _isUsernameDuplicateChecked = false;
        private string _checkedUsername = "";

        /// <summary>
        /// InitializeComponent must run before BuildLayout so the XAML elements exist. The update
        /// timer starts at once, while the refresh timer is only created here and is started by
        /// MainWindow_Loaded after the backend check.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            BuildLayout();

            _api = new ApiService();
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(1500);
            // DispatcherTimer does not wait for an async handler, so a refresh that takes longer
            // than 1.5 s can overlap the next tick. Notifications start after the refresh finishes
            // but are not awaited.
            _timer.Tick += async (s, e) => {
                await RefreshDataAsync();
                _ = RefreshNotificationsAsync(); // 미확인 알림 배지 및 변동 팝업 연동
            };

            // 라이선스 서버 하트비트 (5초 간격)
            _heartbeatTimer = new DispatcherTimer();
            _heartbeatTimer.Interval = TimeSpan.FromSeconds(5);
            _heartbeatTimer.Tick += async (s, e) => {
                await DoHeartbeatCheckAsync();
            };

            // 최신 업데이트 버전 확인 타이머 (20초 간격 정기 체크)
            _updateTimer = new DispatcherTimer();
            _updateTimer.Interval = TimeSpan.FromSeconds(20);
            _updateTimer.Tick += async (s, e) => await CheckForUpdatesAsync();
            _updateTimer.Start();

            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
            this.Closed += MainWindow_Closed;
        }

        private void InitSystemTray()
        {
            try
            {
                if (_trayIcon == null)
                {
                    // Created only once. The double-click callback is marshalled to the UI thread
                    // before the window is restored.
                    _trayIcon = new TrayIconHelper(this, 1001);
                    _trayIcon.DoubleClick += () => Dispatcher.Invoke(RestoreFromTray);
                }
            }
            catch { }
        }

        private void RestoreFromTray()
        {
            // Invoke makes this safe to call from the tray callback as well as from the UI thread.
            Dispatcher.Invoke(() =>
            {
                this.Show();
                this.ShowInTaskbar = true;
                this.Visibility = Visibility.Visible;

                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }

                // 핵심: 창을 전면(z-index 최상단)으로 강제 끌어올림
                this.Topmost = true;
                this.Topmost = false;
                this.Focus();
                this.Activate();

                // The icon is hidden while the window is visible; the next close-to-tray shows it
                // again.
                _trayIcon?.Hide();
            });
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isForceExiting)
                return;

            // Cancelling the close keeps the process and timers alive while the window is hidden;
            // the tray icon is created lazily if startup did not create it.
            if (_runInBackgroundOnClose)
            {
                e.Cancel = true;
                this.Hide();

                if (_trayIcon == null)
                    InitSystemTray();

                _trayIcon?.Show(
                    "KiwoomAutoTrader (자동매매 가동 중)",
                    "KiwoomAutoTrader",
                    "프로그램이 시스템 트레이(백그라운드)에서 계속 실행 중입니다."
                );
            }
            else
            {
                ExitApplication(true);
            }
        }

        private void BtnExitApp_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show("키움 자동매매 프로그램과 백엔드 엔진을 완전히 종료하시겠습니까?\n(진행 중인 자동매매 감시 및 프로세스가 완전히 정리됩니다)",
                "프로그램 완전 종료", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                ExitApplication(true);
            }
        }

        private void ExitApplication(bool force = true)
        {
            // Shutdown closes the window, so Closing returns early because of _isForceExiting, and
            // the Closed handler's call stops here.
            if (_hasExited) return;
            _hasExited = true;
            _isForceExiting = true;

            _timer?.Stop();
            _heartbeatTimer?.Stop();
            _updateTimer?.Stop();

            if (_trayIcon != null)
            {
                _trayIcon.Hide();
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            // 1. 로그아웃 서버 통보
            try
            {
                if (!string.IsNullOrEmpty(_currentUsername) && !string.IsNullOrEmpty(_currentSessionToken))
                {
                    // Fire-and-forget, so exit does not wait for the server. The catch only covers
                    // exceptions thrown before the task is returned.
                    _ = _api.LogoutAuthAsync(_currentUsername, _currentSessionToken);
                }
            }
            catch { }

            // PRO/ADMIN 등급에서 독립 대몬 실행을 켠 경우에는 백엔드 엔진을 종료하지 않고 유지합니다.
            bool isProTier = _currentUserTier == "PRO" || _currentUserTier == "ADMIN";
            // Example: tier "FREE" with the daemon enabled still shuts the backend down; tier
            // "PRO" or "ADMIN" with the daemon enabled skips this whole block.
            if (!(_enableStandaloneDaemon && isProTier))
            {
                // 2. 대몬 봇 중지 및 FastAPI 서버 셧다운 요청을 비동기로 던지고, UI 지연 없이 즉시 빠르게 종료
                try
                {
                    _ = _api.ControlBotAsync(false);
                    _ = _api.ShutdownServerAsync();
                }
                catch { }

                // 3. 자체 관리 백엔드 프로세스 물리적 Kill
                if (_pythonBackendProcess != null && !_pythonBackendProcess.HasExited)
                {
                    // Kill(true) also terminates the process's child processes.
                    try { _pythonBackendProcess.Kill(true); } catch { }
                }

                // 4. 트리 복제 누락 방지를 위한 독립실행형 python.exe 잔류 프로세스 전수 검열 완전 제거
                try
                {
                    // Matches python and pythonw processes whose executable path contains either
                    // substring, ignoring case. Reading MainModule can throw for some processes,
                    // so each one has its own catch and one failure does not stop the loop.
                    var procs = Process.GetProcessesByName("python").Concat(Process.GetProcessesByName("pythonw"));
                    foreach (var p in procs)
                    {
                        try
                        {
                            string? path = p.MainModule?.FileName;
                            if (!string.IsNullOrEmpty(path) && (path.Contains("KiwoomAutoTrader", StringComparison.OrdinalIgnoreCase) || path.Contains("python_engine", StringComparison.OrdinalIgnoreCase)))
                            {
                                p.Kill(true);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Current is null-checked before Shutdown is called.
            System.Windows.Application.Current?.Shutdown();
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            ExitApplication(true);
        }

        /// <summary>
        /// Async void handler: the steps run in order on the UI thread, and the splash stays
        /// visible until the first forced refresh has finished.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 스플래시 로딩 오버레이 표시 시작
            SplashLoadingOverlay.Visibility = Visibility.Visible;
            TxtSplashStatus.Text = "🚀 AI 백엔드 엔진을 준비하는 중...";

            // 대몬 엔진 및 백엔드 부팅 최우선 보장
            await EnsureBackendRunningAsync();
            TxtSplashStatus.Text = "🔐 보안 금고 및 감시 종목 유니버스 동기화 중...";
            await Task.Delay(200);

            AddLog("⚡ 키움증권 AI 자동매매 프로 트레이더가 정상 가동되었습니다.");

            // Forcing the first refresh before the timer starts fills the UI before periodic ticks
            // begin.
            await RefreshDataAsync(force: true);
            _timer.Start();

            // 로딩 스플래시 오버레이 숨김
            TxtSplashStatus.Text = "✨ AI 자동매매 준비 완료!";
            await Task.Delay(200);
            SplashLoadingOverlay.Visibility = Visibility.Collapsed;

            // 앱 버전 표시
            TxtHeaderAppVersion.Text = $"v{CURRENT_APP_VERSION}";


            await CheckAuthenticationOnStartupAsync();

            // 자동 업데이트 재시작 시 변경사항 자동 기동 모달 팝업
            string flagPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "just_updated.flag");
            // Either the command-line switch or the flag file triggers the changelog. The file is
            // deleted first so the popup appears only once after an update.
            if (Environment.GetCommandLineArgs().Any(a => a == "--just-updated" || a == "-u") || System.IO.File.Exists(flagPath))
            {
                try
                {
                    if (System.IO.File.Exists(flagPath)) System.IO.File.Delete(flagPath);
                }
                catch { }

                await Task.Delay(400);
                BtnOpenChangelog_Click(this, new RoutedEventArgs());
            }

            // Not awaited, and the update timer has been polling since construction anyway.
            _ = CheckForUpdatesAsync();
            InitSystemTray();
        }

        /// <summary>
        /// Makes up to seven health calls: one at once, then six more at 500 ms intervals, adding
        /// about 3 s of delay plus call time. It returns quietly whether or not one succeeds, and
        /// exceptions are swallowed, so startup always goes on.
        /// </summary>
        private async Task EnsureBackendRunningAsync()
        {
            try
            {
                TxtSplashStatus.Text = "⚡ AWS 클라우드 24h AI 매매 엔진(Docker)에 연결하는 중...";

                // 엔진 기동 지연에 대비해 최대 3초간 재시도 핑 진행
                var health = await _api.GetHealthAsync();
                if (health != null) return;

                for (int i = 0; i < 6; i++)
                {
                    await Task.Delay(500);
                    health = await _api.GetHealthAsync();
                    if (health != null) return;
                }
            }
            catch (Exception) { }
        }

    }
}
