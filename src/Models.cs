/*
 * Holds the data models the UI fills from the server's snake_case JSON. Each [JsonPropertyName]
 * ties a property to its JSON key, and the initializers supply values when a key is missing from
 * the payload. Read-only computed properties turn the raw numbers and codes into display text, hex
 * colors and opacity for binding; they keep no state and are worked out again on every read. The
 * classes nest: AccountBalance holds HoldingItem rows, TradeAnalyticsResponse holds journal, daily
 * and best/worst entries, BotStatusResponse holds LogItem rows and NotificationResponse holds
 * cards. Across the models, a non-negative profit or change is colored "#EF4444" and a negative
 * one "#3B82F6".
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace KiwoomAutoTraderUI;

/// <summary>
/// Login or authentication result. If the JSON leaves out a key, the defaults here apply: Role
/// "USER", Tier "PRO", IsActive 1 and VaultKeyEpoch 1. IsActive is an int, not a bool, so the JSON
/// has to carry a number for it.
/// </summary>
public class AuthResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonPropertyName("username")]
    public string Username { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("role")]
    public string Role { get; set; } = "USER";
    [JsonPropertyName("tier")]
    public string Tier { get; set; } = "PRO";
    [JsonPropertyName("valid_until")]
    public string ValidUntil { get; set; } = "";
    [JsonPropertyName("remaining_days")]
    public int RemainingDays { get; set; }
    [JsonPropertyName("license_token")]
    public string LicenseToken { get; set; } = "";
    [JsonPropertyName("session_token")]
    public string SessionToken { get; set; } = "";
    [JsonPropertyName("active_device")]
    public string ActiveDevice { get; set; } = "";
    [JsonPropertyName("active_ip")]
    public string ActiveIp { get; set; } = "";
    [JsonPropertyName("already_active")]
    public bool AlreadyActive { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
    [JsonPropertyName("extension_notice")]
    public string ExtensionNotice { get; set; } = "";
    [JsonPropertyName("added_days")]
    public int AddedDays { get; set; }
    [JsonPropertyName("is_active")]
    public int IsActive { get; set; } = 1;
    [JsonPropertyName("vault_salt")]
    public string VaultSalt { get; set; } = "";
    [JsonPropertyName("vault_key_epoch")]
    public int VaultKeyEpoch { get; set; } = 1;

    /// <summary>
    /// An ADMIN value in either Role or Tier wins over everything else. Next comes an exact "BASIC"
    /// match, and any other tier string falls through to the PRO label. For example, Role "USER"
    /// with Tier "TRIAL" shows as PRO.
    /// </summary>
    public string TierName => (Role == "ADMIN" || Tier == "ADMIN") ? "👑 마스터 관리자" : Tier == "BASIC" ? "🟢 BASIC 베이직" : "🟣 PRO 프로";
    /// <summary>
    /// The three color properties below repeat TierName's three-way test, so a new tier has to be
    /// added to all four properties or the label and colors will disagree.
    /// </summary>
    public string TierBadgeColor => (Role == "ADMIN" || Tier == "ADMIN") ? "#F59E0B" : Tier == "BASIC" ? "#10B981" : "#C084FC";
    public string TierBgColor => (Role == "ADMIN" || Tier == "ADMIN") ? "#451A03" : Tier == "BASIC" ? "#064E3B" : "#2E1065";
    public string TierBorderColor => (Role == "ADMIN" || Tier == "ADMIN") ? "#D97706" : Tier == "BASIC" ? "#059669" : "#9333EA";
}

/// <summary>
/// One notification card. Type picks the icon and the border color, and IsRead switches every
/// read-state visual at once.
/// </summary>
public class NotificationCardItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("type")]
    public string Type { get; set; } = "BUY";
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";
    [JsonPropertyName("is_read")]
    public bool IsRead { get; set; }

    /// <summary>
    /// Only the five exact type strings listed get their own icon; any other value, including an
    /// empty string, gets the fallback.
    /// </summary>
    public string TypeIcon => Type switch {
        "BUY" => "🟢",
        "SELL_TP" => "💰",
        "SELL_TRAIL" => "🚀",
        "SELL_SL" => "🛡️",
        "SELL" => "🔴",
        _ => "⚡"
    };

    public string CardBackground => !IsRead ? "#1E293B" : "#0F172A";

    /// <summary>
    /// Unread cards whose type begins with "SELL" get an amber border, which covers SELL_TP,
    /// SELL_TRAIL, SELL_SL and SELL; every other unread type gets green. Once a card is read, it
    /// gets the same slate border whatever its type.
    /// </summary>
    public string CardBorderColor => !IsRead ? (Type.StartsWith("SELL") ? "#F59E0B" : "#10B981") : "#334155";

    /// <summary>
    /// Read cards are drawn at 60% opacity so unread ones stand out.
    /// </summary>
    public double CardOpacity => !IsRead ? 1.0 : 0.60;

    public string ReadStatusText => !IsRead ? "NEW" : "확인완료";

    public string ReadStatusBadgeBg => !IsRead ? "#EF4444" : "#334155";
}

/// <summary>
/// UnreadCount is taken from the server as sent; it is not counted from the Notifications list, so
/// the two can differ.
/// </summary>
public class NotificationResponse
{
    [JsonPropertyName("unread_count")]
    public int UnreadCount { get; set; }
    [JsonPropertyName("notifications")]
    public List<NotificationCardItem> Notifications { get; set; } = new();
}

/// <summary>
/// One chart candle. Volume and TradingValue are long because their totals can exceed the int
/// range.
/// </summary>
public class CandleItem
{
    [JsonPropertyName("time")]
    public string Time { get; set; } = "";
    [JsonPropertyName("open")]
    public double Open { get; set; }
    [JsonPropertyName("high")]
    public double High { get; set; }
    [JsonPropertyName("low")]
    public double Low { get; set; }
    [JsonPropertyName("close")]
    public double Close { get; set; }
    [JsonPropertyName("volume")]
    public long Volume { get; set; }
    [JsonPropertyName("trading_value")]
    public long TradingValue { get; set; }
    [JsonPropertyName("change_pct")]
    public double ChangePct { get; set; }
    [JsonPropertyName("full_date")]
    public string FullDate { get; set; } = "";

    /// <summary>
    /// A candle whose close equals its open counts as bullish, because the test is &gt;= rather
    /// than &gt;.
    /// </summary>
    public bool IsBullish => Close >= Open;
}

/// <summary>
/// One position in the account. The computed members turn its prices and rates into display text,
/// and the AiPlan* properties describe the holding's current sell plan.
/// </summary>
public class HoldingItem
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("qty")]
    public int Qty { get; set; }
    [JsonPropertyName("buy_price")]
    public double BuyPrice { get; set; }
    [JsonPropertyName("current_price")]
    public double CurrentPrice { get; set; }
    [JsonPropertyName("highest_price")]
    public double HighestPrice { get; set; }
    [JsonPropertyName("strategy")]
    public string Strategy { get; set; } = "DAY_TRADING";
    [JsonPropertyName("is_half_sold")]
    public bool IsHalfSold { get; set; }
    [JsonPropertyName("trailing_stop_active")]
    public bool TrailingStopActive { get; set; }
    [JsonPropertyName("eval_profit")]
    public double EvalProfit { get; set; }
    [JsonPropertyName("eval_profit_rate")]
    public double EvalProfitRate { get; set; }

    /// <summary>
    /// The suffix is added only after the first half of the position has been sold.
    /// </summary>
    public string DisplayName => IsHalfSold ? Name + " (50%익절/상한가추적)" : Name;
    public string BuyPriceFormatted => $"{BuyPrice:N0}원";
    public string CurrentPriceFormatted => $"{CurrentPrice:N0}원";
    /// <summary>
    /// The "+" is added by hand only for values of zero or more; a negative value gets its minus
    /// sign from the N0 format itself. So 0 shows as "+0원" and -1500 as "-1,500원".
    /// </summary>
    public string EvalProfitFormatted => $"{(EvalProfit >= 0 ? "+" : "")}{EvalProfit:N0}원";
    /// <summary>
    /// The evaluated amount is computed here as Qty × CurrentPrice rather than read from the
    /// server. For example, 10 shares at 7,500 show "75,000원".
    /// </summary>
    public string EvalAmountFormatted => $"{Qty * CurrentPrice:N0}원";
    public string ProfitRateFormatted => $"{(EvalProfitRate >= 0 ? "+" : "")}{EvalProfitRate:F2}%";
    public string ProfitColorHex => EvalProfit >= 0 ? "#EF4444" : "#3B82F6";

    /// <summary>
    /// The checks run in order and the first match wins: trailing or half-sold first, then SWING,
    /// then the +2.2% and -1.8% rate thresholds. So a SWING holding at +3% shows the swing badge,
    /// not the take-profit badge.
    /// </summary>
    public string AiPlanBadge
    {
        get
        {
            if (IsHalfSold || TrailingStopActive) return "🚀 상한가추적";
            if (Strategy == "SWING") return "📈 스윙홀딩(+6%)";
            if (EvalProfitRate >= 2.2) return "🎯 1차익절대기";
            if (EvalProfitRate <= -1.8) return "🛡️ 손절감시";
            return "👀 추세감시중";
        }
    }

    /// <summary>
    /// Uses the same order and thresholds as AiPlanBadge, so each badge gets its matching color;
    /// change both together.
    /// </summary>
    public string AiPlanColorHex
    {
        get
        {
            if (IsHalfSold || TrailingStopActive) return "#A855F7"; // Purple
            if (Strategy == "SWING") return "#38BDF8"; // Sky Blue
            if (EvalProfitRate >= 2.2) return "#10B981"; // Emerald
            if (EvalProfitRate <= -1.8) return "#EF4444"; // Red
            return "#64748B"; // Slate
        }
    }

    /// <summary>
    /// Builds the explanatory sentence for the badge. It uses the same branch order and recomputes
    /// the price levels it quotes from BuyPrice, HighestPrice or CurrentPrice. It only produces
    /// text; it places no orders.
    /// </summary>
    public string AiPlanDetail
    {
        get
        {
            if (IsHalfSold || TrailingStopActive)
            {
                // The trailing exit level sits 1.2% below the highest price. It falls back to the
                // current price when HighestPrice is zero or negative. For example, a HighestPrice
                // of 10,000 gives 9,880.
                double trailSellPrice = HighestPrice > 0 ? HighestPrice * 0.988 : CurrentPrice * 0.988;
                return $"1차 50% 분할 익절 완료! 남은 {Qty}주는 상한가(+30%) 추적 중이며, 최고가({HighestPrice:N0}원) 대비 -1.2% 반락({trailSellPrice:N0}원 이탈) 시 전량 최종 이익 실현합니다.";
            }
            if (Strategy == "SWING")
            {
                // The swing target is 6% above the buy price. For example, a buy at 50,000 gives
                // 53,000.
                double targetPrice = BuyPrice * 1.06;
                return $"스윙 전략 운용 중입니다. 현재 {ProfitRateFormatted} 수익 중이며 2~5일간 추세를 타며 +6.0% 목표가({targetPrice:N0}원) 도달 시까지 안정적으로 오버나잇 보유 관망합니다.";
            }
            // DAY_TRADING
            if (EvalProfitRate >= 2.2)
            {
                // Integer division rounds the half down, and Math.Max keeps it at least one share.
                // For example, Qty 5 gives 2 to sell and 3 to trail, and Qty 1 gives 1 to sell and
                // 0 to trail.
                int half = Math.Max(1, Qty / 2);
                return $"목표 수익률(+2.2%)에 도달했습니다! AI 가동 시 즉시 50%({half}주)를 시장가로 확정 익절하고, 나머지 {Qty - half}주는 상한가(+30%) 추적 트레일링 스탑으로 전환할 계획입니다.";
            }
            if (EvalProfitRate <= -1.8)
            {
                return $"원금 손실 방어선(-1.8%)에 도달했습니다. 추가 하락을 방지하기 위해 AI 가동 시 즉시 {Qty}주 전량을 시장가 자동 손절하여 자금을 회수합니다.";
            }
            // The take-profit and stop levels use the same +2.2% / -1.8% thresholds as the
            // branches above. For example, a buy at 10,000 gives 10,220 and 9,820.
            double targetSell = BuyPrice * 1.022;
            double stopSell = BuyPrice * 0.982;
            return $"정상 매매 범위 내에서 외인/기관 수급 및 호가를 실시간 감시 중입니다. 1차 목표가 {targetSell:N0}원(+2.2%) 도달 시 50% 분할 익절, 지지선 {stopSell:N0}원(-1.8%) 이탈 시 손절합니다.";
        }
    }
}

/// <summary>
/// Account summary together with its holdings. When keys are missing, the defaults describe
/// mock-trading mode.
/// </summary>
public class AccountBalance
{
    [JsonPropertyName("is_mock")]
    public bool IsMock { get; set; }
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "MOCK";
    [JsonPropertyName("mode_name")]
    public string ModeName { get; set; } = "모의투자";
    [JsonPropertyName("badge")]
    public string Badge { get; set; } = "🟡 모의투자";
    [JsonPropertyName("account_no")]
    public string AccountNo { get; set; } = "";
    [JsonPropertyName("owner_name")]
    public string OwnerName { get; set; } = "";
    [JsonPropertyName("deposit")]
    public double Deposit { get; set; }
    [JsonPropertyName("total_buy_amount")]
    public double TotalBuyAmount { get; set; }
    [JsonPropertyName("total_eval_amount")]
    public double TotalEvalAmount { get; set; }
    [JsonPropertyName("total_assets")]
    public double TotalAssets { get; set; }
    [JsonPropertyName("unrealized_profit")]
    public double UnrealizedProfit { get; set; }
    [JsonPropertyName("unrealized_profit_rate")]
    public double UnrealizedProfitRate { get; set; }
    [JsonPropertyName("total_profit")]
    public double TotalProfit { get; set; }
    [JsonPropertyName("total_profit_rate")]
    public double TotalProfitRate { get; set; }
    [JsonPropertyName("cumulative_realized_profit")]
    public double CumulativeRealizedProfit { get; set; }
    [JsonPropertyName("holdings")]
    public List<HoldingItem> Holdings { get; set; } = new();

    public string DepositFormatted => $"{Deposit:N0}원";
    public string TotalAssetsFormatted => $"{TotalAssets:N0}원";
    /// <summary>
    /// The amount and the rate each get their own sign check. For example, -12,345 and -1.5 format
    /// as "-12,345원 (-1.50%)".
    /// </summary>
    public string UnrealizedProfitFormatted => $"{(UnrealizedProfit >= 0 ? "+" : "")}{UnrealizedProfit:N0}원 ({(UnrealizedProfitRate >= 0 ? "+" : "")}{UnrealizedProfitRate:F2}%)";
    public string UnrealizedProfitColorHex => UnrealizedProfit >= 0 ? "#EF4444" : "#3B82F6";
    public string TotalProfitFormatted => $"{(TotalProfit >= 0 ? "+" : "")}{TotalProfit:N0}원 ({(TotalProfitRate >= 0 ? "+" : "")}{TotalProfitRate:F2}%)";
    /// <summary>
    /// This color follows TotalProfit; the unrealized figure has its own color property just above.
    /// </summary>
    public string ProfitColorHex => TotalProfit >= 0 ? "#EF4444" : "#3B82F6";
}

/// <summary>
/// Raw indicator values for one stock as sent by the server, with no derived properties.
/// </summary>
public class StrategyIndicators
{
    [JsonPropertyName("rsi")]
    public double Rsi { get; set; }
    [JsonPropertyName("sma5")]
    public double Sma5 { get; set; }
    [JsonPropertyName("sma20")]
    public double Sma20 { get; set; }
    [JsonPropertyName("sma60")]
    public double Sma60 { get; set; }
    [JsonPropertyName("bb_upper")]
    public double BbUpper { get; set; }
    [JsonPropertyName("bb_middle")]
    public double BbMiddle { get; set; }
    [JsonPropertyName("bb_lower")]
    public double BbLower { get; set; }
    [JsonPropertyName("macd")]
    public double Macd { get; set; }
    [JsonPropertyName("macd_signal")]
    public double MacdSignal { get; set; }
    [JsonPropertyName("stoch_k")]
    public double StochK { get; set; }
    [JsonPropertyName("stoch_d")]
    public double StochD { get; set; }
    [JsonPropertyName("orderbook_power")]
    public double OrderbookPower { get; set; }
}

/// <summary>
/// One strategy evaluation for a stock: signal, score, price targets and the reasons behind them.
/// </summary>
public class StrategyResult
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("current_price")]
    public double CurrentPrice { get; set; }
    [JsonPropertyName("score")]
    public int Score { get; set; }
    [JsonPropertyName("confidence")]
    public int Confidence { get; set; }
    [JsonPropertyName("signal")]
    public string Signal { get; set; } = "";
    [JsonPropertyName("action_text")]
    public string ActionText { get; set; } = "";
    [JsonPropertyName("strategy_title")]
    public string StrategyTitle { get; set; } = "";
    [JsonPropertyName("target_price")]
    public double TargetPrice { get; set; }
    [JsonPropertyName("stop_loss_price")]
    public double StopLossPrice { get; set; }
    /// <summary>
    /// Initialized so that Indicators is not null when the key is missing from the JSON.
    /// </summary>
    [JsonPropertyName("indicators")]
    public StrategyIndicators Indicators { get; set; } = new();
    [JsonPropertyName("reasons")]
    public List<string> Reasons { get; set; } = new();

    /// <summary>
    /// Only the four listed signal strings get a color; an empty or unknown signal is shown in
    /// gray.
    /// </summary>
    public string SignalBadgeColor => Signal switch {
        "STRONG_BUY" => "#10B981",
        "BUY" => "#34D399",
        "STRONG_SELL" => "#EF4444",
        "SELL" => "#F87171",
        _ => "#6B7280"
    };
}

/// <summary>
/// Bot run state plus its recent log lines.
/// </summary>
public class BotStatusResponse
{
    [JsonPropertyName("is_running")]
    public bool IsRunning { get; set; }
    /// <summary>
    /// The only nullable string in this class; it stays null when the key is missing or the JSON
    /// sends null.
    /// </summary>
    [JsonPropertyName("last_run_time")]
    public string? LastRunTime { get; set; }
    [JsonPropertyName("logs")]
    public List<LogItem> Logs { get; set; } = new();
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "MOCK";
    [JsonPropertyName("badge")]
    public string Badge { get; set; } = "🟡 모의투자";
}

/// <summary>
/// One completed trade for the journal. Badge and BadgeColor are taken from the server as sent.
/// </summary>
public class TradeJournalItem
{
    [JsonPropertyName("order_id")]
    public string OrderId { get; set; } = "";
    [JsonPropertyName("time")]
    public string Time { get; set; } = "";
    [JsonPropertyName("buy_time")]
    public string BuyTime { get; set; } = "";
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("buy_price")]
    public double BuyPrice { get; set; }
    [JsonPropertyName("sell_price")]
    public double SellPrice { get; set; }
    [JsonPropertyName("qty")]
    public int Qty { get; set; }
    [JsonPropertyName("profit_krw")]
    public double ProfitKrw { get; set; }
    [JsonPropertyName("profit_rate")]
    public double ProfitRate { get; set; }
    [JsonPropertyName("total_amount")]
    public double TotalAmount { get; set; }
    [JsonPropertyName("is_win")]
    public bool IsWin { get; set; }
    [JsonPropertyName("badge")]
    public string Badge { get; set; } = "";
    [JsonPropertyName("badge_color")]
    public string BadgeColor { get; set; } = "#10B981";

    public string BuyPriceFormatted => $"{BuyPrice:N0}원";
    public string SellPriceFormatted => $"{SellPrice:N0}원";
    public string ProfitKrwFormatted => $"{(ProfitKrw >= 0 ? "+" : "")}{ProfitKrw:N0}원";
    public string ProfitRateFormatted => $"{(ProfitRate >= 0 ? "+" : "")}{ProfitRate:F2}%";
    /// <summary>
    /// The color follows ProfitKrw, not IsWin, so the two can disagree if the server sends
    /// inconsistent values.
    /// </summary>
    public string ProfitColorHex => ProfitKrw >= 0 ? "#EF4444" : "#3B82F6";
    public string TotalAmountFormatted => $"{TotalAmount:N0}원";
}

/// <summary>
/// Best or worst trade. Name defaults to "-", which SummaryText treats as no trade.
/// </summary>
public class BestWorstTradeInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "-";
    [JsonPropertyName("profit_krw")]
    public double ProfitKrw { get; set; }
    [JsonPropertyName("profit_rate")]
    public double ProfitRate { get; set; }

    /// <summary>
    /// A Name of "-", null or empty shows just "-". Otherwise the name is followed by the signed
    /// rate, so "ABC" at 3.456 gives "ABC (+3.46%)".
    /// </summary>
    public string SummaryText => Name == "-" || string.IsNullOrEmpty(Name) ? "-" : $"{Name} ({(ProfitRate >= 0 ? "+" : "")}{ProfitRate:F2}%)";
    /// <summary>
    /// Unlike the other models, which color by the KRW amount, this one colors by ProfitRate.
    /// </summary>
    public string ProfitColorHex => ProfitRate >= 0 ? "#EF4444" : "#3B82F6";
}

/// <summary>
/// Per-date totals for the daily breakdown. WinRate comes from the server and is not recomputed
/// from the counts.
/// </summary>
public class DailyTradeSummaryItem
{
    [JsonPropertyName("date")]
    public string Date { get; set; } = "";
    [JsonPropertyName("trades_count")]
    public int TradesCount { get; set; }
    [JsonPropertyName("win_count")]
    public int WinCount { get; set; }
    [JsonPropertyName("loss_count")]
    public int LossCount { get; set; }
    [JsonPropertyName("win_rate")]
    public double WinRate { get; set; }
    [JsonPropertyName("total_invested")]
    public double TotalInvested { get; set; }
    [JsonPropertyName("total_return")]
    public double TotalReturn { get; set; }
    [JsonPropertyName("profit_krw")]
    public double ProfitKrw { get; set; }
    [JsonPropertyName("profit_rate")]
    public double ProfitRate { get; set; }
    [JsonPropertyName("stocks_summary")]
    public string StocksSummary { get; set; } = "";

    /// <summary>
    /// Passes Date through unchanged.
    /// </summary>
    public string DateFormatted => Date;
    public string TotalInvestedFormatted => $"{TotalInvested:N0}원";
    public string TotalReturnFormatted => $"{TotalReturn:N0}원";
    public string ProfitKrwFormatted => $"{(ProfitKrw >= 0 ? "+" : "")}{ProfitKrw:N0}원";
    public string ProfitRateFormatted => $"{(ProfitRate >= 0 ? "+" : "")}{ProfitRate:F2}%";
    public string ProfitColorHex => ProfitKrw >= 0 ? "#EF4444" : "#3B82F6";
    /// <summary>
    /// The rate is rounded to a whole percent. For example, 2 wins, 1 loss and 66.67 give "2승 1패
    /// (67%)".
    /// </summary>
    public string WinRateFormatted => $"{WinCount}승 {LossCount}패 ({WinRate:F0}%)";
}

/// <summary>
/// Price snapshot for one stock code.
/// </summary>
public class StockQuote
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("price")]
    public double Price { get; set; }
    [JsonPropertyName("change_pct")]
    public double ChangePct { get; set; }
    [JsonPropertyName("volume")]
    public long Volume { get; set; }

    public string PriceFormatted => $"{Price:N0}원";
    public string ChangeFormatted => $"{(ChangePct >= 0 ? "+" : "")}{ChangePct:F2}%";
    public string ColorHex => ChangePct >= 0 ? "#EF4444" : "#3B82F6";
}

/// <summary>
/// A single time-stamped log line from the bot.
/// </summary>
public class LogItem
{
    [JsonPropertyName("time")]
    public string Time { get; set; } = "";
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

public class NewsItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}

/// <summary>
/// Reply to a start or stop request for the bot.
/// </summary>
public class BotControlResponse
{
    [JsonPropertyName("is_running")]
    public bool IsRunning { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>
/// Periodic status reply. It carries license tier and days left alongside the latest version and
/// download details.
/// </summary>
public class HeartbeatResponse
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
    [JsonPropertyName("tier")]
    public string Tier { get; set; } = "";
    [JsonPropertyName("remaining_days")]
    public int RemainingDays { get; set; }
    [JsonPropertyName("valid_until")]
    public string ValidUntil { get; set; } = "";
    [JsonPropertyName("added_days")]
    public int AddedDays { get; set; }
    [JsonPropertyName("extension_notice")]
    public string ExtensionNotice { get; set; } = "";
    [JsonPropertyName("latest_version")]
    public string LatestVersion { get; set; } = "";
    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("latest_title")]
    public string LatestTitle { get; set; } = "";
    [JsonPropertyName("latest_desc")]
    public string LatestDesc { get; set; } = "";
}

/// <summary>
/// Realized trade statistics for one mode, with the journal and daily breakdown lists.
/// </summary>
public class TradeAnalyticsResponse
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "MOCK";
    [JsonPropertyName("total_realized_profit")]
    public double TotalRealizedProfit { get; set; }
    [JsonPropertyName("total_profit_rate")]
    public double TotalProfitRate { get; set; }
    [JsonPropertyName("win_count")]
    public int WinCount { get; set; }
    [JsonPropertyName("loss_count")]
    public int LossCount { get; set; }
    [JsonPropertyName("win_rate")]
    public double WinRate { get; set; }
    [JsonPropertyName("profit_factor")]
    public double ProfitFactor { get; set; }
    [JsonPropertyName("avg_win")]
    public double AvgWin { get; set; }
    [JsonPropertyName("avg_loss")]
    public double AvgLoss { get; set; }
    /// <summary>
    /// BestTrade and WorstTrade have no initializer, so they stay null when the JSON leaves them
    /// out; binding code must allow for that.
    /// </summary>
    [JsonPropertyName("best_trade")]
    public BestWorstTradeInfo? BestTrade { get; set; }
    [JsonPropertyName("worst_trade")]
    public BestWorstTradeInfo? WorstTrade { get; set; }
    [JsonPropertyName("journal")]
    public List<TradeJournalItem> Journal { get; set; } = new();
    [JsonPropertyName("daily_breakdown")]
    public List<DailyTradeSummaryItem> DailyBreakdown { get; set; } = new();

    public string TotalRealizedProfitFormatted => $"{(TotalRealizedProfit >= 0 ? "+" : "")}{TotalRealizedProfit:N0}원";
    public string TotalProfitRateFormatted => $"{(TotalProfitRate >= 0 ? "+" : "")}{TotalProfitRate:F2}%";
    public string ProfitColorHex => TotalRealizedProfit >= 0 ? "#EF4444" : "#3B82F6";
    public string WinRateFormatted => $"{WinRate:F1}%";
    /// <summary>
    /// The total is worked out here as WinCount + LossCount. For example, 3 and 2 give "3승 2패 (총
    /// 5건)".
    /// </summary>
    public string WinLossRatioFormatted => $"{WinCount}승 {LossCount}패 (총 {WinCount + LossCount}건)";
    /// <summary>
    /// For example, 1.5 formats as "1.50 : 1".
    /// </summary>
    public string ProfitFactorFormatted => $"{ProfitFactor:F2} : 1";
    public string AvgWinFormatted => $"{AvgWin:N0}원";
    public string AvgLossFormatted => $"{AvgLoss:N0}원";
}

/// <summary>
/// One price level of the order book. Volume and Rate are ints here, unlike the long volumes
/// elsewhere.
/// </summary>
public class OrderbookLevel
{
    [JsonPropertyName("price")]
    public double Price { get; set; }
    [JsonPropertyName("volume")]
    public int Volume { get; set; }
    [JsonPropertyName("rate")]
    public int Rate { get; set; }
}

/// <summary>
/// One stock row in a sector list.
/// </summary>
public class SectorStockItem
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("price")]
    public double Price { get; set; }
    [JsonPropertyName("change_pct")]
    public double ChangePct { get; set; }
}

/// <summary>
/// Has no JsonPropertyName attributes, so any JSON it is read from must use the C# property names.
/// </summary>
public class ChangelogItem
{
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public string Title { get; set; } = "";
    public bool IsCurrent { get; set; }
    public List<string> Changes { get; set; } = new();
}

/// <summary>
/// Plain username and password pair with no JSON key mapping.
/// </summary>
public class UserSessionData
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}
