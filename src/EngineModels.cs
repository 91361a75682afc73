/*
 * Plain data shapes read from JSON with System.Text.Json, plus one row model for the order-book
 * list. Each settable property carries a JsonPropertyName that ties it to a snake_case key. Its
 * initializer is the value kept whenever that key is absent from the payload. The get-only
 * properties without attributes are never filled from JSON; they recompute display text and hex
 * colour strings from the settable ones each time they are read, and the grids and templates in
 * MainWindow.Layout.cs bind to them. Nothing here checks ranges, so any number the payload carries
 * is kept as is.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Text.Json.Serialization;

namespace KiwoomAutoTraderUI
{
    /// <summary>1-Tick 호가창 행 UI 뷰모델</summary>
    public class HogaRowVm
    {
        /// <summary>
        /// Row model for one order-book price level. Its members are plain auto-properties with no
        /// change notification, so a bound row keeps showing the values it had when first
        /// displayed; changing a property on an existing instance does not repaint it.
        /// HogaRowTemplate binds all of them, and its Border Tag takes Price.
        /// </summary>
        public double Price { get; set; }
        /// <summary>
        /// N0 rounds to whole units and inserts the current culture's group separators, e.g.
        /// 71500.4 → "71,500" under a culture that groups with commas; fractional prices are never
        /// shown.
        /// </summary>
        public string PriceFormatted => $"{Price:N0}";
        public int Volume { get; set; }
        public string VolumeFormatted => $"{Volume:N0}";
        public bool IsCurrentPrice { get; set; }
        /// <summary>
        /// Stored text, not derived from Price; whoever fills the row sets it, and an unset row
        /// shows the zero rate.
        /// </summary>
        public string RateFormatted { get; set; } = "+0.00%";
        /// <summary>
        /// The three brushes default to shared framework instances, so an untouched row draws with
        /// no background or border and with white text.
        /// </summary>
        public Brush BgBrush { get; set; } = Brushes.Transparent;
        public Brush TextBrush { get; set; } = Brushes.White;
        public Brush BorderBrush { get; set; } = Brushes.Transparent;
    }

    public class HealthResponse
    {
        /// <summary>
        /// Status report. Missing keys keep their initializers, so a payload that omits mode, badge
        /// or is_mock reads as the mock-trading state rather than as empty or false.
        /// </summary>
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("mode")] public string Mode { get; set; } = "MOCK";
        [JsonPropertyName("mode_name")] public string ModeName { get; set; } = "모의투자";
        [JsonPropertyName("badge")] public string Badge { get; set; } = "🟡 모의투자";
        [JsonPropertyName("account_no")] public string AccountNo { get; set; } = "";
        [JsonPropertyName("owner_name")] public string OwnerName { get; set; } = "";
        [JsonPropertyName("token_active")] public bool TokenActive { get; set; }
        [JsonPropertyName("bot_running")] public bool BotRunning { get; set; }
        [JsonPropertyName("is_mock")] public bool IsMock { get; set; } = true;
        [JsonPropertyName("api_key_preview")] public string ApiKeyPreview { get; set; } = "";
        [JsonPropertyName("universe_size")] public int UniverseSize { get; set; }
    }

    public class TradingSettings
    {
        /// <summary>
        /// Strategy settings. The percent fields hold percent numbers, not fractions: 10.0 means
        /// ten percent. The defaults here are what an absent key leaves behind.
        /// </summary>
        [JsonPropertyName("trading_style")] public string TradingStyle { get; set; } = "DAY_TRADING";
        [JsonPropertyName("allocation_pct")] public double AllocationPct { get; set; } = 10.0;
        [JsonPropertyName("max_holdings")] public int MaxHoldings { get; set; } = 6;
        [JsonPropertyName("min_cash_buffer_pct")] public double MinCashBufferPct { get; set; } = 30.0;
        [JsonPropertyName("first_take_profit_pct")] public double FirstTakeProfitPct { get; set; } = 2.2;
        [JsonPropertyName("trailing_stop_callback_pct")] public double TrailingStopCallbackPct { get; set; } = 1.2;
        /// <summary>
        /// The stop loss is kept with its sign, so the default is a negative percent (-1.8), while
        /// the take-profit and trailing values are positive.
        /// </summary>
        [JsonPropertyName("stop_loss_pct")] public double StopLossPct { get; set; } = -1.8;
        [JsonPropertyName("use_institutional_filter")] public bool UseInstitutionalFilter { get; set; } = true;
        [JsonPropertyName("use_sector_leader_priority")] public bool UseSectorLeaderPriority { get; set; } = true;
        [JsonPropertyName("use_execution_power_filter")] public bool UseExecutionPowerFilter { get; set; } = true;
        /// <summary>
        /// Defaults to 120, the same starting value that SliderMinPower gets in BuildOverlays,
        /// whose range is 100 to 300.
        /// </summary>
        [JsonPropertyName("min_execution_power")] public double MinExecutionPower { get; set; } = 120.0;
        [JsonPropertyName("enable_smart_pyramiding")] public bool EnableSmartPyramiding { get; set; } = false;
        [JsonPropertyName("use_smart_overnight_poll")] public bool UseSmartOvernightPoll { get; set; } = true;
        [JsonPropertyName("overnight_min_profit_pct")] public double OvernightMinProfitPct { get; set; } = 2.5;
        [JsonPropertyName("overnight_unanswered_action")] public string OvernightUnansweredAction { get; set; } = "SELL";
        [JsonPropertyName("run_in_background_on_close")] public bool RunInBackgroundOnClose { get; set; } = true;
        [JsonPropertyName("auto_market_close_enabled")] public bool AutoMarketCloseEnabled { get; set; } = true;
        /// <summary>
        /// Kept as text in hour:minute form; nothing here parses or checks it.
        /// </summary>
        [JsonPropertyName("market_close_time")] public string MarketCloseTime { get; set; } = "15:18";
        [JsonPropertyName("enable_standalone_daemon")] public bool EnableStandaloneDaemon { get; set; } = false;
        /// <summary>
        /// Whole seconds. No lower bound is enforced here, so zero or a negative value passes
        /// through unchanged.
        /// </summary>
        [JsonPropertyName("scan_interval_sec")] public int ScanIntervalSec { get; set; } = 3;
        [JsonPropertyName("telegram_notifications")] public bool TelegramNotifications { get; set; } = true;
    }

    // ==========================================
    // 섹터/호가창/수급이력 통합 시장 분석 데이터 스펙
    // ==========================================
    public class SectorInfo
    {
        /// <summary>
        /// Sector ranking entry. Rank, badge and the already formatted trading value arrive as
        /// given; this class formats nothing itself.
        /// </summary>
        [JsonPropertyName("rank")] public int Rank { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("avg_change_pct")] public double AvgChangePct { get; set; }
        [JsonPropertyName("badge")] public string Badge { get; set; } = "";
        [JsonPropertyName("total_trading_value_formatted")] public string TotalTradingValueFormatted { get; set; } = "";
        [JsonPropertyName("leader_code")] public string LeaderCode { get; set; } = "";
        [JsonPropertyName("leader_name")] public string LeaderName { get; set; } = "";
        [JsonPropertyName("leader_price")] public double LeaderPrice { get; set; }
        [JsonPropertyName("leader_change_pct")] public double LeaderChangePct { get; set; }
        /// <summary>
        /// Empty list when the key is missing, but an explicit JSON null replaces it with null, so
        /// readers that iterate it cannot rely on it being non-null.
        /// </summary>
        [JsonPropertyName("stocks")] public List<SectorStockItem> Stocks { get; set; } = new List<SectorStockItem>();
    }

    public class SectorsResponse
    {
        /// <summary>
        /// Both lists follow the same rule: empty on a missing key, null on an explicit null.
        /// </summary>
        [JsonPropertyName("sectors")] public List<SectorInfo> Sectors { get; set; } = new List<SectorInfo>();
        [JsonPropertyName("leader_stocks")] public List<SectorStockItem> LeaderStocks { get; set; } = new List<SectorStockItem>();
    }

    public class OrderbookResponse
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("price")] public double Price { get; set; }
        [JsonPropertyName("execution_power")] public double ExecutionPower { get; set; }
        /// <summary>
        /// The totals are long so that large share counts do not overflow an int.
        /// </summary>
        [JsonPropertyName("total_ask_vol")] public long TotalAskVol { get; set; }
        [JsonPropertyName("total_bid_vol")] public long TotalBidVol { get; set; }
        [JsonPropertyName("ask_bid_ratio")] public double AskBidRatio { get; set; }
        [JsonPropertyName("power_badge")] public string PowerBadge { get; set; } = "";
        /// <summary>
        /// A hex colour string supplied by the payload; the default is used only when the key is
        /// absent.
        /// </summary>
        [JsonPropertyName("power_color")] public string PowerColor { get; set; } = "#EF4444";
        /// <summary>
        /// Ask and bid levels stay in the order the JSON lists them; nothing here sorts them.
        /// </summary>
        [JsonPropertyName("asks")] public List<OrderbookLevel> Asks { get; set; } = new List<OrderbookLevel>();
        [JsonPropertyName("bids")] public List<OrderbookLevel> Bids { get; set; } = new List<OrderbookLevel>();
    }

    public class ForeignFlow
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("foreign_buy")] public long ForeignBuy { get; set; }
        [JsonPropertyName("organ_buy")] public long OrganBuy { get; set; }
        [JsonPropertyName("individual_buy")] public long IndividualBuy { get; set; }
        [JsonPropertyName("foreign_ratio")] public string ForeignRatio { get; set; } = "0%";
        [JsonPropertyName("is_double_buy")] public bool IsDoubleBuy { get; set; }

        /// <summary>
        /// Zero or more gets an explicit "+", while negatives take their "-" from the N0 format,
        /// e.g. -12345 → "외인: -12,345주" and 0 → "외인: +0주".
        /// </summary>
        public string ForeignBuyFormatted => $"외인: {(ForeignBuy >= 0 ? "+" : "")}{ForeignBuy:N0}주";
        public string OrganBuyFormatted => $"기관: {(OrganBuy >= 0 ? "+" : "")}{OrganBuy:N0}주";
        /// <summary>
        /// Checked in order: the payload's IsDoubleBuy flag wins outright, then a positive foreign
        /// figure, then a positive institutional one. With ForeignBuy = 0 and OrganBuy = 500 the
        /// third text is shown; with both zero or negative the last one is. IsDoubleBuy is not
        /// derived from the two numbers here.
        /// </summary>
        public string DoubleBuyBadge => IsDoubleBuy ? "🔥 쌍끌이 매수" : (ForeignBuy > 0 ? "🟢 외인 순매수" : (OrganBuy > 0 ? "🔵 기관 순매수" : "⚪ 수급 관망"));
    }

    public class FlowHistoryRecord
    {
        /// <summary>
        /// Date text as the payload sends it, unparsed; the first history column shows it as is.
        /// </summary>
        [JsonPropertyName("date")] public string Date { get; set; } = "";
        [JsonPropertyName("close_price")] public double ClosePrice { get; set; }
        [JsonPropertyName("foreign_buy")] public long ForeignBuy { get; set; }
        [JsonPropertyName("organ_buy")] public long OrganBuy { get; set; }
        [JsonPropertyName("individual_buy")] public long IndividualBuy { get; set; }
        [JsonPropertyName("volume")] public long Volume { get; set; }
        [JsonPropertyName("foreign_ratio")] public string ForeignRatio { get; set; } = "0%";

        /// <summary>
        /// Rounded closing price followed by the currency suffix, e.g. 68200 → "68,200원".
        /// </summary>
        public string PriceFormatted => $"{ClosePrice:N0}원";
        /// <summary>
        /// Same sign rule as ForeignFlow, so zero shows as "+0".
        /// </summary>
        public string ForeignBuyFormatted => $"{(ForeignBuy >= 0 ? "+" : "")}{ForeignBuy:N0}";
        public string OrganBuyFormatted => $"{(OrganBuy >= 0 ? "+" : "")}{OrganBuy:N0}";
        public string IndividualBuyFormatted => $"{(IndividualBuy >= 0 ? "+" : "")}{IndividualBuy:N0}";
        public string VolumeFormatted => $"{Volume:N0}";
        /// <summary>
        /// Each flow colour picks one of two hex strings by sign, and zero is grouped with buying.
        /// GridFlowHistory binds these as the text foreground of the matching column.
        /// </summary>
        public string ForeignColorHex => ForeignBuy >= 0 ? "#EF4444" : "#3B82F6";
        public string OrganColorHex => OrganBuy >= 0 ? "#EF4444" : "#3B82F6";
        public string IndividualColorHex => IndividualBuy >= 0 ? "#EF4444" : "#3B82F6";
    }

    public class FlowHistoryResponse
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("current_price")] public double CurrentPrice { get; set; }
        [JsonPropertyName("foreign_ratio")] public string ForeignRatio { get; set; } = "0%";
        /// <summary>
        /// Five-day totals come from the payload; they are not summed from History here.
        /// </summary>
        [JsonPropertyName("foreign_5d_total")] public long Foreign5dTotal { get; set; }
        [JsonPropertyName("organ_5d_total")] public long Organ5dTotal { get; set; }
        [JsonPropertyName("summary_badge")] public string SummaryBadge { get; set; } = "";
        [JsonPropertyName("history")] public List<FlowHistoryRecord> History { get; set; } = new List<FlowHistoryRecord>();

        /// <summary>
        /// Same sign rule, e.g. Foreign5dTotal = 3000 → "5일 외인 누적: +3,000주".
        /// </summary>
        public string Foreign5dFormatted => $"5일 외인 누적: {(Foreign5dTotal >= 0 ? "+" : "")}{Foreign5dTotal:N0}주";
        public string Organ5dFormatted => $"5일 기관 누적: {(Organ5dTotal >= 0 ? "+" : "")}{Organ5dTotal:N0}주";
    }
}
