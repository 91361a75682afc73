/*
 * Handles the periodic license heartbeat, the notification inbox, the Telegram test message and a
 * Python virtual-environment check for the main window. DoHeartbeatCheckAsync sends the current
 * username and session token and reacts to the reply: it shuts the app down on a kick, syncs the
 * tier and remaining days into _currentUserAuth, and turns on the update banner. The notification
 * handlers fetch the list from _api and rebuild the card panel on the UI thread. Clicking a card
 * or "mark all" marks items read on the server and then refetches, so the server's answer is what
 * the panel shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        private void BtnCancelTakeover_Click(object sender, RoutedEventArgs e)
        {
            // Hides the device-conflict modal and shuts the whole application down, so the user is
            // not logged in.
            ModalDeviceConflict.Visibility = Visibility.Collapsed;
            System.Windows.Application.Current.Shutdown();
        }

        private async Task DoHeartbeatCheckAsync()
        {
            // With no logged-in user there is nothing to authenticate, so the heartbeat does
            // nothing until login sets _currentUsername.
            if (string.IsNullOrEmpty(_currentUsername)) return;

            // When no session token is held, the literal "DEV_BYPASS" is sent in its place, so the
            // heartbeat call always gets a non-empty token.
            string token = string.IsNullOrEmpty(_currentSessionToken) ? "DEV_BYPASS" : _currentSessionToken;
            var hb = await _api.HeartbeatAuthAsync(_currentUsername, token);

            if (hb.Status == "kicked")
            {
                // 개발자 환경(git/python.exe)이거나 'admin' 계정인 경우 하트비트 킥을 무시합니다.
                if (IsDeveloperGitEnvironment() || _currentUsername == "admin")
                {
                    // Developer or admin sessions stay running after a kick, and the rest of this
                    // heartbeat's handling (tier, days, version) is also skipped for this tick.
                    return;
                }

                // Both timers are stopped before the blocking message box, so no further heartbeat
                // or main-timer ticks fire while the warning is shown and the app shuts down.
                _heartbeatTimer?.Stop();
                _timer.Stop();

                // If the server message contains "다른 PC", the duplicate-login title is used. Any
                // other kick message gets the generic license-notice title.
                string title = hb.Message.Contains("다른 PC") ? "원격 접속 종료 (중복 로그인 감지)" : "라이선스 인증 안내";
                
                System.Windows.MessageBox.Show(hb.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // 🌟 회원 등급(Tier) 및 프리미엄 권한 실시간 동기화
            if (!string.IsNullOrEmpty(hb.Tier) && _currentUserTier != hb.Tier)
            {
                // 개발자 환경이 아니고 admin 계정도 아닐 때만 실시간 변경 반영
                if (!IsDeveloperGitEnvironment() && _currentUsername != "admin")
                {
                    // Runs only when the server tier differs from the cached one. Developer and
                    // admin sessions never take the new tier, so for them the comparison stays
                    // unequal and this branch is re-evaluated on every heartbeat.
                    _currentUserTier = hb.Tier;
                    if (_currentUserAuth != null)
                    {
                        _currentUserAuth.Tier = hb.Tier;
                    }

                    // 화면상 회원 등급 배지 즉시 갱신
                    UpdateLicenseStatusDisplay();

                    // Any tier other than "ADMIN" or "BASIC", including unknown values, is
                    // labelled as PRO in the log.
                    string tierText = hb.Tier switch
                    {
                        "ADMIN" => "👑 마스터 관리자",
                        "BASIC" => "🟢 BASIC 베이직",
                        _ => "🟣 PRO 프로",
                    };
                    AddLog($"🌟 [회원 등급 변경] 관리자가 계정 등급을 [{tierText}]로 변경 적용했습니다.");
                }
            }

            // 🌟 보유 기간 추가(+N일) 알림 팝업 및 로컬 날짜 실시간 갱신
            if (hb.AddedDays > 0 || !string.IsNullOrEmpty(hb.ExtensionNotice))
            {
                // The popup runs whenever days were added or a notice text is present, so the
                // server decides how often it appears. The local auth object takes the server's
                // remaining days and expiry before the badge is redrawn.
                if (_currentUserAuth != null)
                {
                    _currentUserAuth.RemainingDays = hb.RemainingDays;
                    _currentUserAuth.ValidUntil = hb.ValidUntil;
                }

                // 화면상 만료 배지 즉시 갱신
                UpdateLicenseStatusDisplay();

                Dispatcher.Invoke(() =>
                {
                    // A server-supplied notice takes priority. Otherwise the message is built from
                    // AddedDays, e.g. AddedDays = 30 gives "+30일 추가되었습니다!".
                    string message = !string.IsNullOrEmpty(hb.ExtensionNotice) 
                        ? hb.ExtensionNotice 
                        : $"관리자로부터 사용 기간이 +{hb.AddedDays}일 추가되었습니다!";

                    System.Windows.MessageBox.Show(
                        $"🎉 [사용 기간 연장 알림]\n\n{message}\n\n• 총 유효 만료일: {hb.ValidUntil}\n• 잔여 이용 기간: {hb.RemainingDays}일\n\n정상적으로 자동매매가 유지됩니다.",
                        "이용 기간 연장 알림",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );

                    // The log line always quotes AddedDays, so with only a notice and AddedDays =
                    // 0 it records "+0일".
                    AddLog($"🎉 [사용 기간 연장] 관리자가 +{hb.AddedDays}일을 추가 부여했습니다. (만료일: {hb.ValidUntil})");
                });
            }

            // 버전 체크 및 업데이트 배너 동적 활성화
            if (!string.IsNullOrEmpty(hb.LatestVersion) && IsNewerVersion(hb.LatestVersion, CURRENT_APP_VERSION))
            {
                // The remote version and download URL are kept in fields for the update modal. A
                // missing URL keeps the previously stored one instead of clearing it.
                _remoteVersion = hb.LatestVersion;
                if (!string.IsNullOrEmpty(hb.DownloadUrl))
                {
                    _remoteDownloadUrl = hb.DownloadUrl;
                }

                Dispatcher.Invoke(() =>
                {
                    // The banner and modal text are filled in only the first time the banner
                    // becomes visible. Later heartbeats announcing an even newer version change
                    // _remoteVersion but not the text already shown.
                    if (BannerUpdate.Visibility != Visibility.Visible)
                    {
                        TxtUpdateMsg.Text = $"🚀 새로운 최신 버전(v{_remoteVersion}) 출시: {hb.LatestTitle}";
                        BannerUpdate.Visibility = Visibility.Visible;

                        // 팝업 모달 버전 및 릴리즈 노트 하이드레이션
                        TxtModalVersionCurrent.Text = $"현재 버전: v{CURRENT_APP_VERSION}";
                        TxtModalVersionNew.Text = $"최신 버전: v{_remoteVersion} (신규)";
                        if (!string.IsNullOrEmpty(hb.LatestDesc))
                        {
                            // Turns a comma-separated description into bullet lines, e.g. "Fix A,
                            // Add B" becomes "• Fix A\n• Add B".
                            TxtModalReleaseNotes.Text = "• " + hb.LatestDesc.Replace(", ", "\n• ");
                        }

                        // 🌟 버튼 명칭 및 색상 동적 변경 ("📢 공지 (NEW)")
                        BtnOpenChangelog.Content = "📢 공지 (NEW)";
                        // Recolours the changelog button green to mark that a newer release
                        // exists.
                        BtnOpenChangelog.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399")); // Premium Emerald Green
                    }
                });
            }
        }

        private void BtnOpenNotifications_Click(object sender, RoutedEventArgs e)
        {
            ModalNotifications.Visibility = Visibility.Visible;
            // The modal is shown at once and the fetch runs without being awaited, so the panel
            // first shows the old cards until the refresh completes.
            _ = RefreshNotificationsAsync();
        }

        private void BtnCloseNotifications_Click(object sender, RoutedEventArgs e)
        {
            ModalNotifications.Visibility = Visibility.Collapsed;
        }

        private async void BtnMarkAllNotifRead_Click(object sender, RoutedEventArgs e)
        {
            // Called with no id, which is used here for marking every notification read. The
            // refetch then updates the badge and cards from the server.
            await _api.MarkNotificationReadAsync();
            await RefreshNotificationsAsync();
        }

        private async Task RefreshNotificationsAsync()
        {
            try
            {
                var res = await _api.GetNotificationsAsync();
                
                // The UI update is marshalled to the dispatcher because the awaited call may
                // resume off the UI thread. Any failure, whether fetching or rendering, is
                // swallowed and the panel keeps its previous contents.
                Dispatcher.Invoke(() =>
                {
                    TxtUnreadNotifBadge.Text = res.UnreadCount.ToString();
                    // The count badge is hidden at zero and shown for any positive unread count.
                    BadgeNotifCount.Visibility = res.UnreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                    
                    RenderNotificationCards(res.Notifications);
                });
            }
            catch { }
        }

        private void RenderNotificationCards(List<NotificationCardItem> items)
        {
            // Cards are rebuilt from scratch on every refresh, so old cards and their click
            // handlers are discarded first.
            PanelNotificationCards.Children.Clear();
            // A null or empty list shows a single centered placeholder text instead of cards.
            if (items == null || items.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = "수신된 알림이 없습니다.",
                    Foreground = (Brush)new BrushConverter().ConvertFromString("#64748B")!,
                    FontSize = 12,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0)
                };
                PanelNotificationCards.Children.Add(empty);
                return;
            }

            foreach (var item in items)
            {
                // Colours and opacity come from the server item as colour strings. The converter
                // throws on a string it cannot parse, which the caller's catch turns into an
                // unchanged panel.
                var border = new Border
                {
                    Background = (Brush)new BrushConverter().ConvertFromString(item.CardBackground)!,
                    BorderBrush = (Brush)new BrushConverter().ConvertFromString(item.CardBorderColor)!,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 8),
                    Opacity = item.CardOpacity,
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                var stack = new StackPanel();
                
                var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                var icon = new TextBlock { Text = item.TypeIcon + " ", FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var title = new TextBlock { Text = item.Title, FontWeight = System.Windows.FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                
                var titleStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                titleStack.Children.Add(icon);
                titleStack.Children.Add(title);
                dock.Children.Add(titleStack);

                var readBadge = new Border
                {
                    Background = (Brush)new BrushConverter().ConvertFromString(item.ReadStatusBadgeBg)!,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 2, 5, 2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                var badgeText = new TextBlock { Text = item.ReadStatusText, Foreground = System.Windows.Media.Brushes.White, FontSize = 9, FontWeight = System.Windows.FontWeights.Black };
                readBadge.Child = badgeText;
                // The badge is docked right and added after the title, so the title stack takes
                // the remaining left space.
                DockPanel.SetDock(readBadge, System.Windows.Controls.Dock.Right);
                dock.Children.Add(readBadge);

                stack.Children.Add(dock);

                var msg = new TextBlock
                {
                    Text = item.Message,
                    Foreground = (Brush)new BrushConverter().ConvertFromString("#CBD5E1")!,
                    FontSize = 11,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 4)
                };
                stack.Children.Add(msg);

                var time = new TextBlock
                {
                    Text = "⏰ " + item.Timestamp,
                    Foreground = (Brush)new BrushConverter().ConvertFromString("#64748B")!,
                    FontSize = 10
                };
                stack.Children.Add(time);

                border.Child = stack;

                // 클릭 시 즉시 읽음 처리 이벤트
                int itemId = item.Id;
                // The handler captures only the item's id. A click marks that single notification
                // read on the server, then refetches the whole list, which replaces this border.
                border.MouseLeftButtonDown += async (s, e) =>
                {
                    await _api.MarkNotificationReadAsync(itemId);
                    await RefreshNotificationsAsync();
                };

                PanelNotificationCards.Children.Add(border);
            }
        }

        private async void BtnSendTelegramTest_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the request is in flight to prevent duplicate sends.
            // The finally block re-enables it even if the call throws.
            BtnSendTelegramTest.IsEnabled = false;
            TxtTelegramTestResult.Text = "발송 중...";
            TxtTelegramTestResult.Foreground = (Brush)new BrushConverter().ConvertFromString("#38BDF8")!;

            try
            {
                // Token and chat id are taken from the vault text boxes as typed, trimmed of
                // surrounding whitespace, and passed through without further checks.
                string token = TxtVaultTgToken.Text.Trim();
                string chatId = TxtVaultTgChatId.Text.Trim();

                var (ok, msg) = await _api.SendTelegramTestAsync(token, chatId);
                
                TxtTelegramTestResult.Text = ok ? "✅ 발송 성공!" : "❌ 발송 실패";
                TxtTelegramTestResult.Foreground = (Brush)new BrushConverter().ConvertFromString(ok ? "#34D399" : "#F87171")!;
                
                // The server's own message is shown in both cases. Only the title and icon depend
                // on the ok flag.
                System.Windows.MessageBox.Show(msg, ok ? "텔레그램 연동 성공" : "텔레그램 연동 실패", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            finally
            {
                BtnSendTelegramTest.IsEnabled = true;
            }
        }

        private void BtnTelegramHelp_Click(object sender, RoutedEventArgs e)
        {
            ModalTelegramHelp.Visibility = Visibility.Visible;
        }

        private void BtnCloseTelegramHelp_Click(object sender, RoutedEventArgs e)
        {
            ModalTelegramHelp.Visibility = Visibility.Collapsed;
        }

        private bool IsVenvValid(string venvPath)
        {
            // A virtual environment counts as valid only if its pyvenv.cfg exists and its home
            // entry, when present, points to an existing directory.
            string cfgPath = System.IO.Path.Combine(venvPath, "pyvenv.cfg");
            if (!File.Exists(cfgPath)) return false;

            try
            {
                foreach (var line in File.ReadAllLines(cfgPath))
                {
                    // Matches any trimmed line beginning with "home", case-insensitively.
                    // Splitting at the first '=' keeps any later '=' inside the path, e.g. "home =
                    // C:\Python311" yields "C:\Python311".
                    if (line.Trim().StartsWith("home", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = line.Split('=', 2);
                        if (parts.Length == 2)
                        {
                            string homePath = parts[1].Trim();
                            if (!Directory.Exists(homePath))
                            {
                                // The base interpreter folder the venv was created from no longer
                                // exists, so the venv cannot run.
                                return false; // 기준 파이썬 폴더가 지워짐 (환경 오염됨)
                            }
                        }
                    }
                }

                // A config with no home line, or one without '=', is treated as valid.
                return true;
            }
            catch
            {
                // Any read error on the config file is treated as an invalid environment.
                return false;
            }
        }
    }
}
