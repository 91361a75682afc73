// Stand-in market data for the trading engine: listed stocks come from market.json, and every
// series (candles, investor flow, order book, strategy) is derived from the code and timeframe,
// so the same request always gets the same answer.
using System.Text.Json;

namespace TraderServerStub;

public record NewsItem(string Title, string Url);

public record Stock(string Code, string Name, string Sector, double Price, double ChangePct, long Volume, List<NewsItem> News);

public record Candle(string Time, double Open, double High, double Low, double Close, long Volume, long TradingValue, double ChangePct, string FullDate);

public record FlowRecord(string Date, double ClosePrice, long ForeignBuy, long OrganBuy, long IndividualBuy, long Volume, string ForeignRatio);

public record Level(double Price, int Volume, int Rate);

public class Market
{
    public List<Stock> Stocks { get; }

    public Market(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        Stocks = doc.RootElement.GetProperty("stocks").Deserialize<List<Stock>>(StubServer.Json)!;
    }

    public Stock? Find(string? code) => Stocks.FirstOrDefault(s => s.Code == code);

    /// <summary>The leader (highest change) of each sector, highest first.</summary>
    public List<Stock> Leaders() =>
        Stocks.GroupBy(s => s.Sector).Select(g => g.MaxBy(s => s.ChangePct)!).OrderByDescending(s => s.ChangePct).ToList();

    private static Random Seeded(string key)
    {
        uint h = 2166136261; // FNV-1a, stable across runs unlike string.GetHashCode
        foreach (char c in key) h = (h ^ c) * 16777619;
        return new Random((int)(h & 0x7FFFFFFF));
    }

    /// <summary>The price step of the app's order panel for a price band.</summary>
    public static double Tick(double p) =>
        (p >= 500000) ? 1000 : (p >= 100000) ? 500 : (p >= 50000) ? 100 : (p >= 10000) ? 50 : (p >= 5000) ? 10 : 5;

