// Stand-in for the two servers the app talks to under one base address: the trading engine under
// /engine (accounts, orders, journal, vault, settings and notifications kept in memory; it reaches
// no broker and no Telegram server) and the licence/sign-in server under /api, which always
// refuses.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TraderServerStub;

public class Holding
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public double BuyPrice { get; set; }
    public double HighestPrice { get; set; }
    public string BuyTime { get; set; } = "";
}

public class JournalEntry
{
    public string OrderId { get; set; } = "";
    public string Time { get; set; } = "";
    public string BuyTime { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public double BuyPrice { get; set; }
    public double SellPrice { get; set; }
    public int Qty { get; set; }
    public double ProfitKrw { get; set; }
    public double ProfitRate { get; set; }
    public double TotalAmount { get; set; }
    public bool IsWin { get; set; }
    public string Badge { get; set; } = "";
    public string BadgeColor { get; set; } = "";
}

public class Account
{
    public const double StartCash = 10_000_000;
    public double Deposit { get; set; } = StartCash;
    public List<Holding> Holdings { get; } = new();
    public List<JournalEntry> Journal { get; } = new();
}

public class Notification
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public bool IsRead { get; set; }
}

public record ModeInfo(string Mode, string ModeName, string Badge, bool IsMock, string AccountNo, string OwnerName);
public record LogLine(string Time, string Message);
public record ModeRequest(string? Mode);
public record OrderRequest(string? Code, string? OrderType, int Qty, double Price);
public record BotRequest(bool Enable);
public record SessionRequest(string? Username, string? SessionToken, string? Password);
public record TelegramRequest(string? BotToken, string? ChatId);
public record ReadRequest(int? Id);

public class EngineState
{
    public string Mode = "MOCK";
    public readonly Dictionary<string, Account> Accounts = new() { ["MOCK"] = new(), ["REAL"] = new() };
    public bool BotRunning;
    public string? LastRunTime;
    public readonly List<LogLine> Logs = new();
    public readonly List<Notification> Notifications = new();
    public int OrderSeq;
    public bool VaultUnlocked;
    public JsonObject Vault = new() { ["MOCK"] = new JsonObject(), ["REAL"] = new JsonObject(), ["TELEGRAM"] = new JsonObject() };
    public JsonObject Settings = new()
    {
        ["trading_style"] = "DAY_TRADING", ["allocation_pct"] = 10.0, ["max_holdings"] = 6, ["min_cash_buffer_pct"] = 30.0,
        ["first_take_profit_pct"] = 2.2, ["trailing_stop_callback_pct"] = 1.2, ["stop_loss_pct"] = -1.8,
        ["use_institutional_filter"] = true, ["use_sector_leader_priority"] = true, ["use_execution_power_filter"] = true,
        ["min_execution_power"] = 120.0, ["enable_smart_pyramiding"] = false, ["use_smart_overnight_poll"] = true,
        ["overnight_min_profit_pct"] = 2.5, ["overnight_unanswered_action"] = "SELL", ["run_in_background_on_close"] = true,
        ["auto_market_close_enabled"] = true, ["market_close_time"] = "15:18", ["enable_standalone_daemon"] = false,
        ["scan_interval_sec"] = 3, ["telegram_notifications"] = true
    };

    public Account Current => Accounts[Mode];

    public string VaultText(string entry, string key) => Vault[entry]?[key]?.GetValue<string>() ?? "";

    public void Log(string message)
    {
        Logs.Insert(0, new LogLine(DateTime.Now.ToString("HH:mm:ss"), message));
        if (Logs.Count > 100) Logs.RemoveAt(Logs.Count - 1);
    }

    public void Notify(string type, string title, string message) =>
        Notifications.Insert(0, new Notification
        {
            Id = Notifications.Count + 1, Type = type, Title = title, Message = message,
            Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });
}

