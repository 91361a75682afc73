/*
 * Wraps every HTTP call the trading UI makes to two backends: a trading engine and a central auth
 * server. All requests go through one static HttpClient with pooled connections and a client-wide
 * timeout. GetHealthAsync probes the engine candidates and pins _engineBaseUrl to the first one
 * that answers. CheckAuthServerHealthAsync does the same for _authServerBaseUrl, so these probes
 * should run before the other calls, or those calls use the first configured address. Engine calls
 * build their URLs through Url and parse JSON with case-insensitive names. Every failure becomes
 * null, false, an empty list or a message tuple instead of an exception.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace KiwoomAutoTraderUI
{
    public class ApiService
    {
        /// <summary>
        /// Always set to the static Shared client, so every instance reuses one connection pool.
        /// Only the engine helpers go through this field; the auth and session methods read Shared
        /// directly.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Fallback base used when KIWOOM_SERVER_BASE is unset or blank.
        /// </summary>
        private const string DefaultServerBase = "https://trader-server.example";

        private static string ServerBase
        {
            get
            {
                // Read again on every access rather than cached; a value made only of whitespace
                // counts as unset once trimmed.
                string envBase = (Environment.GetEnvironmentVariable("KIWOOM_SERVER_BASE") ?? "").Trim();
                // All trailing slashes are stripped, so a value ending in "/" or "//" becomes a
                // bare base that callers can join to paths starting with a slash.
                return (string.IsNullOrEmpty(envBase) ? DefaultServerBase : envBase).TrimEnd('/');
            }
        }

        // ★ 전역 공유 HttpClient 인스턴스 (소켓 고갈 방어)
        private static readonly HttpClient Shared = CreateShared();

        /// <summary>
        /// Runs once, from the static field initializer; the handler and client then live for the
        /// whole process and are never disposed.
        /// </summary>
        private static HttpClient CreateShared()
        {
            // Each pooled connection is recycled after 10 minutes, so a long-running process picks
            // up DNS changes, and idle connections close after 2 minutes. At most 16 connections
            // per server are open at once, and further requests wait for a free one. Gzip or
            // deflate responses are decompressed transparently.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 16,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            var c = new HttpClient(handler);
            // This timeout bounds every request, including the per-call helpers below; a
            // cancellation token with a longer delay cannot extend it.
            c.Timeout = TimeSpan.FromSeconds(15); // 기본 타임아웃 15초
            return c;
        }

        // ★ 호출별 timeout 적용을 위한 보조 메서드
        private static async Task<HttpResponseMessage> GetWithTimeoutAsync(string url, int seconds)
        {
            // The token cancels after the given number of seconds, so the effective limit is the
            // shorter of this and the client timeout. For example, GetHealthAsync's 10 seconds
            // applies before the client's 15. On expiry the await throws a TaskCanceledException,
            // which the callers catch.
            var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            try
            {
                return await Shared.GetAsync(url, cts.Token);
            }
            finally
            {
                // Disposed in finally so the timer behind the source is released whether the call
                // returns, times out or throws. GetAsync has already buffered the response content
                // by this point, because that is its default completion option.
                cts.Dispose();
            }
        }

        /// <summary>
        /// Same timeout pattern as GetWithTimeoutAsync, applied to POST bodies.
        /// </summary>
        private static async Task<HttpResponseMessage> PostWithTimeoutAsync(string url, HttpContent content, int seconds)
        {
            var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            try
            {
                return await Shared.PostAsync(url, content, cts.Token);
            }
            finally
            {
                cts.Dispose();
            }
        }

        /// <summary>
        /// Shared by the Deserialize calls so that JSON names match C# property names regardless of
        /// case. The Serialize calls in this class do not pass these options.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// These instance fields capture ServerBase once, at construction, so a later change to
        /// KIWOOM_SERVER_BASE does not move them. IsTrustedBase, by contrast, reads the current
        /// value on each call.
        /// </summary>
        private string _engineBaseUrl = $"{ServerBase}/engine";
        /// <summary>
        /// Probe order for GetHealthAsync: the configured server's /engine path comes first, then a
        /// plain-HTTP address on port 8000. _engineBaseUrl holds the first entry until a probe
        /// succeeds.
        /// </summary>
        private readonly string[] _engineCandidates = new[] { $"{ServerBase}/engine", "http://203.0.113.10:8000" };

        // 중앙 인증 서버 설정
        private string[] _authServerCandidates = new[] { ServerBase, "http://203.0.113.10:9000", "http://localhost:9000" };
        /// <summary>
        /// Starts as ServerBase and is replaced by CheckAuthServerHealthAsync with the first
        /// trusted auth candidate that answers. Login, heartbeat, logout, registration and username
        /// checks all post to whatever this holds.
        /// </summary>
        private string _authServerBaseUrl = ServerBase;

        // 비밀번호·세션 토큰은 설정된 서버, HTTPS 또는 이 PC로만 보낸다 (평문 HTTP 원격 폴백 금지)
        private static bool IsTrustedBase(string url) =>
            url.StartsWith(ServerBase, StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback);

        public ApiService()
        {
            _http = Shared;
        }

        /// <summary>
        /// Absolute http or https paths pass through untouched; otherwise the current
        /// _engineBaseUrl is joined to the path with exactly one slash. For example, a base ending
        /// in "/engine/" with path "settings" gives ".../engine/settings", and "/settings" gives
        /// the same result.
        /// </summary>
        private string Url(string path)
        {
            if (path.StartsWith("http://") || path.StartsWith("https://"))
                return path;
            var baseUrl = _engineBaseUrl.TrimEnd('/');
            var suffix = path.StartsWith("/") ? path : $"/{path}";
            return $"{baseUrl}{suffix}";
        }

        /// <summary>
        /// Engine requests carry no per-call token, so only the client-wide timeout applies. They
        /// resolve against whatever _engineBaseUrl holds at call time.
        /// </summary>
        private Task<HttpResponseMessage> EngineGetAsync(string path) => _http.GetAsync(Url(path));

        private Task<HttpResponseMessage> EnginePostAsync(string path, HttpContent content) =>
            _http.PostAsync(Url(path), content);

        /// <summary>
        /// Tries each candidate in order with a 10-second limit and returns the first health
        /// payload that deserializes to a non-null object. Non-success statuses, timeouts,
        /// connection errors and unparseable JSON all fall through to the next candidate. Null
        /// comes back when none answers, and _engineBaseUrl is then left unchanged.
        /// </summary>
        public async Task<HealthResponse?> GetHealthAsync()
        {
            // 여러 후보 주소를 순회하여 Python 엔진 응답 확인
            foreach (var candidate in _engineCandidates)
            {
                try
                {
                    var response = await GetWithTimeoutAsync(candidate + "/health", 10);
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var parsed = JsonSerializer.Deserialize<HealthResponse>(content, _jsonOptions);
                        if (parsed != null)
                        {
                            // Pinning the address here redirects every later engine call. It also
                            // decides what ShutdownServerAsync treats as local and what
                            // AttachEngineSessionAsync treats as trusted.
                            _engineBaseUrl = candidate; // 발견된 주소 저장
                            return parsed;
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        public async Task<bool> ShutdownServerAsync()
        {
            if (!_engineBaseUrl.Contains("127.0.0.1") && !_engineBaseUrl.Contains("localhost")) return true; // 원격 서버는 건드리지 않음
            
            try
            {
                var content = new StringContent("{}", Encoding.UTF8, "application/json");
                // The response status is not checked: any completed request counts as success, and
                // only an exception yields false.
                await EnginePostAsync("/shutdown", content);
                return true;
            }
            catch { return false; }
        }

        public async Task<bool> SwitchAccountModeAsync(string mode)
        {
            try
            {
                // The anonymous object serializes as {"mode": ...}, because its property takes the
                // parameter's name.
                var body = new { mode };
                var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                var response = await EnginePostAsync("/account/mode", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<TradingSettings?> GetSettingsAsync()
        {
            try
            {
                var response = await EngineGetAsync("/settings");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // A body of JSON null deserializes to null, the same result a non-success
                    // status gives.
                    return JsonSerializer.Deserialize<TradingSettings>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<bool> SaveSettingsAsync(TradingSettings settings)
        {
            try
            {
                // Serialized with default options rather than _jsonOptions, so the wire names are
                // exactly those TradingSettings declares.
                var json = JsonSerializer.Serialize(settings);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await EnginePostAsync("/settings", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<List<StockQuote>> GetWatchlistAsync(string query = "")
        {
            try
            {
                // An empty query omits the q parameter. Otherwise the query is percent-escaped so
                // spaces and non-ASCII text survive the query string.
                var url = string.IsNullOrEmpty(query) ? "/market/watchlist" : $"/market/watchlist?q={Uri.EscapeDataString(query)}";
                var response = await EngineGetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // A JSON null body maps to an empty list, so callers always get a list and
                    // never null.
                    return JsonSerializer.Deserialize<List<StockQuote>>(content, _jsonOptions) ?? new List<StockQuote>();
                }
                return new List<StockQuote>();
            }
            catch { return new List<StockQuote>(); }
        }

        public async Task<StockQuote?> GetQuoteAsync(string code)
        {
            try
            {
                // Null stands for every failure, whether an HTTP error status, a null body or an
                // exception.
                var response = await EngineGetAsync($"/market/quote?code={code}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<StockQuote>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<List<CandleItem>> GetCandlesAsync(string code, string timeframe = "5m")
        {
            try
            {
                // timeframe defaults to 5m and, like code, is passed to the engine exactly as
                // given.
                var response = await EngineGetAsync($"/market/candles?code={code}&timeframe={timeframe}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<List<CandleItem>>(content, _jsonOptions) ?? new List<CandleItem>();
                }
                return new List<CandleItem>();
            }
            catch { return new List<CandleItem>(); }
        }

        public async Task<ForeignFlow?> GetForeignFlowAsync(string code)
        {
            try
            {
                var response = await EngineGetAsync($"/market/flow?code={code}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<ForeignFlow>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<FlowHistoryResponse?> GetFlowHistoryAsync(string code)
        {
            try
            {
                var response = await EngineGetAsync($"/market/flow/history?code={code}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<FlowHistoryResponse>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<List<NewsItem>> GetStockNewsAsync(string code)
        {
            try
            {
                var response = await EngineGetAsync($"/market/news?code={code}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<List<NewsItem>>(content, _jsonOptions) ?? new List<NewsItem>();
                }
                return new List<NewsItem>();
            }
            catch { return new List<NewsItem>(); }
        }

        public async Task<SectorsResponse?> GetSectorsAsync()
        {
            try
            {
                var response = await EngineGetAsync("/market/sectors");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<SectorsResponse>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<OrderbookResponse?> GetOrderbookAsync(string code)
        {
            try
            {
                var response = await EngineGetAsync($"/market/orderbook?code={code}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<OrderbookResponse>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<StrategyResult?> GetStrategyAsync(string code)
        {
            try
            {
                // The analysis is computed by the engine; this method only relays its JSON as a
                // StrategyResult, or null on any failure.
                var response = await EngineGetAsync($"/strategy/analyze?code={code}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<StrategyResult>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<AccountBalance?> GetBalanceAsync()
        {
            try
            {
                var response = await EngineGetAsync("/account/balance");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<AccountBalance>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<TradeAnalyticsResponse?> GetTradeAnalyticsAsync(string period = "ALL")
        {
            try
            {
                // period defaults to "ALL" and is placed directly into the query string.
                var response = await EngineGetAsync($"/account/analytics?period={period}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<TradeAnalyticsResponse>(json, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 누적된 실시간 체결/손익 분석 기록을 백엔드에서 초기화합니다.
        /// </summary>
        public async Task<bool> ResetTradesAsync()
        {
            try
            {
                // body는 빈 JSON 객체를 전송
                var content = new StringContent("{}", Encoding.UTF8, "application/json");
                // Success is judged only by the HTTP status; the response body is not read.
                var response = await EnginePostAsync("/account/trades/reset", content);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // ★ 모의계좌 기록 대조/정리 요청
        public async Task<(bool success, int purgedCount, string message)> ReconcileTradesAsync()
        {
            try
            {
                var content = new StringContent("{}", Encoding.UTF8, "application/json");
                var response = await EnginePostAsync("/account/trades/reconcile", content);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    // A missing success property counts as false. A success value that is not a
                    // boolean makes GetBoolean throw, and the catch turns that into (false, 0,
                    // message).
                    bool ok = doc.RootElement.TryGetProperty("success", out var sEl) && sEl.GetBoolean();
                    // A missing purged_count reads as 0. A value that does not fit a 32-bit
                    // integer throws and lands in the catch.
                    int purged = doc.RootElement.TryGetProperty("purged_count", out var pEl) ? pEl.GetInt32() : 0;
                    string msg = doc.RootElement.TryGetProperty("message", out var mEl) ? (mEl.GetString() ?? "") : "";
                    return (ok, purged, msg);
                }
                // A non-success status returns a fixed message without reading the body.
                return (false, 0, "서버 응답 오류");
            }
            catch (Exception ex)
            {
                return (false, 0, ex.Message);
            }
        }

        public async Task<(bool success, string message)> ExecuteOrderAsync(string code, string orderType, int qty, double price = 0)
        {
            try
            {
                // The wire names are code, order_type, qty and price; when no price argument is
                // given, 0 is sent.
                var body = new { code, order_type = orderType, qty, price };
                var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                var response = await EnginePostAsync("/order/trade", content);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    // The engine's own success flag decides the result, so a 200 response can
                    // still report failure along with the engine's message.
                    bool s = doc.RootElement.TryGetProperty("success", out var sEl) && sEl.GetBoolean();
                    string m = doc.RootElement.TryGetProperty("message", out var mEl) ? (mEl.GetString() ?? "") : "";
                    return (s, m);
                }
                // The message embeds the status code's enum name, for example InternalServerError
                // for a 500.
                return (false, $"서버 통신 실패 (HTTP {response.StatusCode})");
            }
            catch (Exception ex)
            {
                // Any exception, whether a timeout, a connection error or malformed JSON, is
                // reported with the network-error prefix.
                return (false, $"네트워크 오류: {ex.Message}");
            }
        }

        // --- Bot/System APIs ---
        public async Task<BotControlResponse?> ControlBotAsync(bool enable)
        {
            try
            {
                // Posts {"enable": true} or {"enable": false}. A null result covers both an HTTP
                // error and an exception.
                var content = new StringContent(JsonSerializer.Serialize(new { enable }), Encoding.UTF8, "application/json");
                var response = await EnginePostAsync("/bot/control", content);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<BotControlResponse>(json, _jsonOptions);
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        public async Task<BotStatusResponse?> GetBotStatusAsync()
        {
            try
            {
                var response = await EngineGetAsync("/bot/status");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<BotStatusResponse>(content, _jsonOptions);
                }
                return null;
            }
            catch { return null; }
        }

        public async Task<string> GetPublicIpAsync()
        {
            try
            {
                var response = await EngineGetAsync("/system/ip");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    // Only public_ip is read. A missing property, a JSON null value, an HTTP
                    // failure or an exception all yield the same placeholder text.
                    if (doc.RootElement.TryGetProperty("public_ip", out var ipEl)) return ipEl.GetString() ?? "확인 불가";
                }
                return "확인 불가";
            }
            catch { return "확인 불가"; }
        }

        public async Task<bool> IsVaultUnlockedAsync()
        {
            try
            {
                var r = await EngineGetAsync("/session/status");
                if (!r.IsSuccessStatusCode) return false;
                var json = await r.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // Anything other than an explicit true vault_unlocked reports locked, including
                // error statuses and an unreachable engine.
                return doc.RootElement.TryGetProperty("vault_unlocked", out var el) && el.GetBoolean();
            }
            catch { return false; }
        }

        public async Task<bool> UnlockVaultAsync(string username, string password)
        {
            try
            {
                // Unlocking is a fresh login with force_takeover set, followed by passing the new
                // session token, the password, and the vault salt and epoch to the engine. It
                // succeeds only if both steps succeed. It relies on _authServerBaseUrl and
                // _engineBaseUrl already pointing at the intended servers.
                var response = await LoginUserAsync(username, password, Environment.MachineName, forceTakeover: true);
                if (!response.Success) return false;
                return await AttachEngineSessionAsync(
                    username,
                    response.SessionToken,
                    password,
                    response.VaultSalt,
                    response.VaultKeyEpoch);
            }
            catch { return false; }
        }

        public async Task<string> GetVaultJsonAsync()
        {
            try
            {
                var r = await EngineGetAsync("/settings/vault");
                // Returns the raw JSON text without parsing it; an empty string signals any
                // failure.
                return r.IsSuccessStatusCode ? await r.Content.ReadAsStringAsync() : "";
            }
            catch { return ""; }
        }

        public async Task<bool> SaveVaultAsync(object vaultPayload)
        {
            try
            {
                // vaultPayload is serialized by its runtime type with default options, so its own
                // property names go over the wire.
                var c = new StringContent(JsonSerializer.Serialize(vaultPayload), Encoding.UTF8, "application/json");
                var r = await EnginePostAsync("/settings/vault", c);
                return r.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks each auth candidate in order, skips any that IsTrustedBase rejects, and pins
        /// _authServerBaseUrl to the first one returning a success status. With default settings,
        /// the configured server is tried first. The plain-HTTP remote address is skipped because
        /// it is neither HTTPS, nor loopback, nor under ServerBase, and the localhost candidate is
        /// tried last.
        /// </summary>
        public async Task<(bool Reachable, long LatencyMs)> CheckAuthServerHealthAsync()
        {
            var client = Shared;
            foreach (var url in _authServerCandidates)
            {
                if (!IsTrustedBase(url)) continue;
                try
                {
                    // Latency covers the whole GET, including connection setup, and is reported
                    // only for the candidate that succeeds. Each failing candidate can take up to
                    // the client-wide timeout.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var resp = await client.GetAsync($"{url}/api/health");
                    sw.Stop();
                    if (resp.IsSuccessStatusCode)
                    {
                        _authServerBaseUrl = url;
                        return (true, sw.ElapsedMilliseconds);
                    }
                }
                catch { }
            }
            // A result of (false, 0) leaves _authServerBaseUrl at its previous value.
            return (false, 0);
        }

        public async Task<bool> AttachEngineSessionAsync(
            string username,
            string sessionToken,
            string password,
            string vaultSalt,
            int vaultKeyEpoch)
        {
            // Returns false before any network call when the pinned engine address is untrusted.
            // So after GetHealthAsync settles on the plain-HTTP fallback, the password and session
            // token are never sent.
            if (!IsTrustedBase(_engineBaseUrl)) return false;
            try
            {
                var client = Shared;
                var body = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        username,
                        session_token = sessionToken,
                        password,
                        vault_salt = vaultSalt,
                        vault_key_epoch = vaultKeyEpoch
                    }),
                    Encoding.UTF8,
                    "application/json");
                // Success is only the HTTP status; the engine's response body is not read.
                var response = await client.PostAsync($"{_engineBaseUrl}/session", body);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task DetachEngineSessionAsync()
        {
            try
            {
                // Every outcome, including an HTTP error, is ignored, and the method always
                // completes normally. It does not check IsTrustedBase, and the body it sends is an
                // empty JSON object.
                await Shared.PostAsync(
                    $"{_engineBaseUrl}/session/logout",
                    new StringContent("{}", Encoding.UTF8, "application/json"));
            }
            catch { }
        }

        // --- 인증 및 구독 관리 API ---
        public async Task<AuthResponse> LoginUserAsync(string username, string password, string deviceName = "", bool forceTakeover = false)
        {
            try
            {
                var client = Shared;
                // device_name falls back to the machine name when an empty one is given;
                // force_takeover is sent as given.
                var content = new StringContent(JsonSerializer.Serialize(new { username, password, device_name = string.IsNullOrEmpty(deviceName) ? Environment.MachineName : deviceName, force_takeover = forceTakeover }), Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{_authServerBaseUrl}/api/auth/login", content);
                var resStr = await response.Content.ReadAsStringAsync();
                // The body is parsed whatever the HTTP status, so an error response with a JSON
                // body comes back as the server's own AuthResponse. A non-JSON body throws and is
                // reported through the connection-failure message.
                var parsed = JsonSerializer.Deserialize<AuthResponse>(resStr, _jsonOptions);
                return parsed ?? new AuthResponse { Success = false, Message = "인증 서버 응답 처리 실패" };
            }
            catch (Exception ex)
            {
                return new AuthResponse { Success = false, Message = $"인증 서버에 연결할 수 없습니다. ({ex.Message})" };
            }
        }

        public async Task<HeartbeatResponse> HeartbeatAuthAsync(string username, string sessionToken)
        {
            try
            {
                var client = Shared;
                var content = new StringContent(JsonSerializer.Serialize(new { username, session_token = sessionToken, device_name = Environment.MachineName }), Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{_authServerBaseUrl}/api/auth/heartbeat", content);
                var resStr = await response.Content.ReadAsStringAsync();
                // A JSON null body yields a new HeartbeatResponse with whatever values that type
                // initializes.
                return JsonSerializer.Deserialize<HeartbeatResponse>(resStr, _jsonOptions) ?? new HeartbeatResponse();
            }
            catch
            {
                // When the request or parsing throws, the result reports Status "ok" rather than
                // an error value.
                return new HeartbeatResponse { Status = "ok" };
            }
        }

        public async Task LogoutAuthAsync(string username, string sessionToken)
        {
            try
            {
                var client = Shared;
                var content = new StringContent(JsonSerializer.Serialize(new { username, session_token = sessionToken }), Encoding.UTF8, "application/json");
                // The response is not inspected, and any exception is swallowed, so the method
                // always completes normally.
                await client.PostAsync($"{_authServerBaseUrl}/api/auth/logout", content);
            }
            catch { }
        }

        public async Task<(bool isAvailable, string message)> CheckUsernameDuplicateAsync(string username)
        {
            try
            {
                var client = Shared;
                // The username is percent-escaped into the query. The body is parsed regardless of
                // status, and a missing available property counts as not available.
                var response = await client.GetAsync($"{_authServerBaseUrl}/api/auth/check-username?username={Uri.EscapeDataString(username)}");
                var resStr = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(resStr);
                bool isAvailable = doc.RootElement.TryGetProperty("available", out var availEl) && availEl.GetBoolean();
                string message = doc.RootElement.TryGetProperty("message", out var msgEl) ? (msgEl.GetString() ?? "") : "";
                return (isAvailable, message);
            }
            catch (Exception ex)
            {
                // A connection or parse failure reports the name as unavailable, together with the
                // error text.
                return (false, $"서버 연결 실패: {ex.Message}");
            }
        }

        public async Task<AuthResponse> RegisterUserAsync(string username, string password, string name)
        {
            try
            {
                var client = Shared;
                // Sends username, password and name, and, like login, parses the body regardless
                // of HTTP status.
                var content = new StringContent(JsonSerializer.Serialize(new { username, password, name }), Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{_authServerBaseUrl}/api/auth/register", content);
                var resStr = await response.Content.ReadAsStringAsync();
                var parsed = JsonSerializer.Deserialize<AuthResponse>(resStr, _jsonOptions);
                return parsed ?? new AuthResponse { Success = false, Message = "회원가입 응답 처리 실패" };
            }
            catch (Exception ex)
            {
                return new AuthResponse { Success = false, Message = $"인증 서버에 연결할 수 없습니다. ({ex.Message})" };
            }
        }

        // --- 🔔 Telegram API ---
        public async Task<(bool success, string message)> SendTelegramTestAsync(string botToken = "", string chatId = "")
        {
            try
            {
                // An empty botToken or chatId is sent as an empty string rather than omitted.
                var payload = new { bot_token = botToken, chat_id = chatId };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await EnginePostAsync("/telegram/test", content);
                
                if (response.IsSuccessStatusCode)
                {
                    var resStr = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(resStr);
                    // GetProperty throws when success or message is missing, and the catch reports
                    // that as an engine connection failure.
                    bool success = doc.RootElement.GetProperty("success").GetBoolean();
                    string message = doc.RootElement.GetProperty("message").GetString() ?? "";
                    return (success, message);
                }
                return (false, "텔레그램 테스트 요청 실패 (서버 응답 오류)");
            }
            catch (Exception ex)
            {
                return (false, $"파이썬 엔진 연결 실패: {ex.Message}");
            }
        }

        // --- 🔔 시스템 알림 및 수신함 ---
        public async Task<NotificationResponse> GetNotificationsAsync()
        {
            try
            {
                var response = await EngineGetAsync("/notifications");
                if (response.IsSuccessStatusCode)
                {
                    var resStr = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<NotificationResponse>(resStr, _jsonOptions) ?? new NotificationResponse();
                }
            }
            catch { }
            // Every failure path, including a non-success status, returns an empty
            // NotificationResponse rather than null.
            return new NotificationResponse();
        }

        public async Task MarkNotificationReadAsync(int? id = null)
        {
            try
            {
                // A null id is serialized as {"id":null} under default options, and the request's
                // outcome is ignored.
                var content = new StringContent(JsonSerializer.Serialize(new { id }), Encoding.UTF8, "application/json");
                await EnginePostAsync("/notifications/read", content);
            }
            catch { }
        }
    }
}
