/*
 * Checks the display rules that model objects compute from their own fields, with no server
 * involved. These cover holding plan badges, colours and detail text; tier names from role and
 * tier; notification card borders; quote formatting; and the zero and loss texts of trade
 * analytics. Each test builds an object with a few properties set and compares derived strings at
 * or around thresholds.
 */
using KiwoomAutoTraderUI;
using Xunit;

namespace KiwoomAutoTraderUI.Tests;

public class ModelRulesTests
{
    /// <summary>
    /// Both thresholds are inclusive: +2.2% takes the take-profit plan and −1.8% the stop-loss
    /// plan. Rates just inside them (2.19 and −1.79) stay in the normal trend-watch plan.
    /// </summary>
    [Theory]
    [InlineData(2.2, "🎯 1차익절대기", "#10B981", "목표 수익률(+2.2%)")]
    [InlineData(2.19, "👀 추세감시중", "#64748B", "정상 매매 범위")]
    [InlineData(-1.8, "🛡️ 손절감시", "#EF4444", "원금 손실 방어선(-1.8%)")]
    [InlineData(-1.79, "👀 추세감시중", "#64748B", "정상 매매 범위")]
    public void HoldingPlan_BadgeColourAndDetailAgreeAtThresholds(double rate, string badge, string colour, string detail)
    {
        var h = new HoldingItem { Qty = 4, BuyPrice = 10000, EvalProfitRate = rate };
        Assert.Equal(badge, h.AiPlanBadge);
        Assert.Equal(colour, h.AiPlanColorHex);
        Assert.StartsWith(detail, h.AiPlanDetail);
    }

    [Fact]
    public void HoldingPlan_TrailingOrHalfSoldWinsOverSwing()
    {
        var swing = new HoldingItem { Strategy = "SWING", EvalProfitRate = 5, BuyPrice = 10000 };
        Assert.Equal("📈 스윙홀딩(+6%)", swing.AiPlanBadge);
        // The swing target is +6% on the buy price: 10,000 × 1.06 = 10,600.
        Assert.Contains("10,600원", swing.AiPlanDetail);

        // A trailing stop or a half sale overrides the SWING strategy.
        var trailing = new HoldingItem { Strategy = "SWING", TrailingStopActive = true, HighestPrice = 10000, Qty = 3 };
        var halfSold = new HoldingItem { Strategy = "SWING", IsHalfSold = true, CurrentPrice = 20000 };
        Assert.Equal("🚀 상한가추적", trailing.AiPlanBadge);
        Assert.Equal("#A855F7", halfSold.AiPlanColorHex);
        Assert.Contains("9,880원 이탈", trailing.AiPlanDetail);
        // Both exit lines sit 1.2% below the price given: 10,000 × 0.988 = 9,880 and 20,000 ×
        // 0.988 = 19,760.
        Assert.Contains("19,760원 이탈", halfSold.AiPlanDetail);
        // A half-sold holding appends its state to the display name.
        Assert.EndsWith("(50%익절/상한가추적)", new HoldingItem { Name = "A", IsHalfSold = true }.DisplayName);
    }

    /// <summary>
    /// The first sale takes half the shares rounded down, but at least one: 5 sells 2 and keeps 3,
    /// while 1 sells 1 and keeps 0.
    /// </summary>
    [Theory]
    [InlineData(5, "50%(2주)", "나머지 3주")]
    [InlineData(1, "50%(1주)", "나머지 0주")]
    public void HoldingPlan_FirstSaleKeepsAtLeastOneShare(int qty, string sold, string left)
    {
        var h = new HoldingItem { Qty = qty, EvalProfitRate = 3 };
        Assert.Contains(sold, h.AiPlanDetail);
        Assert.Contains(left, h.AiPlanDetail);
    }

    /// <summary>
    /// ADMIN in either the role or the tier gives master. Otherwise tier BASIC gives basic, and any
    /// other tier, including empty, gives PRO.
    /// </summary>
    [Theory]
    [InlineData("USER", "ADMIN", "👑 마스터 관리자", "#F59E0B")]
    [InlineData("ADMIN", "BASIC", "👑 마스터 관리자", "#F59E0B")]
    [InlineData("USER", "BASIC", "🟢 BASIC 베이직", "#10B981")]
    [InlineData("USER", "GOLD", "🟣 PRO 프로", "#C084FC")]
    [InlineData("USER", "", "🟣 PRO 프로", "#C084FC")]
    public void AuthTier_AdminInRoleOrTierThenBasicElsePro(string role, string tier, string name, string colour)
    {
        var a = new AuthResponse { Role = role, Tier = tier };
        Assert.Equal(name, a.TierName);
        Assert.Equal(colour, a.TierBadgeColor);
    }

    /// <summary>
    /// Unread SELL and SELL_TP cards get an amber border, while BUY and OTHER get green. The read
    /// SELL_SL card gets slate.
    /// </summary>
    [Theory]
    [InlineData("SELL_TP", false, "#F59E0B")]
    [InlineData("SELL", false, "#F59E0B")]
    [InlineData("BUY", false, "#10B981")]
    [InlineData("OTHER", false, "#10B981")]
    [InlineData("SELL_SL", true, "#334155")]
    public void NotificationCard_UnreadSellTypesAreAmber(string type, bool read, string border)
    {
        var n = new NotificationCardItem { Type = type, IsRead = read };
        Assert.Equal(border, n.CardBorderColor);
        Assert.Equal(read ? "확인완료" : "NEW", n.ReadStatusText);
    }

    [Fact]
    public void StockQuote_SignAndColourFollowChange()
    {
        // A zero change counts as a rise: "+0.00%" in red. A negative change shows blue.
        var up = new StockQuote { Price = 72500, ChangePct = 0 };
        var down = new StockQuote { Price = 1234, ChangePct = -1.5 };
        Assert.Equal("72,500원", up.PriceFormatted);
        Assert.Equal("+0.00%", up.ChangeFormatted);
        Assert.Equal("#EF4444", up.ColorHex);
        Assert.Equal("-1.50%", down.ChangeFormatted);
        Assert.Equal("#3B82F6", down.ColorHex);
    }

    [Fact]
    public void TradeAnalytics_DisplayMembersMatchTheZeroTexts()
    {
        // A default response must format every figure as zero, with a 0.00 profit factor.
        var empty = new TradeAnalyticsResponse();
        Assert.Equal("+0원", empty.TotalRealizedProfitFormatted);
        Assert.Equal("0.0%", empty.WinRateFormatted);
        Assert.Equal("0승 0패 (총 0건)", empty.WinLossRatioFormatted);
        Assert.Equal("0.00 : 1", empty.ProfitFactorFormatted);
        Assert.Equal("0원", empty.AvgWinFormatted);

        // A loss shows a minus sign and blue. The rate is cut to two decimals (−1.234 → "-1.23%"),
        // and the total trade count is wins plus losses: 2 + 3 = 5.
        var loss = new TradeAnalyticsResponse { TotalRealizedProfit = -12000, TotalProfitRate = -1.234, WinCount = 2, LossCount = 3, ProfitFactor = 0.5 };
        Assert.Equal("-12,000원", loss.TotalRealizedProfitFormatted);
        Assert.Equal("-1.23%", loss.TotalProfitRateFormatted);
        Assert.Equal("#3B82F6", loss.ProfitColorHex);
        Assert.Equal("2승 3패 (총 5건)", loss.WinLossRatioFormatted);
        Assert.Equal("0.50 : 1", loss.ProfitFactorFormatted);
    }
}
