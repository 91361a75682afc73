/*
 * Exercises ApiService end to end over HTTP against a server that StandIn starts in-process and
 * shares across these classes. Each class gets its own ApiService, but they all reach the same
 * server. Test parallelization is switched off for the assembly, so tests run one at a time. State
 * carries from one test to the next on the shared server: holdings, deposit, journal,
 * notifications, bot state, mode, settings and vault session. To cope with this, tests compare
 * before and after values, reset state first, or restore it in finally blocks. The shutdown test
 * starts a private server so that stopping it leaves the shared one running.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace KiwoomAutoTraderUI.Tests;

public class StartAndDashboardTests
{
    /// <summary>
    /// StandIn.Api sets KIWOOM_SERVER_BASE to the lazily started shared base before constructing,
    /// so every instance of this field targets one server.
    /// </summary>
    private readonly ApiService _api = StandIn.Api();

    [Fact]
    public async Task Start_HealthAnswersFromTheEngine()
    {
        var health = await _api.GetHealthAsync();
        Assert.NotNull(health);
        Assert.Equal("ok", health!.Status);
        Assert.Equal(8, health.UniverseSize);
        // This holds in either mode, because IsMock must simply agree with whether Mode is "MOCK".
        Assert.Equal(health.Mode == "MOCK", health.IsMock);
    }

    [Fact]
    public async Task Dashboard_BalanceWatchlistQuoteAndBotLog()
    {
        var balance = await _api.GetBalanceAsync();
        Assert.NotNull(balance);
        // Total assets must equal cash deposit plus the evaluated value of holdings.
        Assert.Equal(balance!.Deposit + balance.TotalEvalAmount, balance.TotalAssets);

        var watchlist = await _api.GetWatchlistAsync();
        Assert.Equal(8, watchlist.Count);
        var quote = await _api.GetQuoteAsync("005930");
        Assert.Equal("삼성전자", quote!.Name);
        Assert.Equal("72,500원", quote.PriceFormatted);
        // An unknown code yields null rather than an exception.
        Assert.Null(await _api.GetQuoteAsync("999999"));

        // Stopping first means the first log entry should be the stop message ("정지").
        await _api.ControlBotAsync(false);
        var status = await _api.GetBotStatusAsync();
        Assert.False(status!.IsRunning);
        Assert.Contains("정지", status.Logs[0].Message);
    }

    [Fact]
    public async Task Watchlist_SearchByNameOrCodeAndLeadersPerSector()
    {
        Assert.Equal(new[] { "035720" }, (await _api.GetWatchlistAsync("카카오")).Select(s => s.Code));
        // The search matches code fragments as well as names; "0006" selects only 000660.
        Assert.Equal(new[] { "000660" }, (await _api.GetWatchlistAsync("0006")).Select(s => s.Code));

        // "LEADERS" is a reserved query that returns the four leader codes in this fixed order
        // instead of a text search.
        var leaders = await _api.GetWatchlistAsync("LEADERS");
        Assert.Equal(new[] { "247540", "000660", "035720", "005380" }, leaders.Select(s => s.Code));
    }

    [Fact]
    public async Task Sectors_RankedByAverageChangeWithLeaders()
    {
        var sectors = await _api.GetSectorsAsync();
        Assert.Equal(new[] { "반도체", "2차전지", "인터넷", "자동차" }, sectors!.Sectors.Select(s => s.Name));
        // Ranks must run 1 to 4 with no gaps, in the same order as the list.
        Assert.Equal(Enumerable.Range(1, 4), sectors.Sectors.Select(s => s.Rank));
        Assert.Equal("000660", sectors.Sectors[0].LeaderCode);
        Assert.Equal(2, sectors.Sectors[0].Stocks.Count);
        Assert.Equal(4, sectors.LeaderStocks.Count);
    }

    [Fact]
    public async Task PublicIp_IsTheCallersAddress()
    {
        // The test client connects over loopback, so the address it reports is 127.0.0.1.
        Assert.Equal("127.0.0.1", await _api.GetPublicIpAsync());
    }
}

public class SelectedStockTests
{
    private readonly ApiService _api = StandIn.Api();

    [Fact]
    public async Task Details_CandlesFlowStrategyOrderbookNews()
    {
        var candles = await _api.GetCandlesAsync("005930", "1m");
        Assert.Equal(60, candles.Count);
        // The last one-minute candle closes at the quote price 72,500 asserted in the dashboard
        // test.
        Assert.Equal(72500, candles[^1].Close);
        Assert.Matches(@"^\d\d:\d\d$", candles[0].Time);
        Assert.All(candles, c => Assert.True(c.High >= Math.Max(c.Open, c.Close) && c.Low <= Math.Min(c.Open, c.Close)));
        // Two calls must serialize to identical JSON, so candle data for a code is deterministic
        // rather than random per request.
        Assert.Equal(JsonSerializer.Serialize(candles), JsonSerializer.Serialize(await _api.GetCandlesAsync("005930", "1m")));
        Assert.Matches(@"^\d{4}-\d\d-\d\d$", (await _api.GetCandlesAsync("005930", "1d"))[0].FullDate);
        // An unknown code gives an empty list rather than null.
        Assert.Empty(await _api.GetCandlesAsync("999999", "5m"));

        var history = await _api.GetFlowHistoryAsync("005930");
        Assert.Equal(8, history!.History.Count);
        // The five-day totals sum only the first five of the eight history rows.
        Assert.Equal(history.History.Take(5).Sum(r => r.ForeignBuy), history.Foreign5dTotal);
        Assert.Equal(history.History.Take(5).Sum(r => r.OrganBuy), history.Organ5dTotal);
        var flow = await _api.GetForeignFlowAsync("005930");
        // The current foreign flow is the first history row.
        Assert.Equal(history.History[0].ForeignBuy, flow!.ForeignBuy);
        Assert.Equal(flow.ForeignBuy > 0 && flow.OrganBuy > 0, flow.IsDoubleBuy);

        var strategy = await _api.GetStrategyAsync("005930");
        Assert.InRange(strategy!.Score, 0, 100);
        Assert.NotEmpty(strategy.Reasons);
        // The target is 2.2% above the price: 72,500 × 1.022 = 74,095.
        Assert.Equal(Math.Round(72500 * 1.022), strategy.TargetPrice);
        // Signal bands run: at least 80 is STRONG_BUY, at least 60 is BUY, above 40 is HOLD, above
        // 20 is SELL. So a score of exactly 40 maps to SELL and exactly 20 maps to STRONG_SELL.
        Assert.Equal(strategy.Score >= 80 ? "STRONG_BUY" : strategy.Score >= 60 ? "BUY" : strategy.Score > 40 ? "HOLD" : strategy.Score > 20 ? "SELL" : "STRONG_SELL", strategy.Signal);

        var book = await _api.GetOrderbookAsync("005930");
        // Asks step up by 100 from 72,600 and bids step down from 72,400, so the 72,500 price
        // itself sits on neither side.
        Assert.Equal(new double[] { 73000, 72900, 72800, 72700, 72600 }, book!.Asks.Select(a => a.Price));
        Assert.Equal(new double[] { 72400, 72300, 72200, 72100, 72000 }, book.Bids.Select(b => b.Price));
        // Volumes are summed as long so a deep book cannot overflow int.
        Assert.Equal(book.Asks.Sum(a => (long)a.Volume), book.TotalAskVol);
        // The order book's execution power must equal the strategy's orderbook-power indicator.
        Assert.Equal(strategy.Indicators.OrderbookPower, book.ExecutionPower);

        var news = await _api.GetStockNewsAsync("005930");
        Assert.Equal(2, news.Count);
        Assert.StartsWith("https://", news[0].Url);
    }
}

public class OrderAndAnalyticsTests
{
    private readonly ApiService _api = StandIn.Api();

    /// <summary>
    /// Returns 0 when the code is not held, so tests work from whatever quantity earlier tests left
    /// behind.
    /// </summary>
    private async Task<int> HeldAsync(string code) =>
        (await _api.GetBalanceAsync())!.Holdings.FirstOrDefault(h => h.Code == code)?.Qty ?? 0;

    [Fact]
    public async Task BuyThenSell_MovesHoldingDepositAndJournal()
    {
        var before = (await _api.GetBalanceAsync())!;
        int held = await HeldAsync("035720");

        Assert.True((await _api.ExecuteOrderAsync("035720", "BUY", 10)).success);
        var afterBuy = (await _api.GetBalanceAsync())!;
        Assert.Equal(before.Deposit - 438500, afterBuy.Deposit);
        Assert.Equal(held + 10, afterBuy.Holdings.Single(h => h.Code == "035720").Qty);

        // Sells everything held, including the 10 just bought, at a limit of 45,000, so the
        // holding should disappear.
        var (ok, msg) = await _api.ExecuteOrderAsync("035720", "SELL", held + 10, 45000);
        Assert.True(ok, msg);
        var afterSell = (await _api.GetBalanceAsync())!;
        Assert.DoesNotContain(afterSell.Holdings, h => h.Code == "035720");
        // The deposit rises by exactly price × quantity, so no fee is expected to be deducted.
        Assert.Equal(afterBuy.Deposit + 45000 * (held + 10), afterSell.Deposit);

        // Journal[0] is expected to be this most recent sale.
        var entry = (await _api.GetTradeAnalyticsAsync())!.Journal[0];
        Assert.Equal(("035720", 45000.0, held + 10, true), (entry.Code, entry.SellPrice, entry.Qty, entry.IsWin));
        // Profit is (sell − buy) × qty, compared to 6 decimal places; IsWin being true means
        // BuyPrice was below 45,000.
        Assert.Equal((45000 - entry.BuyPrice) * entry.Qty, entry.ProfitKrw, 6);
    }

    [Theory]
    [InlineData("999999", "BUY", 1, "알 수 없는 종목")]
    [InlineData("005930", "BUY", 0, "1주 이상")]
    [InlineData("005930", "HOLD", 1, "주문 유형")]
    [InlineData("005930", "BUY", 100000, "예수금이 부족")]
    [InlineData("000270", "SELL", 1, "보유 수량")]
    public async Task Order_RefusedWithAReason(string code, string type, int qty, string reason)
    {
        // Each row triggers one refusal: unknown code, zero quantity, an unsupported type, a
        // deposit too small for 100,000 shares, or a sale of 000270, which is not held.
        var (ok, msg) = await _api.ExecuteOrderAsync(code, type, qty);
        Assert.False(ok);
        Assert.Contains(reason, msg);
    }

    [Fact]
    public async Task Analytics_CountsWinsAndLossesInThePeriod()
    {
        // Clearing the journal first means the counts reflect only the two sales below.
        await _api.ResetTradesAsync();
        await _api.ExecuteOrderAsync("000270", "BUY", 3);
        await _api.ExecuteOrderAsync("000270", "SELL", 1, 100700);
        await _api.ExecuteOrderAsync("000270", "SELL", 2, 95700);

        var all = (await _api.GetTradeAnalyticsAsync("ALL"))!;
        Assert.Equal((1, 1, 50.0), (all.WinCount, all.LossCount, all.WinRate));
        // One buy price of 96,700 fits all the figures. Selling 1 share at 100,700 gains 4,000,
        // and selling 2 at 95,700 loses 2 × 1,000 = 2,000. That leaves a total of 2,000 and a
        // profit factor of 4,000 / 2,000 = 2.0.
        Assert.Equal(4000 - 2000, all.TotalRealizedProfit);
        Assert.Equal(2.0, all.ProfitFactor);
        Assert.Equal(("기아", "기아"), (all.BestTrade!.Name, all.WorstTrade!.Name));
        Assert.Equal(-2000, all.WorstTrade.ProfitKrw);
        var day = Assert.Single(all.DailyBreakdown);
        Assert.Equal((2, "기아"), (day.TradesCount, day.StocksSummary));
        // Both sales fall in the TODAY period as well.
        Assert.Equal(2, (await _api.GetTradeAnalyticsAsync("TODAY"))!.Journal.Count);

        Assert.True(await _api.ResetTradesAsync());
        var empty = (await _api.GetTradeAnalyticsAsync("7D"))!;
        Assert.Empty(empty.Journal);
        // With no trades, best and worst are placeholders named "-" rather than null.
        Assert.Equal(("-", "-"), (empty.BestTrade!.Name, empty.WorstTrade!.Name));
        var reconciled = await _api.ReconcileTradesAsync();
        // Reconciling an empty journal succeeds and purges nothing.
        Assert.Equal((true, 0), (reconciled.success, reconciled.purgedCount));
    }

    [Fact]
    public async Task Notifications_CountAfterAnOrderMarkOneAndAll()
    {
        // Marking everything read first means the unread count covers only these two orders.
        await _api.MarkNotificationReadAsync();
        await _api.ExecuteOrderAsync("005380", "BUY", 1);
        await _api.ExecuteOrderAsync("005380", "SELL", 1);
        var res = await _api.GetNotificationsAsync();
        Assert.Equal(2, res.UnreadCount);
        // Notifications are listed newest first, so the SELL comes before the BUY.
        Assert.Equal(("SELL", "BUY"), (res.Notifications[0].Type, res.Notifications[1].Type));

        // Marking by id clears only that notification, leaving one unread.
        await _api.MarkNotificationReadAsync(res.Notifications[0].Id);
        Assert.Equal(1, (await _api.GetNotificationsAsync()).UnreadCount);
        await _api.MarkNotificationReadAsync();
        Assert.Equal(0, (await _api.GetNotificationsAsync()).UnreadCount);
    }
}

public class BotModeAndSettingsTests
{
    private readonly ApiService _api = StandIn.Api();

    [Fact]
    public async Task Bot_StartAndStop()
    {
        var started = await _api.ControlBotAsync(true);
        Assert.True(started!.IsRunning);
        Assert.True((await _api.GetHealthAsync())!.BotRunning);
        // Starting the bot must record a last run time.
        Assert.NotNull((await _api.GetBotStatusAsync())!.LastRunTime);
        Assert.False((await _api.ControlBotAsync(false))!.IsRunning);
        Assert.False((await _api.GetBotStatusAsync())!.IsRunning);
    }

    [Fact]
    public async Task Mode_SwitchesAccountsAndRefusesUnknown()
    {
        try
        {
            Assert.True(await _api.SwitchAccountModeAsync("REAL"));
            var health = (await _api.GetHealthAsync())!;
            Assert.Equal(("REAL", false, "🔴 실전투자"), (health.Mode, health.IsMock, health.Badge));
            var real = (await _api.GetBalanceAsync())!;
            Assert.Equal(("REAL", 10_000_000.0), (real.Mode, real.Deposit));
            // An unknown mode is refused and REAL stays active.
            Assert.False(await _api.SwitchAccountModeAsync("PAPER"));
        }
        finally
        {
            // Switching back to MOCK in finally keeps later tests on the shared server in mock
            // mode even if an assertion fails.
            await _api.SwitchAccountModeAsync("MOCK");
        }
        Assert.Equal("MOCK", (await _api.GetBalanceAsync())!.Mode);
    }

    [Fact]
    public async Task Settings_RoundTripAndStrategyOfHoldings()
    {
        var original = (await _api.GetSettingsAsync())!;
        try
        {
            // Only three fields are set here; every other property keeps its TradingSettings
            // default until the original is restored.
            Assert.True(await _api.SaveSettingsAsync(new TradingSettings { TradingStyle = "SWING", MaxHoldings = 3, MinExecutionPower = 150 }));
            var saved = (await _api.GetSettingsAsync())!;
            Assert.Equal(("SWING", 3, 150.0), (saved.TradingStyle, saved.MaxHoldings, saved.MinExecutionPower));
            await _api.ExecuteOrderAsync("005930", "BUY", 1);
            // A new holding records the trading style that was active when it was bought.
            Assert.Equal("SWING", (await _api.GetBalanceAsync())!.Holdings.First(h => h.Code == "005930").Strategy);
            await _api.ExecuteOrderAsync("005930", "SELL", 1);
        }
        finally
        {
            await _api.SaveSettingsAsync(original);
        }
    }
}

public class VaultAndSignInTests
{
    private readonly ApiService _api = StandIn.Api();

    [Fact]
    public async Task Vault_LockedUntilAttachedThenSavesAndLoads()
    {
        // Detaching first makes the vault locked regardless of what earlier tests attached.
        await _api.DetachEngineSessionAsync();
        Assert.False(await _api.IsVaultUnlockedAsync());
        Assert.Equal("", await _api.GetVaultJsonAsync());
        Assert.False(await _api.SaveVaultAsync(new { }));
        // Attaching with an empty token is refused.
        Assert.False(await _api.AttachEngineSessionAsync("user", "", "pw", "", 1));

        Assert.True(await _api.AttachEngineSessionAsync("user", "token", "pw", "salt", 1));
        Assert.True(await _api.IsVaultUnlockedAsync());
        // Lowercase sections come back under uppercase keys ("MOCK", "TELEGRAM") inside a "vault"
        // property.
        Assert.True(await _api.SaveVaultAsync(new
        {
            mock = new { account_no = "8012-3456", api_key = "MOCKKEY123", secret_key = "s", name = "사용자 (모의)" },
            real = new { account_no = "", api_key = "", secret_key = "", name = "사용자" },
            telegram = new { bot_token = "123:abc", chat_id = "42" }
        }));
        using var doc = JsonDocument.Parse(await _api.GetVaultJsonAsync());
        var vault = doc.RootElement.GetProperty("vault");
        Assert.Equal("8012-3456", vault.GetProperty("MOCK").GetProperty("account_no").GetString());
        Assert.Equal("42", vault.GetProperty("TELEGRAM").GetProperty("chat_id").GetString());
        var health = (await _api.GetHealthAsync())!;
        // The key preview keeps the first four characters and masks the rest: "MOCKKEY123" becomes
        // "MOCK****".
        Assert.Equal(("8012-3456", "사용자 (모의)", "MOCK****", true), (health.AccountNo, health.OwnerName, health.ApiKeyPreview, health.TokenActive));
        // Called with no arguments, this succeeds with the saved telegram entry and names chat id
        // 42.
        var telegram = await _api.SendTelegramTestAsync();
        Assert.True(telegram.success);
        Assert.Contains("42", telegram.message);

        await _api.DetachEngineSessionAsync();
        Assert.False(await _api.IsVaultUnlockedAsync());
        // Once detached, a username and password alone cannot unlock the vault.
        Assert.False(await _api.UnlockVaultAsync("user", "pw"));
    }

    [Fact]
    public async Task Telegram_MissingTokenOrChatIdIsNamed()
    {
        await _api.AttachEngineSessionAsync("user", "token", "pw", "salt", 1);
        await _api.SaveVaultAsync(new { telegram = new { bot_token = "", chat_id = "" } });
        // Blank saved values and a detached session mean only the explicit arguments below are
        // checked.
        await _api.DetachEngineSessionAsync();

        var (ok, msg) = await _api.SendTelegramTestAsync("", "77");
        Assert.False(ok);
        Assert.Contains("Bot Token", msg);
        (ok, msg) = await _api.SendTelegramTestAsync("123:abc", "");
        Assert.False(ok);
        Assert.Contains("Chat ID", msg);
    }

    [Fact]
    public async Task SignIn_RefusedEverywhereButThePing()
    {
        var ping = await _api.CheckAuthServerHealthAsync();
        Assert.True(ping.Reachable);
        // Sign-in, registration and the duplicate check are all refused; only the reachability
        // ping succeeds.
        var login = await _api.LoginUserAsync("admin", "admin", "", true);
        Assert.False(login.Success);
        Assert.NotEmpty(login.Message);
        Assert.False((await _api.RegisterUserAsync("newuser", "pw12", "홍길동")).Success);
        Assert.False((await _api.CheckUsernameDuplicateAsync("newuser")).isAvailable);
        // A heartbeat reports the session as "kicked".
        Assert.Equal("kicked", (await _api.HeartbeatAuthAsync("admin", "DEV_BYPASS")).Status);
    }
}

public class ShutdownTests
{
    [Fact]
    public async Task Shutdown_StopsTheEngine()
    {
        // A private server is started so that shutting it down leaves the shared one untouched.
        var (app, baseUrl) = StandIn.Start();
        // Disposes the app even when an assertion fails.
        await using var _ = app;
        var api = StandIn.ApiFor(baseUrl);
        Assert.NotNull(await api.GetBalanceAsync());
        Assert.True(await api.ShutdownServerAsync());
        // Waits up to 5 seconds for the host to stop.
        await app.WaitForShutdownAsync(new CancellationTokenSource(5000).Token);
        // After shutdown, the balance call returns null instead of throwing.
        Assert.Null(await api.GetBalanceAsync());
    }
}