public static class StubServer
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var market = new Market(Path.Combine(AppContext.BaseDirectory, "market.json"));
        var st = new EngineState();
        MapEngine(app.MapGroup("/engine"), app, market, st);
        MapLicence(app.MapGroup("/api"));
        return app;
    }

    private static object Quote(Stock s) => new { s.Code, s.Name, s.Price, s.ChangePct, s.Volume };

    private static ModeInfo Mode(EngineState st) => new(
        st.Mode, st.Mode == "REAL" ? "실전투자" : "모의투자", st.Mode == "REAL" ? "🔴 실전투자" : "🟡 모의투자",
        st.Mode != "REAL", st.VaultText(st.Mode, "account_no"), st.VaultText(st.Mode, "name"));

    private static void MapEngine(RouteGroupBuilder e, WebApplication app, Market market, EngineState st)
    {
        e.MapGet("/health", () =>
        {
            lock (st)
            {
                string key = st.VaultText(st.Mode, "api_key");
                var mode = Mode(st);
                return Results.Json(new
                {
                    Status = "ok", mode.Mode, mode.ModeName, mode.Badge, mode.AccountNo, mode.OwnerName,
                    TokenActive = st.VaultUnlocked, BotRunning = st.BotRunning, mode.IsMock,
                    ApiKeyPreview = key.Length == 0 ? "" : key[..Math.Min(4, key.Length)] + "****",
                    UniverseSize = market.Stocks.Count
                });
            }
        });

        e.MapPost("/shutdown", () =>
        {
            _ = Task.Run(async () => { await Task.Delay(200); await app.StopAsync(); });
            return Results.Json(new { Success = true, Message = "엔진을 종료합니다." });
        });

        e.MapPost("/account/mode", (ModeRequest req) =>
        {
            if (req.Mode is not ("MOCK" or "REAL")) return Results.BadRequest(new { Message = "mode는 MOCK 또는 REAL이어야 합니다." });
            lock (st) { st.Mode = req.Mode; return Results.Json(Mode(st)); }
        });

        e.MapGet("/settings", () => { lock (st) return Results.Json(st.Settings); });
        e.MapPost("/settings", (JsonObject body) =>
        {
            lock (st) { foreach (var (k, v) in body) st.Settings[k] = v?.DeepClone(); }
            return Results.Json(new { Success = true });
        });

        e.MapGet("/market/watchlist", (string? q) =>
        {
            var list = string.IsNullOrEmpty(q) ? market.Stocks
                : q == "LEADERS" ? market.Leaders()
                : market.Stocks.Where(s => s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Code.Contains(q)).ToList();
            return list.Select(Quote);
        });

        e.MapGet("/market/quote", (string? code) => market.Find(code) is { } s ? Results.Json(Quote(s)) : Results.NotFound());
        e.MapGet("/market/candles", (string? code, string? timeframe) =>
            market.Find(code) is { } s ? market.Candles(s, timeframe ?? "5m") : new List<Candle>());
        e.MapGet("/market/flow/history", (string? code) => market.Find(code) is { } s ? Results.Json(market.FlowHistoryResponse(s)) : Results.NotFound());
        e.MapGet("/market/flow", (string? code) => market.Find(code) is { } s ? Results.Json(market.Flow(s)) : Results.NotFound());
        e.MapGet("/market/news", (string? code) => market.Find(code)?.News ?? new List<NewsItem>());
        e.MapGet("/market/sectors", () => market.Sectors());
        e.MapGet("/market/orderbook", (string? code) => market.Find(code) is { } s ? Results.Json(market.Orderbook(s)) : Results.NotFound());
        e.MapGet("/strategy/analyze", (string? code) => market.Find(code) is { } s ? Results.Json(market.Strategy(s)) : Results.NotFound());

        e.MapGet("/account/balance", () =>
        {
            lock (st)
            {
                var acc = st.Current;
                string style = st.Settings["trading_style"]?.GetValue<string>() ?? "DAY_TRADING";
                var holdings = acc.Holdings.Select(h =>
                {
                    double cur = market.Find(h.Code)?.Price ?? h.BuyPrice;
                    h.HighestPrice = Math.Max(h.HighestPrice, cur);
                    return new
                    {
                        h.Code, h.Name, h.Qty, h.BuyPrice, CurrentPrice = cur, h.HighestPrice, Strategy = style,
                        IsHalfSold = false, TrailingStopActive = false,
                        EvalProfit = (cur - h.BuyPrice) * h.Qty, EvalProfitRate = Math.Round((cur / h.BuyPrice - 1) * 100, 2)
                    };
                }).ToList();
                double buy = holdings.Sum(h => h.BuyPrice * h.Qty), eval = holdings.Sum(h => h.CurrentPrice * h.Qty);
                double assets = acc.Deposit + eval, total = assets - Account.StartCash;
                var mode = Mode(st);
                return Results.Json(new
                {
                    mode.IsMock, mode.Mode, mode.ModeName, mode.Badge, mode.AccountNo, mode.OwnerName,
                    acc.Deposit, TotalBuyAmount = buy, TotalEvalAmount = eval, TotalAssets = assets,
                    UnrealizedProfit = eval - buy, UnrealizedProfitRate = buy > 0 ? Math.Round((eval - buy) / buy * 100, 2) : 0,
                    TotalProfit = total, TotalProfitRate = Math.Round(total / Account.StartCash * 100, 2),
                    CumulativeRealizedProfit = acc.Journal.Sum(j => j.ProfitKrw), Holdings = holdings
                });
            }
        });

        e.MapPost("/order/trade", (OrderRequest req) =>
        {
            lock (st) return Results.Json(Trade(st, market, req));
        });

        e.MapGet("/account/analytics", (string? period) => { lock (st) return Results.Json(Analytics(st, period ?? "ALL")); });

        e.MapPost("/account/trades/reset", () =>
        {
            lock (st) st.Current.Journal.Clear();
            return Results.Json(new { Success = true, Message = "매매일지를 초기화했습니다." });
        });

        e.MapPost("/account/trades/reconcile", () =>
        {
            lock (st)
            {
                var seen = new HashSet<string>();
                int purged = st.Current.Journal.RemoveAll(j => !seen.Add(j.OrderId));
                return Results.Json(new { Success = true, PurgedCount = purged, Message = $"중복 기록 {purged}건을 정리했습니다." });
            }
        });

        e.MapPost("/bot/control", (BotRequest req) =>
        {
            lock (st)
            {
                st.BotRunning = req.Enable;
                if (req.Enable) st.LastRunTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string msg = req.Enable ? "🟢 AI 자동매매를 가동했습니다." : "⚪ AI 자동매매를 정지했습니다.";
                st.Log(msg);
                return Results.Json(new { IsRunning = st.BotRunning, Message = msg });
            }
        });

        e.MapGet("/bot/status", () =>
        {
            lock (st)
            {
                var mode = Mode(st);
                return Results.Json(new { IsRunning = st.BotRunning, st.LastRunTime, Logs = st.Logs.ToList(), mode.Mode, mode.Badge });
            }
        });

        e.MapGet("/system/ip", (HttpContext ctx) =>
        {
            var ip = ctx.Connection.RemoteIpAddress;
            return new { PublicIp = (ip is { IsIPv4MappedToIPv6: true } ? ip.MapToIPv4() : ip)?.ToString() ?? "" };
        });

        e.MapPost("/session", (SessionRequest req) =>
        {
            if (string.IsNullOrEmpty(req.Username) || string.IsNullOrEmpty(req.SessionToken) || string.IsNullOrEmpty(req.Password))
                return Results.BadRequest(new { Message = "세션 정보가 부족합니다." });
            lock (st) st.VaultUnlocked = true;
            return Results.Json(new { VaultUnlocked = true });
        });
        e.MapGet("/session/status", () => new { VaultUnlocked = st.VaultUnlocked });
        e.MapPost("/session/logout", () => { lock (st) st.VaultUnlocked = false; return new { VaultUnlocked = false }; });

        e.MapGet("/settings/vault", () =>
        {
            lock (st) return st.VaultUnlocked ? Results.Json(new JsonObject { ["vault"] = st.Vault.DeepClone() }) : Results.StatusCode(403);
        });
        e.MapPost("/settings/vault", (JsonObject body) =>
        {
            lock (st)
            {
                if (!st.VaultUnlocked) return Results.StatusCode(403);
                foreach (var (from, to) in new[] { ("mock", "MOCK"), ("real", "REAL"), ("telegram", "TELEGRAM") })
                    if (body[from] is JsonObject entry) st.Vault[to] = entry.DeepClone();
                return Results.Json(new { Success = true });
            }
        });

        e.MapPost("/telegram/test", (TelegramRequest req) =>
        {
            string token, chat;
            lock (st)
            {
                token = string.IsNullOrEmpty(req.BotToken) ? st.VaultText("TELEGRAM", "bot_token") : req.BotToken;
                chat = string.IsNullOrEmpty(req.ChatId) ? st.VaultText("TELEGRAM", "chat_id") : req.ChatId;
            }
            if (token.Length == 0) return new { Success = false, Message = "Bot Token이 없습니다. 보안 금고에 입력해 주세요." };
            if (chat.Length == 0) return new { Success = false, Message = "Chat ID가 없습니다. 보안 금고에 입력해 주세요." };
            return new { Success = true, Message = $"Chat ID {chat}(으)로 테스트 메시지 요청을 받았습니다. (스탠드인: 텔레그램으로 발송하지 않음)" };
        });

        e.MapGet("/notifications", () =>
        {
            lock (st) return Results.Json(new { UnreadCount = st.Notifications.Count(n => !n.IsRead), Notifications = st.Notifications.ToList() });
        });
        e.MapPost("/notifications/read", (ReadRequest req) =>
        {
            lock (st) foreach (var n in st.Notifications.Where(n => req.Id == null || n.Id == req.Id)) n.IsRead = true;
            return Results.Json(new { Success = true });
        });
    }

    private static object Trade(EngineState st, Market market, OrderRequest req)
    {
        var stock = market.Find(req.Code);
        if (stock == null) return new { Success = false, Message = $"알 수 없는 종목코드입니다: {req.Code}" };
        if (req.Qty <= 0) return new { Success = false, Message = "주문 수량은 1주 이상이어야 합니다." };
        if (req.OrderType is not ("BUY" or "SELL")) return new { Success = false, Message = $"알 수 없는 주문 유형입니다: {req.OrderType}" };

        var acc = st.Current;
        double price = req.Price > 0 ? req.Price : stock.Price, amount = price * req.Qty;
        var holding = acc.Holdings.FirstOrDefault(h => h.Code == stock.Code);
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        if (req.OrderType == "BUY")
        {
            if (amount > acc.Deposit) return new { Success = false, Message = $"예수금이 부족합니다. (필요 {amount:N0}원 / 보유 {acc.Deposit:N0}원)" };
            acc.Deposit -= amount;
            if (holding == null) acc.Holdings.Add(holding = new Holding { Code = stock.Code, Name = stock.Name, BuyTime = now });
            holding.BuyPrice = (holding.BuyPrice * holding.Qty + amount) / (holding.Qty + req.Qty);
            holding.Qty += req.Qty;
            holding.HighestPrice = Math.Max(holding.HighestPrice, price);
            st.Notify("BUY", "매수 체결", $"{stock.Name} {req.Qty}주 {price:N0}원 매수 체결");
            st.Log($"🔴 [매수 체결] {stock.Name} {req.Qty}주 @ {price:N0}원");
            return new { Success = true, Message = $"{stock.Name} {req.Qty}주 매수 체결 ({price:N0}원)" };
        }

        int held = holding?.Qty ?? 0;
        if (holding == null || req.Qty > held) return new { Success = false, Message = $"보유 수량({held}주)보다 많이 매도할 수 없습니다." };
        acc.Deposit += amount;
        double profit = (price - holding.BuyPrice) * req.Qty;
        bool win = profit > 0;
        acc.Journal.Insert(0, new JournalEntry
        {
            OrderId = $"ORD-{++st.OrderSeq:D6}", Time = now, BuyTime = holding.BuyTime, Code = stock.Code, Name = stock.Name,
            BuyPrice = holding.BuyPrice, SellPrice = price, Qty = req.Qty, ProfitKrw = profit,
            ProfitRate = Math.Round((price / holding.BuyPrice - 1) * 100, 2), TotalAmount = amount, IsWin = win,
            Badge = win ? "🟢 익절" : "🔵 손절", BadgeColor = win ? "#10B981" : "#3B82F6"
        });
        holding.Qty -= req.Qty;
        if (holding.Qty == 0) acc.Holdings.Remove(holding);
        st.Notify("SELL", "매도 체결", $"{stock.Name} {req.Qty}주 {price:N0}원 매도 체결 (손익 {profit:N0}원)");
        st.Log($"🔵 [매도 체결] {stock.Name} {req.Qty}주 @ {price:N0}원");
        return new { Success = true, Message = $"{stock.Name} {req.Qty}주 매도 체결 ({price:N0}원)" };
    }

    private static object Analytics(EngineState st, string period)
    {
        var today = DateTime.Today;
        var from = period switch { "TODAY" => today, "7D" => today.AddDays(-6), "30D" => today.AddDays(-29), _ => DateTime.MinValue };
        var trades = st.Current.Journal.Where(j => DateTime.Parse(j.Time) >= from).ToList();
        var wins = trades.Where(j => j.IsWin).ToList();
        var losses = trades.Where(j => !j.IsWin).ToList();
        double grossWin = wins.Sum(j => j.ProfitKrw), grossLoss = -losses.Sum(j => j.ProfitKrw);
        double invested = trades.Sum(j => j.BuyPrice * j.Qty), realized = trades.Sum(j => j.ProfitKrw);
        object BestWorst(JournalEntry? j) => j == null ? new { Name = "-", ProfitKrw = 0.0, ProfitRate = 0.0 } : new { j.Name, j.ProfitKrw, j.ProfitRate };
        var daily = trades.GroupBy(j => j.Time[..10]).Select(g =>
        {
            double inv = g.Sum(j => j.BuyPrice * j.Qty), profit = g.Sum(j => j.ProfitKrw);
            int w = g.Count(j => j.IsWin);
            return new
            {
                Date = g.Key, TradesCount = g.Count(), WinCount = w, LossCount = g.Count() - w,
                WinRate = Math.Round(w * 100.0 / g.Count(), 2), TotalInvested = inv, TotalReturn = g.Sum(j => j.TotalAmount),
                ProfitKrw = profit, ProfitRate = Math.Round(profit / inv * 100, 2),
                StocksSummary = string.Join(", ", g.Select(j => j.Name).Distinct())
            };
        }).ToList();
        return new
        {
            st.Mode, TotalRealizedProfit = realized, TotalProfitRate = invested > 0 ? Math.Round(realized / invested * 100, 2) : 0,
            WinCount = wins.Count, LossCount = losses.Count,
            WinRate = trades.Count > 0 ? Math.Round(wins.Count * 100.0 / trades.Count, 2) : 0,
            ProfitFactor = grossLoss > 0 ? Math.Round(grossWin / grossLoss, 2) : grossWin > 0 ? 99.99 : 0,
            AvgWin = wins.Count > 0 ? Math.Round(grossWin / wins.Count) : 0,
            AvgLoss = losses.Count > 0 ? Math.Round(-grossLoss / losses.Count) : 0,
            BestTrade = BestWorst(wins.MaxBy(j => j.ProfitKrw)), WorstTrade = BestWorst(losses.MinBy(j => j.ProfitKrw)),
            Journal = trades, DailyBreakdown = daily
        };
    }

    private static void MapLicence(RouteGroupBuilder api)
    {
        const string refused = "이 라이선스 서버(스탠드인)는 모든 로그인과 가입을 거부합니다.";
        api.MapGet("/health", () => new { Status = "ok" });
        api.MapPost("/auth/login", () => new { Success = false, Message = refused });
        api.MapPost("/auth/register", () => new { Success = false, Message = refused });
        api.MapGet("/auth/check-username", () => new { Available = false, Message = "스탠드인 서버는 신규 가입을 받지 않습니다." });
        api.MapPost("/auth/heartbeat", () => new { Status = "kicked", Message = "인증된 세션이 없습니다. 다시 로그인해 주세요." });
        api.MapPost("/auth/logout", () => new { Success = true });
    }
}