    /// <summary>60 candles walking back from the current price, so the last close is the price.</summary>
    public List<Candle> Candles(Stock s, string timeframe)
    {
        int minutes = timeframe switch { "1m" => 1, "10m" => 10, "1d" => 0, _ => 5 };
        double swing = minutes == 0 ? 0.02 : 0.002 * Math.Sqrt(minutes);
        var rnd = Seeded(s.Code + timeframe);
        var closes = new double[60];
        closes[59] = s.Price;
        for (int i = 59; i > 0; i--) closes[i - 1] = Math.Round(closes[i] / (1 + (rnd.NextDouble() * 2 - 1) * swing));

        var end = DateTime.Today.AddHours(15).AddMinutes(30);
        var list = new List<Candle>();
        for (int i = 0; i < 60; i++)
        {
            double open = i == 0 ? Math.Round(closes[0] * (1 - swing / 2)) : closes[i - 1];
            double close = closes[i];
            double high = Math.Round(Math.Max(open, close) * (1 + rnd.NextDouble() * swing / 2));
            double low = Math.Round(Math.Min(open, close) * (1 - rnd.NextDouble() * swing / 2));
            long volume = (long)(s.Volume / 60.0 * (0.5 + rnd.NextDouble()));
            var at = minutes == 0 ? DateTime.Today.AddDays(i - 59) : end.AddMinutes((i - 59) * minutes);
            list.Add(new Candle(
                minutes == 0 ? at.ToString("MM/dd") : at.ToString("HH:mm"),
                open, high, low, close, volume, (long)(close * volume),
                Math.Round((close - open) / open * 100, 2),
                at.ToString(minutes == 0 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm")));
        }
        return list;
    }

    /// <summary>8 daily investor-flow records, newest first, closing at the daily candles.</summary>
    public List<FlowRecord> FlowHistory(Stock s)
    {
        var days = Candles(s, "1d");
        var rnd = Seeded(s.Code + "flow");
        string ratio = $"{10 + rnd.NextDouble() * 45:F2}%";
        var list = new List<FlowRecord>();
        for (int i = 0; i < 8; i++)
        {
            var day = days[days.Count - 1 - i];
            long foreign = (long)((rnd.NextDouble() * 2 - 0.9) * day.Volume * 0.1);
            long organ = (long)((rnd.NextDouble() * 2 - 1) * day.Volume * 0.08);
            list.Add(new FlowRecord(day.FullDate, day.Close, foreign, organ, -(foreign + organ), day.Volume, ratio));
        }
        return list;
    }

    public object FlowHistoryResponse(Stock s)
    {
        var history = FlowHistory(s);
        long f5 = history.Take(5).Sum(r => r.ForeignBuy), o5 = history.Take(5).Sum(r => r.OrganBuy);
        string badge = f5 > 0 && o5 > 0 ? "🔥 5일 외인·기관 쌍끌이 순매수"
            : f5 > 0 ? "🟢 5일 외인 순매수 우위"
            : o5 > 0 ? "🔵 5일 기관 순매수 우위" : "⚪ 5일 외인·기관 순매도";
        return new
        {
            s.Code, s.Name, CurrentPrice = s.Price, history[0].ForeignRatio,
            foreign_5d_total = f5, organ_5d_total = o5, SummaryBadge = badge, History = history
        };
    }

    public object Flow(Stock s)
    {
        var r = FlowHistory(s)[0];
        return new { s.Code, r.ForeignBuy, r.OrganBuy, r.IndividualBuy, r.ForeignRatio, IsDoubleBuy = r.ForeignBuy > 0 && r.OrganBuy > 0 };
    }

    /// <summary>5 asks above and 5 bids below the price at the app's price steps.</summary>
    public (List<Level> Asks, List<Level> Bids, double Power) OrderbookLevels(Stock s)
    {
        var rnd = Seeded(s.Code + "book");
        double tick = Tick(s.Price);
        Level At(double p) => new(p, 500 + rnd.Next(20000), (int)Math.Round((p - s.Price) / s.Price * 10000));
        var asks = Enumerable.Range(1, 5).Reverse().Select(k => At(s.Price + k * tick)).ToList();
        var bids = Enumerable.Range(1, 5).Select(k => At(s.Price - k * tick)).ToList();
        double power = Math.Round(bids.Sum(b => (double)b.Volume) / asks.Sum(a => (double)a.Volume) * 100, 1);
        return (asks, bids, power);
    }

    public object Orderbook(Stock s)
    {
        var (asks, bids, power) = OrderbookLevels(s);
        long totalAsk = asks.Sum(a => (long)a.Volume), totalBid = bids.Sum(b => (long)b.Volume);
        var (badge, color) = power >= 150 ? ("🔥 매수세 압도", "#EF4444")
            : power >= 120 ? ("🟢 매수 우위", "#34D399")
            : power >= 80 ? ("⚪ 매수·매도 균형", "#94A3B8") : ("🔵 매도 우위", "#3B82F6");
        return new
        {
            s.Code, s.Name, s.Price, ExecutionPower = power, TotalAskVol = totalAsk, TotalBidVol = totalBid,
            AskBidRatio = Math.Round((double)totalAsk / totalBid, 2), PowerBadge = badge, PowerColor = color, Asks = asks, Bids = bids
        };
    }

    public object Sectors()
    {
        var sectors = Stocks.GroupBy(s => s.Sector)
            .Select(g => (Name: g.Key, Avg: Math.Round(g.Average(s => s.ChangePct), 2), Leader: g.MaxBy(s => s.ChangePct)!, List: g.ToList()))
            .OrderByDescending(g => g.Avg)
            .Select((g, i) => new
            {
                Rank = i + 1, g.Name, AvgChangePct = g.Avg,
                Badge = g.Avg >= 2 ? "🔥 강세" : g.Avg >= 0 ? "🟢 상승" : "🔵 약세",
                TotalTradingValueFormatted = $"{g.List.Sum(s => s.Price * s.Volume) / 100000000:N0}억원",
                LeaderCode = g.Leader.Code, LeaderName = g.Leader.Name, LeaderPrice = g.Leader.Price, LeaderChangePct = g.Leader.ChangePct,
                Stocks = g.List.Select(Item).ToList()
            }).ToList();
        return new { Sectors = sectors, LeaderStocks = Leaders().Select(Item).ToList() };
    }

    private static object Item(Stock s) => new { s.Code, s.Name, s.Price, s.ChangePct };

    /// <summary>Indicators from the 5m candles; each rule that moves the score adds its reason.</summary>
    public object Strategy(Stock s)
    {
        var closes = Candles(s, "5m").Select(c => c.Close).ToList();
        double Sma(int n) => Math.Round(closes.TakeLast(n).Average(), 1);
        double sma5 = Sma(5), sma20 = Sma(20), sma60 = Sma(60);
        var last20 = closes.TakeLast(20).ToList();
        double sd = Math.Sqrt(last20.Average(c => (c - sma20) * (c - sma20)));
        var changes = closes.Zip(closes.Skip(1), (a, b) => b - a).TakeLast(14).ToList();
        double gain = changes.Where(d => d > 0).Sum(), loss = -changes.Where(d => d < 0).Sum();
        double rsi = Math.Round(loss == 0 ? 100 : 100 - 100 / (1 + gain / loss), 1);
        double power = OrderbookLevels(s).Power;
        var flow = FlowHistory(s)[0];

        int score = 50;
        var reasons = new List<string>();
        void Rule(bool when, int points, string reason) { if (when) { score += points; reasons.Add(reason); } }
        Rule(rsi < 30, 15, $"RSI {rsi:F1} 과매도 구간: 반등 기대");
        Rule(rsi > 70, -15, $"RSI {rsi:F1} 과열 구간: 단기 조정 주의");
        Rule(s.Price > sma20, 10, $"현재가가 20이평({sma20:N0}원) 위: 상승 추세");
        Rule(s.Price < sma20, -10, $"현재가가 20이평({sma20:N0}원) 아래: 하락 추세");
        Rule(sma5 > sma20, 10, "5이평이 20이평 위: 골든크로스 유지");
        Rule(sma5 < sma20, -10, "5이평이 20이평 아래: 데드크로스");
        Rule(power >= 120, 10, $"체결강도 {power:F1}%: 매수세 우위");
        Rule(power < 80, -10, $"체결강도 {power:F1}%: 매도세 우위");
        Rule(flow.ForeignBuy > 0 && flow.OrganBuy > 0, 10, "외인·기관 쌍끌이 순매수");
        Rule(flow.ForeignBuy < 0 && flow.OrganBuy < 0, -10, "외인·기관 동반 순매도");
        score = Math.Clamp(score, 0, 100);

        var (signal, action) = score >= 80 ? ("STRONG_BUY", "🔥 강력 매수") : score >= 60 ? ("BUY", "🟢 매수")
            : score > 40 ? ("HOLD", "⚪ 관망") : score > 20 ? ("SELL", "🔵 매도") : ("STRONG_SELL", "🧊 강력 매도");
        return new
        {
            s.Code, s.Name, CurrentPrice = s.Price, Score = score, Confidence = 50 + Math.Abs(score - 50), Signal = signal,
            ActionText = action, StrategyTitle = "추세·수급 복합 스코어",
            TargetPrice = Math.Round(s.Price * 1.022), StopLossPrice = Math.Round(s.Price * 0.982),
            Indicators = new
            {
                Rsi = rsi, Sma5 = sma5, Sma20 = sma20, Sma60 = sma60,
                BbUpper = Math.Round(sma20 + 2 * sd, 1), BbMiddle = sma20, BbLower = Math.Round(sma20 - 2 * sd, 1), OrderbookPower = power
            },
            Reasons = reasons
        };
    }
}
