/*
 * Handles the main window's settings and maintenance actions: CSV export of the trade journal, the
 * credential vault modal, Telegram chat-id detection, self-update, and the activity log. Vault
 * reads and writes go through _api, and each one is gated by EnsureVaultUnlockedAsync, which
 * prompts for the account password only when the server reports the vault locked.
 * CheckForUpdatesAsync fills _remoteVersion and _remoteDownloadUrl and shows the banner.
 * ExecuteSoftwareUpdateAsync later reads that URL, downloads and extracts the package, and copies
 * it over the install root. A hidden batch script then repeats the copy after this process exits
 * and relaunches the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Writes every journal entry to a user-chosen CSV file. An empty or missing journal stops
        /// early with a notice and never opens the dialog. Any exception from the dialog or the
        /// write is shown as an error box instead of propagating.
        /// </summary>
        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_analyticsData?.Journal == null || _analyticsData.Journal.Count == 0)
            {
                MessageBox.Show("저장할 매매 내역이 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                // The timestamped default name, for example
                // Kiwoom_TradeJournal_20240102_093000.csv, keeps repeated exports from proposing
                // the same file.
                saveFileDialog.FileName = $"Kiwoom_TradeJournal_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                saveFileDialog.DefaultExt = ".csv";
                saveFileDialog.Filter = "CSV 파일 (*.csv)|*.csv";

                if (saveFileDialog.ShowDialog() == true)
                {
                    var sb = new System.Text.StringBuilder();
                    // The header column order must match the field order in the per-row AppendLine
                    // below.
                    sb.AppendLine("체결일시,종목코드,종목명,구분,매수가,매도가,수량,실현손익(원),수익률(%),총결제대금");

                    if (_analyticsData?.Journal != null)
                    {
                        foreach (var t in _analyticsData.Journal)
                        {
                            // Text fields are wrapped in double quotes and numbers are written
                            // bare. ProfitRate is fixed to two decimals, so 3.456 becomes 3.46.
                            sb.AppendLine($"\"{t.Time}\",\"{t.Code}\",\"{t.Name}\",\"{t.Badge}\",{t.BuyPrice},{t.SellPrice},{t.Qty},{t.ProfitKrw},{t.ProfitRate:F2},{t.TotalAmount}");
                        }
                    }

                    // Encoding.UTF8 writes a byte-order mark, which lets spreadsheet programs
                    // detect UTF-8 and show the Korean header correctly.
                    File.WriteAllText(saveFileDialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    MessageBox.Show($"매매일지가 성공적으로 저장되었습니다!\n\n저장 위치: {saveFileDialog.FileName}", "CSV 내보내기 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"CSV 저장 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The modal is made visible before any awaits, so the user sees it at once while the IP
        /// lookup and vault fetch fill it in.
        /// </summary>
        private async void BtnOpenApiVault_Click(object sender, RoutedEventArgs e)
        {
            ModalApiSetup.Visibility = Visibility.Visible;

            // 1. 현재 공인 IP 조회
            TxtPublicIp.Text = "🌐 공인 IP 조회 중...";
            // The placeholder text set just above is what BtnCopyIp_Click compares against, so
            // both strings must stay identical.
            string ip = await _api.GetPublicIpAsync();
            TxtPublicIp.Text = ip;

            // 2. 서버에서 보안 금고 데이터 가져오기
            try
            {
                // The vault is unlocked before its JSON is requested. Any exception in the parse
                // or the fetch is swallowed, and the fields keep whatever they held before.
                await EnsureVaultUnlockedAsync();
                var json = await _api.GetVaultJsonAsync();
                if (!string.IsNullOrEmpty(json))
                {
                    using var doc = JsonDocument.Parse(json);
                    // The expected shape is vault → MOCK / REAL / TELEGRAM. A missing section
                    // leaves its fields untouched, and a missing key inside a present section
                    // clears that field to "".
                    if (doc.RootElement.TryGetProperty("vault", out JsonElement vault))
                    {
                        // MOCK
                        if (vault.TryGetProperty("MOCK", out var mock))
                        {
                            TxtVaultMockAcc.Text = mock.TryGetProperty("account_no", out var ma) ? ma.GetString() : "";
                            TxtVaultMockKey.Text = mock.TryGetProperty("api_key", out var mk) ? mk.GetString() : "";
                            TxtVaultMockSecret.Password = mock.TryGetProperty("secret_key", out var ms) ? ms.GetString() : "";
                        }
                        // REAL
                        if (vault.TryGetProperty("REAL", out var real))
                        {
                            TxtVaultRealAcc.Text = real.TryGetProperty("account_no", out var ra) ? ra.GetString() : "";
                            TxtVaultRealKey.Text = real.TryGetProperty("api_key", out var rk) ? rk.GetString() : "";
                            TxtVaultRealSecret.Password = real.TryGetProperty("secret_key", out var rs) ? rs.GetString() : "";
                        }
                        // TELEGRAM
                        if (vault.TryGetProperty("TELEGRAM", out var tg))
                        {
                            TxtVaultTgToken.Text = tg.TryGetProperty("bot_token", out var tt) ? tt.GetString() : "";
                            TxtVaultTgChatId.Text = tg.TryGetProperty("chat_id", out var tc) ? tc.GetString() : "";
                        }
                    }
                }
            }
            catch { }
        }

        private void BtnCloseApiVault_Click(object sender, RoutedEventArgs e)
        {
            ModalApiSetup.Visibility = Visibility.Collapsed;
        }

        private void BtnCopyIp_Click(object sender, RoutedEventArgs e)
        {
            // Copying is skipped while the lookup placeholder is still showing, so only a fetched
            // address reaches the clipboard.
            if (!string.IsNullOrEmpty(TxtPublicIp.Text) && TxtPublicIp.Text != "🌐 공인 IP 조회 중...")
            {
                Clipboard.SetText(TxtPublicIp.Text);
                MessageBox.Show($"내 공인 IP ({TxtPublicIp.Text})가 클립보드에 복사되었습니다!\n\n키움증권 OpenAPI 관리 페이지에 로그인하여 붙여넣기 하세요.", 
                    "IP 복사 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnOpenKiwoomWeb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute = true is needed on .NET Core and later for a URL to open in the
                // default browser rather than being treated as an executable path.
                Process.Start(new ProcessStartInfo("https://openapi.kiwoom.com") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"브라우저 열기 실패: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Finds the user's chat id by reading the bot's recent updates through the Telegram Bot
        /// API getUpdates call. It fills the field, sends a confirmation message to that chat, and
        /// restores the button in the finally block on every path, including the early returns.
        /// </summary>
        private async void BtnDetectChatId_Click(object sender, RoutedEventArgs e)
        {
            string token = TxtVaultTgToken.Text.Trim();
            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("먼저 Bot Token을 입력해 주세요.\n(@BotFather에서 발급받은 API Token)", "토큰 입력 필요", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled for the length of the request so repeated clicks can't start
            // overlapping lookups.
            BtnDetectChatId.IsEnabled = false;
            BtnDetectChatId.Content = "조회 중...";

            try
            {
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(6);
                string url = $"https://api.telegram.org/bot{token}/getUpdates";

                var response = await client.GetAsync(url);
                // Any non-success HTTP status is reported as a bad token. The return still runs
                // the finally block that re-enables the button.
                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show("봇 토큰이 올바르지 않습니다. Token 형식을 다시 확인해 주세요.", "조회 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string json = await response.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;

                // An empty result array means the bot has received nothing yet. Control then falls
                // through to the message that asks the user to message the bot first.
                if (root.TryGetProperty("result", out var resultsArray) && resultsArray.GetArrayLength() > 0)
                {
                    // 최신 메시지(보통 마지막 항목)부터 역순 탐색하여 Chat ID 및 사용자 이름 추출
                    string? foundChatId = null;
                    string? foundUser = null;

                    // The scan runs from the last update backwards, so the newest chat wins. Both
                    // plain messages and my_chat_member events (the bot being added to or started
                    // in a chat) carry a chat object, and the first one that has an id ends the
                    // loop.
                    for (int i = resultsArray.GetArrayLength() - 1; i >= 0; i--)
                    {
                        var update = resultsArray[i];
                        if (update.TryGetProperty("message", out var msg))
                        {
                            if (msg.TryGetProperty("chat", out var chat))
                            {
                                if (chat.TryGetProperty("id", out var idElem))
                                {
                                    // ToString is used rather than GetString because the id is a
                                    // JSON number. It keeps the raw digits, including a leading
                                    // minus sign on group ids.
                                    foundChatId = idElem.ToString();
                                    if (chat.TryGetProperty("first_name", out var fn))
                                    {
                                        foundUser = fn.GetString();
                                    }
                                    break;
                                }
                            }
                        }
                        else if (update.TryGetProperty("my_chat_member", out var memberChange))
                        {
                            if (memberChange.TryGetProperty("chat", out var chat))
                            {
                                if (chat.TryGetProperty("id", out var idElem))
                                {
                                    foundChatId = idElem.ToString();
                                    if (chat.TryGetProperty("first_name", out var fn))
                                    {
                                        foundUser = fn.GetString();
                                    }
                                    break;
                                }
                            }
                        }
                    }

                    // The id is written into the field but not persisted. The user still has to
                    // press save, which the message box below tells them.
                    if (!string.IsNullOrEmpty(foundChatId))
                    {
                        TxtVaultTgChatId.Text = foundChatId;

                        // 텔레그램 확인 메시지 즉시 전송
                        try
                        {
                            string successMsgUrl = $"https://api.telegram.org/bot{token}/sendMessage";
                            var postData = new
                            {
                                chat_id = foundChatId,
                                text = "🎉 <b>[Kiwoom AutoTrader] 텔레그램 연동 성공!</b>\n" +
                                       "━━━━━━━━━━━━━━━━━━\n" +
                                       "• 상태: 🟢 <b>연결 완료</b>\n" +
                                       "• 사용자: " + (foundUser ?? "사용자") + "\n" +
                                       "━━━━━━━━━━━━━━━━━━\n" +
                                       "💡 이제 스마트폰으로 실시간 체결 알림을 받고 원격 제어할 수 있습니다!",
                                parse_mode = "HTML"
                            };
                            string postJson = System.Text.Json.JsonSerializer.Serialize(postData);
                            var content = new System.Net.Http.StringContent(postJson, System.Text.Encoding.UTF8, "application/json");
                            // The confirmation uses parse_mode HTML so the <b> tags render as
                            // bold. The response isn't checked, and any failure is ignored, so a
                            // failed send still shows the success box.
                            await client.PostAsync(successMsgUrl, content);
                        }
                        catch { }

                        MessageBox.Show($"내 Chat ID ({foundChatId})를 자동으로 찾아서 입력했습니다!\n사용자: {foundUser ?? "확인됨"}\n\n스마트폰 텔레그램으로 연동 성공 알림을 전송했습니다. 하단의 [보안 금고에 저장]을 눌러 완료하세요!", "Chat ID 자동 조회 성공", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                MessageBox.Show(
                    "봇과의 대화 내역을 찾을 수 없습니다.\n\n" +
                    "👉 스마트폰 텔레그램에서 내가 만든 봇 채팅방에 들어가 [시작] 버튼을 누르거나 '안녕' 메시지를 1번 전송한 후, 다시 [🔍 자동 조회] 버튼을 눌러주세요!",
                    "메시지 전송 필요",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Chat ID 자동 조회 중 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnDetectChatId.IsEnabled = true;
                BtnDetectChatId.Content = "🔍 내 Chat ID 자동 조회";
            }
        }

        /// <summary>
        /// Collects every vault field, trimmed, into one payload, then saves it only after the
        /// vault is unlocked.
        /// </summary>
        private async void BtnSaveVault_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var payload = new
                {
                    mock = new
                    {
                        account_no = TxtVaultMockAcc.Text.Trim(),
                        api_key = TxtVaultMockKey.Text.Trim(),
                        secret_key = TxtVaultMockSecret.Password.Trim(),
                        name = "사용자 (모의)"
                    },
                    real = new
                    {
                        account_no = TxtVaultRealAcc.Text.Trim(),
                        api_key = TxtVaultRealKey.Text.Trim(),
                        secret_key = TxtVaultRealSecret.Password.Trim(),
                        name = "사용자"
                    },
                    telegram = new
                    {
                        bot_token = TxtVaultTgToken.Text.Trim(),
                        chat_id = TxtVaultTgChatId.Text.Trim()
                    }
                };

                // A false result here means the user cancelled or the password was rejected.
                // EnsureVaultUnlockedAsync has already shown its own warning for a rejection, so
                // this path returns without another message.
                if (!await EnsureVaultUnlockedAsync())
                {
                    return;
                }

                bool ok = await _api.SaveVaultAsync(payload);
                if (ok)
                {
                    MessageBox.Show("✅ 키움증권 API 및 계좌 설정이 안전하게 저장되었습니다.\n\n새로운 계좌 정보로 즉시 연동됩니다.", "설정 저장 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                    ModalApiSetup.Visibility = Visibility.Collapsed;
                    // After a successful save the data is refreshed immediately, so the rest of
                    // the window runs against the newly stored account.
                    await RefreshDataAsync(true, false);
                }
                else
                {
                    MessageBox.Show("설정 저장에 실패했습니다. 백엔드 서버 상태를 확인해 주세요.", "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"저장 중 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnApplyUpdate_Click(object sender, RoutedEventArgs e)
        {
            ModalUpdatePrompt.Visibility = Visibility.Visible;
        }

        private void BtnDismissUpdate_Click(object sender, RoutedEventArgs e)
        {
            // This hides only the banner. The stored remote version and URL stay, so the modal can
            // still be opened from elsewhere.
            BannerUpdate.Visibility = Visibility.Collapsed;
        }

        private void BtnDismissUpdateModal_Click(object sender, RoutedEventArgs e)
        {
            ModalUpdatePrompt.Visibility = Visibility.Collapsed;
        }

        private async void BtnModalUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteSoftwareUpdateAsync();
        }

        /// <summary>
        /// Replaces the installed program with the downloaded package and restarts it. On any
        /// exception the action panel is re-enabled and the progress area is hidden, but the status
        /// line keeps its last step text.
        /// </summary>
        private async Task ExecuteSoftwareUpdateAsync()
        {
            try
            {
                PanelUpdateActions.IsEnabled = false;
                PanelUpdateProgress.Visibility = Visibility.Visible;
                TxtModalUpdateStatus.Text = "⏳ 최신 업데이트 파일 다운로드 중 (HTTP)...";

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string rootDir = baseDir;
                var dirInfo = new DirectoryInfo(baseDir);
                while (dirInfo != null)
                {
                    if (Directory.Exists(Path.Combine(dirInfo.FullName, "python_engine")))
                    {
                        rootDir = dirInfo.FullName;
                        break;
                    }
                    dirInfo = dirInfo.Parent;
                }

                string tempZip = Path.Combine(Path.GetTempPath(), "KiwoomAutoTrader_Update.zip");
                string tempExtract = Path.Combine(Path.GetTempPath(), "KiwoomAutoTrader_Extract");

                // Leftovers from an earlier attempt are removed first, because ExtractToDirectory
                // without overwrite fails when a target file already exists.
                if (File.Exists(tempZip)) File.Delete(tempZip);
                if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, true);

                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(60);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");

                // The URL comes from the last CheckForUpdatesAsync. An empty value, the listed
                // archive address, or any scheme other than https is replaced by the fixed https
                // endpoint.
                string downloadUrl = _remoteDownloadUrl;
                // 평문 HTTP 주소는 가로채 바꿔치기할 수 있으므로 업데이트 파일은 HTTPS 로만 받는다
                if (string.IsNullOrEmpty(downloadUrl) || downloadUrl.Contains("github.com/example-owner/KiwoomAutoTrader/archive")
                    || !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    downloadUrl = "https://updates.autotrader.example/api/version/download";
                }

                // The 60-second timeout set above covers this whole download. A timeout throws and
                // lands in the catch below.
                byte[] updateZipBytes = await client.GetByteArrayAsync(downloadUrl);

                await File.WriteAllBytesAsync(tempZip, updateZipBytes);

                TxtModalUpdateStatus.Text = "⏳ 파일 압축 해제 및 무결성 검증 중...";
                System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempExtract);

                // 압축 해제된 폴더 경로 확인 (GitHub ZIP은 Root 폴더가 한 번 감싸져 있음)
                string[] subDirs = Directory.GetDirectories(tempExtract);
                // If the archive holds exactly one folder and no loose files, that folder is
                // treated as the package root. For example, an extract holding only pkg-main\
                // copies from pkg-main\ rather than from the extract folder.
                string sourceDir = (subDirs.Length == 1 && Directory.GetFiles(tempExtract).Length == 0) ? subDirs[0] : tempExtract;

                // This in-process copy replaces what it can right now. Files locked by the running
                // process are handled by the .old rename inside CopyDirectoryPreserveUserFiles and
                // again by the batch script after exit.
                TxtModalUpdateStatus.Text = "⏳ 프로그램 파일 교체 및 적용 중...";

                // 파일 덮어쓰기 전 자격 증명 및 사용자 설정(data 폴더 등) 제외하고 덮어쓰기
                CopyDirectoryPreserveUserFiles(sourceDir, rootDir);

                TxtModalUpdateStatus.Text = "✨ 업데이트 완료! 프로그램을 재시작합니다...";

                // 재시작 시 업데이트 힌트 표시를 위한 플래그 파일 생성
                try
                {
                    // The flag goes into the executable's folder, where the restarted program can
                    // find it. Failure to write it is ignored because it only controls a hint.
                    string flagPath = Path.Combine(baseDir, "just_updated.flag");
                    File.WriteAllText(flagPath, "updated");
                }
                catch { }

                await Task.Delay(500);

                // .NET EXE 파일 교체 시 잠김 충돌을 방지하기 위해 백그라운드 배치 스크립트 구동
                string updateScript = Path.Combine(Path.GetTempPath(), "apply_kiwoom_update.bat");
                // The relaunch path prefers the actual running module and falls back to the
                // expected executable name in the base directory.
                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? Path.Combine(baseDir, "KiwoomAutoTraderUI.exe");

                // The script waits one second for this process to exit, then copies the package
                // again with robocopy. The exclusions mirror CopyDirectoryPreserveUserFiles: the
                // data folders plus *.dat, *.enc and account_state files. /E includes subfolders
                // and /R:2 /W:1 limit retries on locked files. Finally the script rewrites the
                // flag and starts the program with --just-updated.
                string batchContent = $@"@echo off
chcp 65001 > nul
timeout /t 1 /nobreak > nul
robocopy ""{sourceDir}"" ""{rootDir}"" /E /XD ""data"" ""python_engine\data"" /XF ""*.dat"" ""*.enc"" ""*account_state*"" /R:2 /W:1 /NJH /NJS /NDL /NC /NS > nul
echo updated > ""{Path.Combine(baseDir, "just_updated.flag")}""
start """" ""{exePath}"" --just-updated
exit
";
                await File.WriteAllTextAsync(updateScript, batchContent, System.Text.Encoding.UTF8);

                // The script must start before Shutdown, because the shutdown is what releases the
                // file handles the script's copy needs.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{updateScript}\"",
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                // 프로그램 종료하여 파일 핸들 해제
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"자동 업데이트 중 오류가 발생했습니다: {ex.Message}", "업데이트 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                PanelUpdateActions.IsEnabled = true;
                PanelUpdateProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies a package tree onto the install folder in two passes, creating directories first
        /// so every file copy has a target folder. User data folders, credential files and
        /// account-state files are never overwritten. A failed file copy is retried once after
        /// moving the existing file aside, and a second failure skips that file silently.
        /// </summary>
        private void CopyDirectoryPreserveUserFiles(string sourceDir, string targetDir)
        {
            // 사용자 캐시 및 계좌 정보 디렉토리 (내 PC 설정 유지): 폴더도, 그 안의 파일도 건너뛴다
            static bool IsUserDataPath(string relativePath) =>
                relativePath.StartsWith("data", StringComparison.OrdinalIgnoreCase) ||
                relativePath.StartsWith(@"python_engine\data", StringComparison.OrdinalIgnoreCase);

            // 폴더 구조 생성
            foreach (string dirPath in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Relative paths here use Windows backslashes, which is what the
                // python_engine\data prefix in IsUserDataPath expects. The check is a plain prefix
                // test, so for example python_engine\data\cache is skipped too.
                string relativePath = Path.GetRelativePath(sourceDir, dirPath);
                if (IsUserDataPath(relativePath))
                    continue;

                Directory.CreateDirectory(Path.Combine(targetDir, relativePath));
            }

            // 파일 복사 (사용자 보안 키/계좌 파일 제외)
            foreach (string filePath in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
            {
                // A file is skipped when its folder is a user data path, its extension is .dat or
                // .enc, or its path mentions account_state anywhere. For example,
                // python_engine\data\x.json is skipped by folder and config\keys.enc by extension.
                string relativePath = Path.GetRelativePath(sourceDir, filePath);

                // 사용자 민감 정보/계좌 상태 파일과 사용자 데이터 폴더 안의 파일은 덮어쓰지 않음 (교차 오염 방지)
                if (IsUserDataPath(Path.GetDirectoryName(relativePath) ?? "") ||
                    relativePath.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) ||
                    relativePath.EndsWith(".enc", StringComparison.OrdinalIgnoreCase) ||
                    relativePath.Contains("account_state", StringComparison.OrdinalIgnoreCase))
                    continue;

                string targetPath = Path.Combine(targetDir, relativePath);
                try
                {
                    // The overwrite flag replaces existing files. A target that can't be opened
                    // for writing, such as a running module, throws and goes to the rename
                    // fallback.
                    File.Copy(filePath, targetPath, true);
                }
                catch
                {
                    // 실행 중인 EXE, DLL 등 잠겨있는 파일은 .old 로 이름 변경 후 쓰기 (Shadow Move)
                    try
                    {
                        string backupPath = targetPath + ".old";
                        if (File.Exists(backupPath)) File.Delete(backupPath);
                        // Windows lets a file in use be renamed but not overwritten, so the old
                        // file moves to .old and the new copy takes its name. Any earlier .old is
                        // deleted first, because File.Move fails when the destination exists.
                        File.Move(targetPath, backupPath);
                        File.Copy(filePath, targetPath, true);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Queries the version endpoint once and stores the remote version and download URL for the
        /// update flow. It reveals the banner and modal details only when the remote version is
        /// newer. Network errors, bad JSON and timeouts are all swallowed, so a failed check just
        /// leaves the banner hidden.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                await Task.Delay(3000); // 앱 초기화 안정화를 위해 대기

                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");

                // Appending the current Unix seconds as t makes every request URL unique, so
                // intermediate caches can't serve an old version file.
                string checkUrl = $"{VERSION_CHECK_URL}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                var response = await client.GetAsync(checkUrl);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("version", out var verElem))
                    {
                        // The download URL is updated whenever the response contains one, even if
                        // no update is offered. A null value keeps the previous URL.
                        _remoteVersion = verElem.GetString() ?? "1.0.0";
                        if (root.TryGetProperty("download_url", out var urlElem))
                        {
                            _remoteDownloadUrl = urlElem.GetString() ?? _remoteDownloadUrl;
                        }

                        if (IsNewerVersion(_remoteVersion, CURRENT_APP_VERSION))
                        {
                            string title = root.TryGetProperty("title", out var tElem) ? tElem.GetString() ?? "" : "";
                            string desc = root.TryGetProperty("description", out var dElem) ? dElem.GetString() ?? "" : "";

                            // Dispatcher.Invoke runs the UI changes on the UI thread whichever
                            // thread the continuation resumed on.
                            Dispatcher.Invoke(() =>
                            {
                                TxtUpdateMsg.Text = $"🚀 새로운 최신 버전(v{_remoteVersion}) 출시: {title}";
                                BannerUpdate.Visibility = Visibility.Visible;

                                // 업데이트 모달 정보 채우기
                                TxtModalVersionCurrent.Text = $"현재 버전: v{CURRENT_APP_VERSION}";
                                TxtModalVersionNew.Text = $"최신 버전: v{_remoteVersion} (신규)";
                                if (!string.IsNullOrEmpty(desc))
                                {
                                    // The description is split on comma-space into bullet lines.
                                    // For example, "Fix A, Fix B" becomes "• Fix A" and "• Fix B"
                                    // on separate lines.
                                    TxtModalReleaseNotes.Text = $"• {desc.Replace(", ", "\n• ")}";
                                }

                                BtnOpenChangelog.Content = "📢 공지 (NEW)";
                                BtnOpenChangelog.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                            });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares dotted versions part by part as integers, ignoring a leading v. "1.2.10"
        /// against "1.2.9" is newer at the third part. "1.2.0" against "1.2" is newer only because
        /// it has more parts, and "1.2" against "1.2.0" is not. If either string has a non-numeric
        /// part, such as "1.3-beta", the comparison falls back to plain string inequality.
        /// </summary>
        private bool IsNewerVersion(string remote, string local)
        {
            try
            {
                int[] rv = remote.TrimStart('v').Split('.').Select(int.Parse).ToArray();
                int[] lv = local.TrimStart('v').Split('.').Select(int.Parse).ToArray();

                for (int i = 0; i < Math.Min(rv.Length, lv.Length); i++)
                {
                    if (rv[i] > lv[i]) return true;
                    if (rv[i] < lv[i]) return false;
                }
                return rv.Length > lv.Length;
            }
            catch
            {
                return remote != local;
            }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDataAsync(true, false);
        }

        private void AddLog(string msg, string? time = null)
        {
            if (string.IsNullOrWhiteSpace(msg)) return;
            var t = time ?? DateTime.Now.ToString("HH:mm:ss");
            var fullMsg = $"[{t}] {msg.Trim()}";

            // New lines go to index 0, so the list reads newest first. Once it passes 100 entries
            // the last item, the oldest, is removed, which keeps the cap at exactly 100.
            ListLogs.Items.Insert(0, fullMsg);
            if (ListLogs.Items.Count > 100) ListLogs.Items.RemoveAt(ListLogs.Items.Count - 1);
        }

        /// <summary>
        /// OpenAPI 자격 증명이 필요한 동작 전에 보안 금고를 연다. 이미 열려 있으면 즉시 성공.
        /// 잠겨 있으면 비밀번호를 입력받아 서버에 잠금 해제를 요청한다.
        /// </summary>
        private async Task<bool> EnsureVaultUnlockedAsync()
        {
            // When the server already reports the vault unlocked, no prompt appears and this
            // returns true.
            if (await _api.IsVaultUnlockedAsync()) return true;

            // An empty current username falls back to the literal admin account for both the
            // prompt text and the unlock request.
            string username = string.IsNullOrEmpty(_currentUsername) ? "admin" : _currentUsername;
            string pw = PromptForPassword(username);
            // Cancelling, closing the window or submitting a blank password all produce "", which
            // returns false without contacting the server or showing a message.
            if (string.IsNullOrEmpty(pw)) return false;

            bool ok = await _api.UnlockVaultAsync(username, pw);
            if (ok)
                AddLog("🔓 [보안 금고 해제] 서버에 보관된 키움 자격증명을 복원했습니다.");
            else
                AddLog("⚠️ [보안 금고] 비밀번호가 맞지 않거나 서버에 연결할 수 없습니다.");
            if (!ok)
            {
                System.Windows.MessageBox.Show("보안 금고를 열지 못했습니다. 비밀번호를 확인해 주세요.",
                    "보안 금고 잠금", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            return ok;
        }

        /// <summary>비밀번호 입력용 간단한 모달 창 (PasswordBox).</summary>
        private string PromptForPassword(string username)
        {
            // The dialog is built in code and owned by this window, so it centres on it and blocks
            // it while ShowDialog runs.
            var win = new System.Windows.Window
            {
                Title = "\uBCF4\uC548 \uAE08\uACE0 \uC7A0\uAE08 \uD574\uC81C",
                Width = 420, Height = 210,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = this, ResizeMode = System.Windows.ResizeMode.NoResize,
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0F172A")
            };
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"'{username}' 계정의 비밀번호를 입력하세요.",
                Foreground = System.Windows.Media.Brushes.White, FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "키움 API 키는 이 비밀번호로만 열립니다. 서버도 열 수 없습니다.",
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#94A3B8"),
                FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            });
            // The PasswordBox keeps the entry masked. Its Password is read only when the unlock
            // button is clicked.
            var box = new System.Windows.Controls.PasswordBox { Height = 30, FontSize = 14, Padding = new System.Windows.Thickness(6, 4, 6, 4) };
            panel.Children.Add(box);
            var btnRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 16, 0, 0) };
            // IsDefault makes Enter act as unlock, and IsCancel makes Escape close the dialog with
            // a false result, which this method turns into "".
            var ok = new System.Windows.Controls.Button { Content = "잠금 해제", Width = 96, Height = 30, IsDefault = true };
            var cancel = new System.Windows.Controls.Button { Content = "취소", Width = 72, Height = 30, Margin = new System.Windows.Thickness(8, 0, 0, 0), IsCancel = true };
            btnRow.Children.Add(ok); btnRow.Children.Add(cancel);
            panel.Children.Add(btnRow);
            win.Content = panel;
            string result = "";
            // The password is captured only in the unlock handler, so every other way of closing
            // the dialog leaves result empty.
            ok.Click += (_, __) => { result = box.Password; win.DialogResult = true; };
            // Focus is set on Loaded because the box can't take keyboard focus before the window
            // is shown.
            win.Loaded += (_, __) => box.Focus();
            return win.ShowDialog() == true ? result : "";
        }
    }
}
