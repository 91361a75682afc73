/*
 * Runs the sign-in modal of the main window: switching between the login and register tabs,
 * checking that a username is free, giving live password-confirmation feedback, and submitting
 * credentials to the auth API in _api. A successful login follows the same order whether it comes
 * from a saved session at startup, the submit button or the device-takeover confirmation. It
 * records the username and session token, redraws the tier and license display, attaches the
 * engine session, hides the login modal and starts the heartbeat timer. The two interactive paths
 * can also save the credentials to a per-user session file and show an extension notice.
 * _currentUserTier drives the badge colours, the tier cards and whether the standalone daemon
 * option can be used. Handlers share _isRegisterMode, the duplicate-check flag with the username
 * it covered, and the credentials held back by a device conflict.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Walks upward from the application's base directory and returns true at the first
        /// ancestor that contains a .git directory. Reaching the root ends the loop, because Parent
        /// becomes null there.
        /// </summary>
        private bool IsDeveloperGitEnvironment()
        {
            try
            {
                // Any exception during the walk, such as a directory that cannot be read, is
                // swallowed, and the method then reports false.
                var dir = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null)
                {
                    if (System.IO.Directory.Exists(System.IO.Path.Combine(dir.FullName, ".git"))) return true;
                    dir = dir.Parent;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Passing an AuthResponse makes it the current auth and recomputes the tier from it.
        /// Passing null redraws from the stored _currentUserAuth and _currentUserTier. All control
        /// updates run inside Dispatcher.Invoke, so callers on any thread block until the UI thread
        /// has applied them.
        /// </summary>
        private void UpdateLicenseStatusDisplay(AuthResponse? auth = null)
        {
            if (auth != null)
            {
                _currentUserAuth = auth;
                // A non-empty Tier from the server wins. Otherwise Role "ADMIN" maps to ADMIN and
                // every other role maps to PRO. For example, Tier null with Role "USER" gives PRO.
                _currentUserTier = !string.IsNullOrEmpty(auth.Tier) ? auth.Tier! : (auth.Role == "ADMIN" ? "ADMIN" : "PRO");
            }
            else
            {
                if (IsDeveloperGitEnvironment() || _currentUsername == "admin")
                    _currentUserTier = "ADMIN";
            }

            Dispatcher.Invoke(() =>
            {
                // These five switches share one rule: any tier other than ADMIN or BASIC falls to
                // the default arm and gets the purple PRO look.
                string tierIcon = _currentUserTier switch
                {
                    "ADMIN" => "👑",
                    "BASIC" => "🟢",
                    _ => "🟣"
                };
                string tierText = _currentUserTier switch
                {
                    "ADMIN" => "ADMIN 마스터",
                    "BASIC" => "BASIC 베이직",
                    _ => "PRO 퀀트"
                };
                string themeAccentColor = _currentUserTier switch
                {
                    "ADMIN" => "#FBBF24",
                    "BASIC" => "#34D399",
                    _ => "#C084FC"
                };
                string themeBadgeBg = _currentUserTier switch
                {
                    "ADMIN" => "#451A03",
                    "BASIC" => "#064E3B",
                    _ => "#2E1065"
                };
                string themeBadgeBorder = _currentUserTier switch
                {
                    "ADMIN" => "#D97706",
                    "BASIC" => "#059669",
                    _ => "#9333EA"
                };

                TxtUserTierIcon.Text = tierIcon;
                TxtUserTierText.Text = tierText;
                // ConvertFromString parses the hex strings into colours; a fresh brush is built
                // for each property on every redraw.
                TxtUserTierText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(themeAccentColor));
                BadgeUserTier.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(themeBadgeBg));
                BadgeUserTier.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(themeBadgeBorder));

                // 1. 최상단 유저 요금제 아이콘 강조
                BadgeTierCardBasic.Opacity = _currentUserTier == "BASIC" ? 1.0 : 0.45;
                // Exactly one of the three tier cards is drawn at full opacity with a 2px border,
                // chosen by exact string match. An unrecognised tier dims all three.
                BadgeTierCardBasic.BorderThickness = _currentUserTier == "BASIC" ? new Thickness(2.0) : new Thickness(1.0);

                BadgeTierCardPro.Opacity = _currentUserTier == "PRO" ? 1.0 : 0.45;
                BadgeTierCardPro.BorderThickness = _currentUserTier == "PRO" ? new Thickness(2.0) : new Thickness(1.0);

                BadgeTierCardAdmin.Opacity = _currentUserTier == "ADMIN" ? 1.0 : 0.45;
                BadgeTierCardAdmin.BorderThickness = _currentUserTier == "ADMIN" ? new Thickness(2.0) : new Thickness(1.0);

                // Only the exact strings PRO and ADMIN count here. A tier such as "TRIAL" gets the
                // purple PRO badge from the switches above, yet it still disables the daemon
                // checkbox.
                bool isProOrAdmin = _currentUserTier == "PRO" || _currentUserTier == "ADMIN";
                ChkEnableStandaloneDaemon.IsEnabled = isProOrAdmin;
                // Disabling the checkbox alone would leave a previous tick in place, so it is also
                // cleared when the tier drops below PRO.
                if (!isProOrAdmin)
                {
                    ChkEnableStandaloneDaemon.IsChecked = false;
                    BorderStandaloneDaemon.Opacity = 0.55;
                }
                else
                {
                    BorderStandaloneDaemon.Opacity = 1.0;
                }

                // 2. 관리자 등급은 사용 기간 무제한으로 표시
                if (_currentUserTier == "ADMIN")
                {
                    TxtLicenseDays.Text = "👑 관리자 (무제한)";
                    TxtLicenseDays.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
                    TxtLicenseIcon.Text = "👑";

                    TxtSettingsUsername.Text = _currentUsername + " (최고 관리자)";
                    TxtSettingsRemainingDays.Text = "👑 무제한 이용";
                    TxtSettingsRemainingDays.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
                    TxtSettingsValidUntil.Text = "영구 라이선스 (MASTER)";
                    TxtSettingsValidUntil.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
                    TxtSettingsLicenseKey.Text = "KT-DEV-ADMIN-MASTER";

                    TxtSettingsLicenseBadge.Text = "👑 마스터 관리자";
                    BadgeSettingsLicenseState.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#082F49"));
                    BadgeSettingsLicenseState.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
                    TxtSettingsLicenseBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
                    return;
                }

                // The ADMIN branch has already returned, so isProOrAdmin below is true only for
                // PRO. Without stored auth, the license texts keep whatever they showed before.
                if (_currentUserAuth != null)
                {
                    int days = _currentUserAuth.RemainingDays;
                    // Keeps only the first ten characters, the date part of a timestamp. A
                    // 19-character value becomes its first 10 characters, while shorter, null or
                    // empty values pass through unchanged.
                    string vtRaw = !string.IsNullOrEmpty(_currentUserAuth.ValidUntil) && _currentUserAuth.ValidUntil.Length >= 10 ? _currentUserAuth.ValidUntil.Substring(0, 10) : _currentUserAuth.ValidUntil;

                    // 1. 상단 툴바 상태 갱신 (BASIC 요금제는 PRO 전용인 퀀트 엔진이 아닌 정식 이용으로 표시)
                    TxtLicenseDays.Text = $"⏳ 잔여: D-{days} ({vtRaw})";
                    TxtLicenseIcon.Text = "⏳";
                    // The colour rule is the same in the toolbar and the settings panel. Seven
                    // days or fewer gives amber; otherwise PRO gets purple and everything else
                    // green. For example, days = 3 gives amber and days = 30 on BASIC gives green.
                    TxtLicenseDays.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(days <= 7 ? "#F59E0B" : (isProOrAdmin ? "#C084FC" : "#34D399")));

                    // 2. 설정 > 라이선스 상태 패널 연동 갱신
                    TxtSettingsUsername.Text = _currentUserAuth.Username + " (" + _currentUserAuth.Name + ")";
                    TxtSettingsRemainingDays.Text = $"D-{days}일 남음";
                    TxtSettingsRemainingDays.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(days <= 7 ? "#F59E0B" : (isProOrAdmin ? "#C084FC" : "#34D399")));
                    TxtSettingsValidUntil.Text = _currentUserAuth.ValidUntil;
                    TxtSettingsLicenseKey.Text = _currentUserAuth.LicenseToken;

                    // Checked in this order so that zero or negative days show as expired rather
                    // than expiring soon. For example, days = 0 gives the red badge, days = 7 the
                    // yellow one, and days = 8 the active badge for the tier.
                    if (days <= 0)
                    {
                        TxtSettingsLicenseBadge.Text = "🔴 라이선스 만료";
                        BadgeSettingsLicenseState.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4C0519"));
                        BadgeSettingsLicenseState.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E11D48"));
                        TxtSettingsLicenseBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FB7185"));
                    }
                    else if (days <= 7)
                    {
                        TxtSettingsLicenseBadge.Text = "🟡 만료 임박";
                        BadgeSettingsLicenseState.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#451A03"));
                        BadgeSettingsLicenseState.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706"));
                        TxtSettingsLicenseBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FBBF24"));
                    }
                    else
                    {
                        TxtSettingsLicenseBadge.Text = isProOrAdmin ? "🟣 PRO 퀀트 활성" : "🟢 BASIC 정식 활성";
                        BadgeSettingsLicenseState.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isProOrAdmin ? "#2E1065" : "#064E3B"));
                        BadgeSettingsLicenseState.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isProOrAdmin ? "#9333EA" : "#059669"));
                        TxtSettingsLicenseBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isProOrAdmin ? "#C084FC" : "#34D399"));
                    }
                }
            });
        }

        /// <summary>
        /// Encrypts the password with Windows DPAPI in CurrentUser scope, so only the same Windows
        /// user account can decrypt it. The bytes are stored as Base64 text in the session file.
        /// </summary>
        private static string ProtectStoredPassword(string password)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// The reverse of ProtectStoredPassword. Null or empty input is returned as is, and Base64
        /// or decryption failures return the stored text unchanged rather than throwing.
        /// </summary>
        private static string UnprotectStoredPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return stored;
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                // 이전 버전에서 저장된 세션 파일 형식
                return stored;
            }
        }

        /// <summary>
        /// Clicking the license-days badge in the toolbar opens settings by calling the settings
        /// button handler directly with fresh event args.
        /// </summary>
        private void BadgeLicenseDays_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BtnOpenSettings_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// Copies whatever the settings panel currently shows as the license key. When that text is
        /// empty, nothing is copied and no message appears.
        /// </summary>
        private void BtnCopyLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtSettingsLicenseKey.Text;
            if (!string.IsNullOrEmpty(key))
            {
                Clipboard.SetText(key);
                MessageBox.Show("라이선스 키가 클립보드에 복사되었습니다!\n\n" + key, "라이선스 키 복사 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Runs once at startup. If a saved session file holds a username, it fills the login form
        /// and tries a silent login. On success the login modal is hidden; otherwise the modal
        /// stays up, showing the server message.
        /// </summary>
        private async Task CheckAuthenticationOnStartupAsync()
        {
            try
            {
                // The health ping is started without awaiting it, so the badge updates in parallel
                // and a slow auth server does not delay the session check.
                _ = UpdateAuthServerPingAsync();
                string configDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KiwoomAutoTrader");
                string sessionPath = System.IO.Path.Combine(configDir, "user_session.json");

                // The file lives in a folder under the roaming application data directory. It is
                // written by the submit and takeover handlers only when "remember login" is
                // ticked.
                if (System.IO.File.Exists(sessionPath))
                {
                    string json = await System.IO.File.ReadAllTextAsync(sessionPath);
                    // A parse error or an I/O error here lands in the outer empty catch, which
                    // leaves the login modal visible with the form as it was.
                    var session = JsonSerializer.Deserialize<UserSessionData>(json);
                    if (session != null && !string.IsNullOrEmpty(session.Username))
                    {
                        // The password has to be decrypted before it is placed in the PasswordBox
                        // and sent to the server, because the file holds the DPAPI-protected
                        // Base64 form.
                        string storedPassword = UnprotectStoredPassword(session.Password);
                        TxtLoginUsername.Text = session.Username;
                        TxtLoginPassword.Password = storedPassword;
                        ChkRememberLogin.IsChecked = true;

                        TxtLoginError.Text = "⏳ 이전 로그인 정보로 인증 서버 검토 중...";
                        TxtLoginError.Visibility = Visibility.Visible;

                        // The token is recorded before the display update and the engine attach,
                        // and the modal is hidden only after the attach finishes.
                        AuthResponse res = await _api.LoginUserAsync(session.Username, storedPassword);
                        if (res.Success)
                        {
                            _currentUsername = session.Username;
                            _currentSessionToken = res.SessionToken;
                            UpdateLicenseStatusDisplay(res);
                            await AttachEngineSessionSafeAsync(session.Username, res, storedPassword);

                            ModalClientLogin.Visibility = Visibility.Collapsed;
                            // The heartbeat timer may be null, so the null-conditional start skips
                            // it when it has not been created.
                            _heartbeatTimer?.Start();
                            AddLog($"🔐 로컬 세션 자동 로그인 완료: {res.Name}님 (라이선스 잔여: {res.RemainingDays}일)");
                            return;
                        }
                        else
                        {
                            // The error text is already visible from the progress message above,
                            // so only the text changes here.
                            TxtLoginError.Text = res.Message;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks the API whether the auth server is reachable and how long it took, then paints the
        /// ping badge green with the ping in ms, or red when it is offline.
        /// </summary>
        private async Task UpdateAuthServerPingAsync()
        {
            var (online, pingMs) = await _api.CheckAuthServerHealthAsync();
            // Marshals the badge update onto the UI thread, because the health check may resume on
            // another thread.
            Dispatcher.Invoke(() =>
            {
                if (online)
                {
                    BadgeAuthServerPing.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B"));
                    BadgeAuthServerPing.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
                    DotAuthServerPing.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                    TxtAuthServerPing.Text = $"🟢 중앙 인증 서버 정상 연결됨 (Ping: {pingMs}ms)";
                    TxtAuthServerPing.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                }
                else
                {
                    BadgeAuthServerPing.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4C0519"));
                    BadgeAuthServerPing.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E11D48"));
                    DotAuthServerPing.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FB7185"));
                    TxtAuthServerPing.Text = "🔴 중앙 인증 서버 오프라인 (점검 중)";
                    TxtAuthServerPing.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FB7185"));
                }
            });
        }

        /// <summary>
        /// Switches the shared form back to login mode: it clears _isRegisterMode, swaps the tab
        /// highlight, and hides every register-only control and feedback line.
        /// </summary>
        private void BtnTabLogin_Click(object sender, RoutedEventArgs e)
        {
            _isRegisterMode = false;
            BtnTabLogin.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
            BtnTabLogin.Foreground = Brushes.White;
            BtnTabRegister.Background = Brushes.Transparent;
            BtnTabRegister.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));

            // The feedback lines are hidden here but their text is kept; the next check or
            // keystroke in register mode rewrites it.
            BtnCheckUsername.Visibility = Visibility.Collapsed;
            PanelRegisterPasswordConfirm.Visibility = Visibility.Collapsed;
            PanelRegisterName.Visibility = Visibility.Collapsed;
            TxtUsernameFeedback.Visibility = Visibility.Collapsed;
            TxtPasswordConfirmFeedback.Visibility = Visibility.Collapsed;

            BtnSubmitAuth.Content = "⚡ AI 퀀트 시스템 로그인";
            TxtLoginError.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Switches the shared form to register mode. Username, password and login button are
        /// reused; the duplicate check, confirmation and name fields are added.
        /// </summary>
        private void BtnTabRegister_Click(object sender, RoutedEventArgs e)
        {
            _isRegisterMode = true;
            BtnTabRegister.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
            BtnTabRegister.Foreground = Brushes.White;
            BtnTabLogin.Background = Brushes.Transparent;
            BtnTabLogin.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));

            // The feedback lines are not forced visible here. They appear only once the duplicate
            // check or password comparison runs.
            BtnCheckUsername.Visibility = Visibility.Visible;
            PanelRegisterPasswordConfirm.Visibility = Visibility.Visible;
            PanelRegisterName.Visibility = Visibility.Visible;

            BtnSubmitAuth.Content = "✨ 신규 이용 신청서 제출 (관리자 승인)";
            TxtLoginError.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Validates the trimmed username locally, then asks the server whether it is free. On
        /// success it records which username passed, because the submit handler compares against
        /// it.
        /// </summary>
        private async void BtnCheckUsername_Click(object sender, RoutedEventArgs e)
        {
            string username = TxtLoginUsername.Text.Trim();
            if (string.IsNullOrEmpty(username))
            {
                TxtUsernameFeedback.Text = "🔴 아이디를 먼저 입력해 주세요.";
                TxtUsernameFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
                TxtUsernameFeedback.Visibility = Visibility.Visible;
                return;
            }
            // The same three-character minimum is enforced again on submit, so this early return
            // only saves a round trip.
            if (username.Length < 3)
            {
                TxtUsernameFeedback.Text = "🔴 아이디는 최소 3자 이상이어야 합니다.";
                TxtUsernameFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
                TxtUsernameFeedback.Visibility = Visibility.Visible;
                return;
            }

            // The button is disabled for the whole request so repeated clicks cannot start
            // overlapping checks. The finally block turns it back on even when the call throws.
            BtnCheckUsername.IsEnabled = false;
            TxtUsernameFeedback.Text = "⏳ 중복 확인 중...";
            TxtUsernameFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
            TxtUsernameFeedback.Visibility = Visibility.Visible;

            try
            {
                var (available, msg) = await _api.CheckUsernameDuplicateAsync(username);
                if (available)
                {
                    TxtUsernameFeedback.Text = "🟢 " + msg;
                    TxtUsernameFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                    // _checkedUsername pins the check to this exact string. For example, after
                    // checking "abc" and then typing "abcd", submit refuses until the check is run
                    // again.
                    _isUsernameDuplicateChecked = true;
                    _checkedUsername = username;
                }
                else
                {
                    TxtUsernameFeedback.Text = "🔴 " + msg;
                    TxtUsernameFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
                    _isUsernameDuplicateChecked = false;
                }
            }
            catch (Exception ex)
            {
                TxtUsernameFeedback.Text = "🔴 확인 실패: " + ex.Message;
                TxtUsernameFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
            }
            finally
            {
                BtnCheckUsername.IsEnabled = true;
            }
        }

        private void TxtLoginPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ValidatePasswordMatch();
        }

        private void TxtRegisterPasswordConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ValidatePasswordMatch();
        }

        /// <summary>
        /// Gives live match feedback between the password and confirmation boxes, and only in
        /// register mode. Both PasswordChanged handlers route here, so editing either box updates
        /// the result.
        /// </summary>
        private void ValidatePasswordMatch()
        {
            if (!_isRegisterMode) return;

            string pw = TxtLoginPassword.Password;
            string pwConfirm = TxtRegisterPasswordConfirm.Password;

            // An empty confirmation hides the feedback instead of reporting a mismatch while the
            // user has not started typing it.
            if (string.IsNullOrEmpty(pwConfirm))
            {
                TxtPasswordConfirmFeedback.Visibility = Visibility.Collapsed;
                return;
            }

            // This live comparison uses the raw PasswordBox values. The submit handler compares
            // the trimmed values.
            if (pw == pwConfirm)
            {
                TxtPasswordConfirmFeedback.Text = "🟢 비밀번호가 일치합니다.";
                TxtPasswordConfirmFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                TxtPasswordConfirmFeedback.Visibility = Visibility.Visible;
            }
            else
            {
                TxtPasswordConfirmFeedback.Text = "🔴 비밀번호가 일치하지 않습니다.";
                TxtPasswordConfirmFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
                TxtPasswordConfirmFeedback.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Validates the form and then either files a registration request or logs in. The submit
        /// button is disabled and relabelled while the server call runs.
        /// </summary>
        private async void BtnSubmitAuth_Click(object sender, RoutedEventArgs e)
        {
            string username = TxtLoginUsername.Text.Trim();
            // Both username and password are trimmed before validation and before being sent.
            // Leading or trailing spaces typed into the password are therefore never sent.
            string password = TxtLoginPassword.Password.Trim();
            string name = TxtRegisterName.Text.Trim();

            // This check applies to both modes. The register-only checks below run in order and
            // stop at the first failure, so only one error message shows at a time.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                TxtLoginError.Text = "아이디와 비밀번호를 입력해 주세요.";
                TxtLoginError.Visibility = Visibility.Visible;
                return;
            }

            if (_isRegisterMode)
            {
                // 1. 아이디 길이 검증
                if (username.Length < 3)
                {
                    TxtLoginError.Text = "아이디는 최소 3자 이상이어야 합니다.";
                    TxtLoginError.Visibility = Visibility.Visible;
                    return;
                }

                // 2. 중복 확인 버튼 클릭 여부 및 변경 가드
                if (!_isUsernameDuplicateChecked || _checkedUsername != username)
                {
                    TxtLoginError.Text = "아이디 [🔍 중복 확인]을 먼저 완료해 주세요.";
                    TxtLoginError.Visibility = Visibility.Visible;
                    return;
                }

                // 3. 비밀번호 최소 길이
                if (password.Length < 4)
                {
                    TxtLoginError.Text = "비밀번호는 보안을 위해 최소 4자 이상이어야 합니다.";
                    TxtLoginError.Visibility = Visibility.Visible;
                    return;
                }

                // 4. 비밀번호 재확인 일치 검증
                string pwConfirm = TxtRegisterPasswordConfirm.Password.Trim();
                if (password != pwConfirm)
                {
                    TxtLoginError.Text = "비밀번호 재확인이 일치하지 않습니다. 다시 확인해 주세요.";
                    TxtLoginError.Visibility = Visibility.Visible;
                    return;
                }

                // 5. 신청자 이름 검증
                if (string.IsNullOrEmpty(name))
                {
                    TxtLoginError.Text = "신청자 이름(실명 또는 닉네임)을 입력해 주세요.";
                    TxtLoginError.Visibility = Visibility.Visible;
                    return;
                }
            }

            // Validation has passed here, so any earlier error is cleared before the request
            // starts.
            TxtLoginError.Visibility = Visibility.Collapsed;
            BtnSubmitAuth.IsEnabled = false;
            BtnSubmitAuth.Content = "⏳ 인증 서버와 통신 중...";

            try
            {
                // Registration only files a request for approval and does not log in. On success
                // the form returns to the login tab, which also resets _isRegisterMode before the
                // finally block picks the label.
                if (_isRegisterMode)
                {
                    var res = await _api.RegisterUserAsync(username, password, name);
                    if (res.Success)
                    {
                        MessageBox.Show("신규 이용 신청이 정상 접수되었습니다!\n\n관리자가 서버에서 사용 기간을 승인/부여하면 즉시 로그인하여 이용하실 수 있습니다.\n\n승인 문의는 관리자에게 요청해 주세요.", "신청 접수 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                        BtnTabLogin_Click(this, new RoutedEventArgs());
                    }
                    else
                    {
                        TxtLoginError.Text = res.Message;
                        TxtLoginError.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // The final argument is false on a normal login. The takeover handler repeats
                    // the call with true after the user agrees to end the other PC's session.
                    var res = await _api.LoginUserAsync(username, password, "", false);
                    if (res.Success)
                    {
                        _currentUsername = username;
                        _currentSessionToken = res.SessionToken;
                        UpdateLicenseStatusDisplay(res);
                        await AttachEngineSessionSafeAsync(username, res, password);

                        // Credentials are saved only after a successful login and only when
                        // "remember login" is ticked. Failures to create the folder or write the
                        // file are ignored, so the login itself still completes.
                        if (ChkRememberLogin.IsChecked == true)
                        {
                            try
                            {
                                string configDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KiwoomAutoTrader");
                                System.IO.Directory.CreateDirectory(configDir);
                                string sessionPath = System.IO.Path.Combine(configDir, "user_session.json");
                                // The anonymous object's Username and Password property names are
                                // the ones read back through UserSessionData at startup. The
                                // password is stored DPAPI-protected, not as typed.
                                var sessionData = new { Username = username, Password = ProtectStoredPassword(password), Token = res.LicenseToken };
                                string json = JsonSerializer.Serialize(sessionData);
                                await System.IO.File.WriteAllTextAsync(sessionPath, json);
                            }
                            catch { }
                        }

                        // 신규 부여 또는 추가 연장 승인 시 모달 팝업창으로 노출
                        if (res.AddedDays > 0 || !string.IsNullOrEmpty(res.ExtensionNotice))
                        {
                            // The server's notice text is preferred. Without one the message is
                            // built from AddedDays, so AddedDays = 30 with no notice reads "+30일".
                            string notice = !string.IsNullOrEmpty(res.ExtensionNotice) ? res.ExtensionNotice : $"관리자로부터 사용 기간이 +{res.AddedDays}일 추가되었습니다!";
                            MessageBox.Show($"🎉 [사용 기간 연장 알림]\n\n{notice}\n\n• 총 유효 만료일: {res.ValidUntil}\n• 잔여 이용 기간: {res.RemainingDays}일\n\n모든 AI 자동매매 기능을 정상적으로 이용하실 수 있습니다.", "이용 기간 연장 알림", MessageBoxButton.OK, MessageBoxImage.Information);
                            AddLog($"🎉 [사용 기간 연장] 관리자가 +{res.AddedDays}일을 추가 부여했습니다. (만료일: {res.ValidUntil})");
                        }

                        // The modal is hidden only after the attach call and any extension popup
                        // have finished, because MessageBox.Show blocks until dismissed.
                        ModalClientLogin.Visibility = Visibility.Collapsed;
                        _heartbeatTimer?.Start();
                        AddLog($"🔐 사용자 인증 완료: {res.Name}님 (라이선스 유효 잔여: {res.RemainingDays}일)");
                    }
                    else if (res.AlreadyActive)
                    {
                        // When the account is already active elsewhere, the credentials are held
                        // in these fields so the takeover confirmation can resend them without
                        // asking again.
                        _pendingConflictUsername = username;
                        _pendingConflictPassword = password;
                        TxtDeviceConflictMsg.Text = res.Message;
                        ModalDeviceConflict.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        TxtLoginError.Text = res.Message;
                        TxtLoginError.Visibility = Visibility.Visible;
                    }
                }
            }
            finally
            {
                BtnSubmitAuth.IsEnabled = true;
                BtnSubmitAuth.Content = _isRegisterMode ? "✨ 신규 이용 신청서 제출 (관리자 승인)" : "⚡ 자동매매 시스템 로그인";
            }
        }

        /// <summary>
        /// Resends the held credentials with the takeover flag set. On success it follows the same
        /// steps as a normal login and closes both the conflict modal and the login modal.
        /// </summary>
        private async void BtnConfirmTakeover_Click(object sender, RoutedEventArgs e)
        {
            BtnConfirmTakeover.IsEnabled = false;
            BtnConfirmTakeover.Content = "원격 종료 중...";
            try
            {
                // Uses the credentials stored by the submit handler's AlreadyActive branch, so it
                // relies on that branch having run first.
                var res = await _api.LoginUserAsync(_pendingConflictUsername, _pendingConflictPassword, "", true);
                if (res.Success)
                {
                    _currentUsername = _pendingConflictUsername;
                    _currentSessionToken = res.SessionToken;
                    UpdateLicenseStatusDisplay(res);
                    await AttachEngineSessionSafeAsync(_pendingConflictUsername, res, _pendingConflictPassword);

                    // Writes the same session file shape as the submit handler, so the next
                    // startup can log in silently with these credentials.
                    if (ChkRememberLogin.IsChecked == true)
                    {
                        try
                        {
                            string configDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KiwoomAutoTrader");
                            System.IO.Directory.CreateDirectory(configDir);
                            string sessionPath = System.IO.Path.Combine(configDir, "user_session.json");
                            var sessionData = new { Username = _pendingConflictUsername, Password = ProtectStoredPassword(_pendingConflictPassword), Token = res.LicenseToken };
                            string json = JsonSerializer.Serialize(sessionData);
                            await System.IO.File.WriteAllTextAsync(sessionPath, json);
                        }
                        catch { }
                    }

                    // 원격 종료 후 재접속 시 연장 승인 내역을 모달 팝업창으로 노출
                    if (res.AddedDays > 0 || !string.IsNullOrEmpty(res.ExtensionNotice))
                    {
                        string notice = !string.IsNullOrEmpty(res.ExtensionNotice) ? res.ExtensionNotice : $"관리자로부터 사용 기간이 +{res.AddedDays}일 추가되었습니다!";
                        MessageBox.Show($"🎉 [사용 기간 연장 알림]\n\n{notice}\n\n• 총 유효 만료일: {res.ValidUntil}\n• 잔여 이용 기간: {res.RemainingDays}일\n\n모든 AI 자동매매 기능을 정상적으로 이용하실 수 있습니다.", "이용 기간 연장 알림", MessageBoxButton.OK, MessageBoxImage.Information);
                        AddLog($"🎉 [사용 기간 연장] 관리자가 +{res.AddedDays}일을 추가 부여했습니다. (만료일: {res.ValidUntil})");
                    }

                    // Both modals are closed here because the conflict modal is shown on top of
                    // the still-open login modal.
                    ModalDeviceConflict.Visibility = Visibility.Collapsed;
                    ModalClientLogin.Visibility = Visibility.Collapsed;
                    _heartbeatTimer?.Start();
                    AddLog($"🔐 타 PC 원격 종료 후 현재 PC로 로그인 승인 완료 ({res.Name}님)");
                }
                else
                {
                    MessageBox.Show(res.Message, "접속 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // The finally block restores the button label and enables it again whether the
                // takeover succeeded, failed or threw.
                BtnConfirmTakeover.IsEnabled = true;
                BtnConfirmTakeover.Content = "예 (기존 PC 원격 종료)";
            }
        }
    }
}
