/*
 * Restores a saved login at startup and loads release history for display. At startup the code
 * either takes a developer shortcut, logs in again with credentials read from a per-user JSON
 * file, sends a device conflict to its modal, or falls back to the login modal. The changelog
 * loader finds a launch root, reads version data from disk or over HTTP, and binds the parsed
 * entries to the changelog list. Both methods work through MainWindow fields: the current username
 * and session token, the pending conflict credentials and the heartbeat timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each path through this method ends in one outcome: the heartbeat starts, the device
        /// conflict modal opens, or the login modal opens.
        /// </summary>
        private async Task LoadClientSessionAndAuthenticateAsync()
        {
            // In the developer environment no server login happens; fixed credentials are set and
            // the license display gets a null result.
            if (IsDeveloperGitEnvironment())
            {
                _currentUsername = "admin";
                _currentSessionToken = "DEV_BYPASS";
                UpdateLicenseStatusDisplay(null);
                // The heartbeat task is discarded, not awaited, so startup goes on and any failure
                // is not observed here.
                _ = _api.HeartbeatAuthAsync("admin", "DEV_BYPASS");
                _heartbeatTimer?.Start();
                return;
            }

            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KiwoomAutoTrader");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // start is harmless.
            Directory.CreateDirectory(appDataDir);
            _sessionFile = Path.Combine(appDataDir, "user_session.json");

            if (File.Exists(_sessionFile))
            {
                try
                {
                    string json = await File.ReadAllTextAsync(_sessionFile);
                    using var doc = JsonDocument.Parse(json);
                    // GetProperty throws when a key is missing; the catch below then sends control
                    // to the login modal.
                    string uname = doc.RootElement.GetProperty("username").GetString() ?? "";
                    string passw = doc.RootElement.GetProperty("password").GetString() ?? "";

                    // An empty username or password skips the login call and falls through to the
                    // login modal.
                    if (!string.IsNullOrEmpty(uname) && !string.IsNullOrEmpty(passw))
                    {
                        var authRes = await _api.LoginUserAsync(uname, passw, "", false);
                        if (authRes.Success)
                        {
                            _currentUsername = uname;
                            _currentSessionToken = authRes.SessionToken;
                            UpdateLicenseStatusDisplay(authRes);
                            // The engine session is attached before any extension notice is shown,
                            // because this call is awaited first.
                            await AttachEngineSessionSafeAsync(uname, authRes, passw);
                            
                            // 관리자가 만기일을 대폭 연장해 주었을 경우, 팝업으로 정중하게 연장 알림을 보여줍니다!
                            if (authRes.AddedDays > 0 || !string.IsNullOrEmpty(authRes.ExtensionNotice))
                            {
                                // The server's notice text wins; without one, AddedDays of 30
                                // produces a message containing "+30일".
                                string extNotice = !string.IsNullOrEmpty(authRes.ExtensionNotice) 
                                    ? authRes.ExtensionNotice 
                                    : $"관리자로부터 사용 기간이 +{authRes.AddedDays}일 추가되었습니다!";
                                MessageBox.Show($"🎉 [사용 기간 연장 알림]\n\n{extNotice}\n\n• 총 유효 만료일: {authRes.ValidUntil}\n• 잔여 이용 기간: {authRes.RemainingDays}일\n\n모든 AI 자동매매 기능을 정상적으로 이용하실 수 있습니다.", "이용 기간 연장 알림", MessageBoxButton.OK, MessageBoxImage.Information);
                                AddLog($"🎉 [사용 기간 연장] 관리자가 +{authRes.AddedDays}일을 추가 부여했습니다. (만료일: {authRes.ValidUntil})");
                            }

                            // The heartbeat starts only on this success path and on the developer
                            // path.
                            _heartbeatTimer?.Start();
                            return;
                        }
                        else if (authRes.AlreadyActive)
                        {
                            // The conflicting credentials are kept in the pending fields, which
                            // are the only state the conflict modal receives from this method.
                            _pendingConflictUsername = uname;
                            _pendingConflictPassword = passw;
                            TxtDeviceConflictMsg.Text = authRes.Message;
                            ModalDeviceConflict.Visibility = Visibility.Visible;
                            return; // Show conflict modal
                        }
                    }
                }
                catch { }
            }

            // Show login/registration modal
            ModalClientLogin.Visibility = Visibility.Visible;
            // The ping is not awaited, so the modal is already visible while it runs.
            _ = UpdateAuthServerPingAsync();
        }

        private async Task CheckAppUpdatesAndLoadChangelogsAsync()
        {
            try
            {
                string launchDir = AppDomain.CurrentDomain.BaseDirectory;
                DirectoryInfo? dir = new DirectoryInfo(launchDir);
                // Walks up from the base directory to the first ancestor that contains
                // python_engine; if none has it, launchDir stays the base directory.
                while (dir != null)
                {
                    if (Directory.Exists(Path.Combine(dir.FullName, "python_engine")))
                    {
                        launchDir = dir.FullName;
                        break;
                    }
                    dir = dir.Parent;
                }

                var versionPath = Path.Combine(launchDir, "version.json");
                string localJson = "";
                // A local version.json is preferred; otherwise the same JSON is fetched from
                // VERSION_CHECK_URL with a 5-second timeout.
                if (File.Exists(versionPath))
                {
                    localJson = await File.ReadAllTextAsync(versionPath);
                }
                else
                {
                    using var httpLocal = new HttpClient();
                    httpLocal.Timeout = TimeSpan.FromSeconds(5);
                    localJson = await httpLocal.GetStringAsync(VERSION_CHECK_URL);
                }

                using var doc = JsonDocument.Parse(localJson);
                // Without a history array the changelog list is left as it was.
                if (doc.RootElement.TryGetProperty("history", out var historyElem))
                {
                    var list = new List<ChangelogItem>();
                    foreach (var item in historyElem.EnumerateArray())
                    {
                        var entry = new ChangelogItem
                        {
                            Version = item.GetProperty("version").GetString() ?? "",
                            Date = item.GetProperty("date").GetString() ?? "",
                            Title = item.GetProperty("title").GetString() ?? "",
                            IsCurrent = item.TryGetProperty("is_current", out var cur) && cur.GetBoolean()
                        };
                        if (item.TryGetProperty("changes", out var changes))
                        {
                            foreach (var c in changes.EnumerateArray())
                            {
                                entry.Changes.Add(c.GetString() ?? "");
                            }
                        }
                        list.Add(entry);
                    }

                    // Dispatcher.Invoke runs the binding on the window's UI thread, whatever
                    // thread the code resumed on.
                    Dispatcher.Invoke(() =>
                    {
                        ItemsChangelog.ItemsSource = list;
                    });
                }
            }
            catch (Exception) { }
        }
    }
}
