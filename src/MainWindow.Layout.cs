/*
 * Builds the whole window tree in code from control fields that already exist as members of
 * MainWindow. Small helpers such as Btn, Badge, Box and Value style a control and hand the same
 * control back, and Add, Row and Stack place controls into new panels, so the layout reads as
 * nested calls. BuildLayout assembles the main screen: a header, an account summary and three
 * columns. BuildOverlays then appends every modal and the splash to the same root Grid, where
 * later children draw above earlier ones. Each control field can be placed only once, because a
 * WPF element accepts a single parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Puts the control fields of MainWindow.Controls.xaml.cs into the window: a root Grid whose
        /// first child is the main screen.
        /// </summary>
        private void BuildLayout()
        {
            // The size is only the starting size. Two of the three columns below are fixed, so the
            // centre column shrinks first when the window narrows. Text elements that set no
            // Foreground of their own inherit the window's.
            Title = "KiwoomAutoTrader";
            Width = 1600;
            Height = 950;
            Background = Hex("#0F172A");
            Foreground = Hex("#E2E8F0");

            // Header and update banner
            BannerUpdate.Visibility = Visibility.Collapsed;
            BannerUpdate.Background = Hex("#064E3B");
            BannerUpdate.Padding = new Thickness(8, 4, 8, 4);
            // The banner holds the update message and its two buttons on one row; it stays
            // collapsed here until something sets its Visibility.
            BannerUpdate.Child = Row(TxtUpdateMsg, Btn(BtnApplyUpdate, "⬇ 업데이트 적용"), Btn(BtnDismissUpdate, "✕"));
            // Shows the version constant with a leading "v".
            TxtHeaderAppVersion.Text = $"v{CURRENT_APP_VERSION}";
            TxtServerStatus.Text = "● 서버 연결 중...";
            TxtBotStatus.Text = "⚪ AI 정지";
            BadgeNotifCount.Visibility = Visibility.Collapsed;
            BadgeNotifCount.Background = Hex("#EF4444");
            BadgeNotifCount.CornerRadius = new CornerRadius(8);
            BadgeNotifCount.Padding = new Thickness(5, 0, 5, 0);
            BadgeNotifCount.Margin = new Thickness(4, 0, 0, 0);
            // The count badge is built before the header because it is nested inside the
            // notifications button's content further down, with TxtUnreadNotifBadge as its text.
            BadgeNotifCount.Child = TxtUnreadNotifBadge;
            // A WrapPanel lets the long header move onto extra lines when the window is too
            // narrow, instead of clipping it.
            var header = Add(new WrapPanel { Margin = new Thickness(0, 4, 0, 4) },
                Heading("KiwoomAutoTrader"), TxtHeaderAppVersion,
                Badge(BadgeServer, TxtServerStatus),
                Btn(BtnModeMock, "🟡 모의투자"), Btn(BtnModeReal, "🔴 실전투자"), TxtAccountNo,
                Badge(BadgeUserTier, Row(TxtUserTierIcon, TxtUserTierText)),
                Badge(BadgeLicenseDays, Row(TxtLicenseIcon, TxtLicenseDays)),
                Badge(BadgeBotStatus, TxtBotStatus),
                Btn(BtnStartBot, "▶ AI 시작"), Btn(BtnStopBot, "■ AI 정지"),
                Btn(BtnOpenChangelog, "📢 공지"), Btn(BtnOpenAnalytics, "📈 매매일지"), Btn(BtnOpenApiVault, "🔐 API 금고"),
                Btn(BtnOpenNotifications, Row(new TextBlock { Text = "🔔 알림" }, BadgeNotifCount)),
                Btn(BtnOpenSettings, "⚙️ 설정"), Btn(BtnRefresh, "🔄 새로고침"), Btn(BtnExitApp, "⏻ 종료"));
            // These two TextBlocks go into the header without Value or Badge, so their centring
            // and spacing are set here instead.
            foreach (var text in new[] { TxtHeaderAppVersion, TxtAccountNo }) { text.VerticalAlignment = VerticalAlignment.Center; text.Margin = new Thickness(6, 0, 6, 0); }

            // Account summary
            var summary = Row(
                Caption("총 자산"), Value(TxtTotalAssets), Caption("예수금"), Value(TxtDeposit),
                Caption("총 평가금액"), Value(TxtTotalEval), Caption("평가손익"), Value(TxtTotalProfit));

            // Left column: watchlist
            TxtWatchlistHeader.Text = "📋 실시간 시세 목록";
            TxtWatchlistHeader.FontWeight = FontWeights.Bold;
            // TxtSearch gets only spacing and a tooltip; no placeholder text is set.
            TxtSearch.Margin = new Thickness(0, 4, 0, 4);
            TxtSearch.ToolTip = "종목명 또는 코드 검색";
            // This Button becomes the header object of the change-rate column. Table turns off
            // built-in column sorting, so clicking this header does nothing by itself unless the
            // button has a Click handler.
            BtnHeaderChangeRate.Content = "등락률 ⇅";
            // The price and change columns take their text colour from StockQuote.ColorHex through
            // Column's template path. Volume is built directly because it needs the N0
            // StringFormat, which Column does not offer; 1234567 shows as "1,234,567" under a
            // comma-grouping culture.
            Table(GridWatchlist,
                Column("종목명", nameof(StockQuote.Name)),
                Column("코드", nameof(StockQuote.Code)),
                Column("현재가", nameof(StockQuote.PriceFormatted), nameof(StockQuote.ColorHex)),
                Column(BtnHeaderChangeRate, nameof(StockQuote.ChangeFormatted), nameof(StockQuote.ColorHex)),
                new DataGridTextColumn { Header = "거래량", Binding = new Binding(nameof(StockQuote.Volume)) { StringFormat = "N0" } });
            // Dock pins the header stack to the top and lets the grid fill the remaining height.
            // Through Btn, each filter button keeps its key (DEFAULT, LEADERS, GAINERS, LOSERS,
            // VOLUME) in Tag.
            var left = Dock(Stack(TxtWatchlistHeader, TxtSearch, Add(new WrapPanel(),
                Btn(BtnFilterAll, "전체", "DEFAULT"), Btn(BtnFilterLeaders, "👑 주도주", "LEADERS"),
                Btn(BtnFilterGainers, "급등", "GAINERS"), Btn(BtnFilterLosers, "급락", "LOSERS"),
                Btn(BtnFilterVolume, "거래량", "VOLUME"))), GridWatchlist);

            // Centre column: selected stock, chart, news and log
            TxtSelectedName.FontSize = 20;
            TxtSelectedName.FontWeight = FontWeights.Bold;
            // Copied once at build time from _selectedCode; later changes to that field do not
            // reach this text on their own.
            TxtSelectedCode.Text = _selectedCode;
            TxtSelectedPrice.FontSize = 20;
            // The news list starts collapsed; BtnToggleNews sits above it in the centre stack.
            PanelNews.Visibility = Visibility.Collapsed;
            ListStockNews.DisplayMemberPath = nameof(NewsItem.Title);
            // MaxHeight caps the news list at 140 units, so opening it takes at most that much
            // height from the chart, which fills what is left.
            ListStockNews.MaxHeight = 140;
            PanelNews.Child = ListStockNews;
            // A transparent background, rather than none, keeps the canvas hit-testable over its
            // whole area, so mouse moves register even where nothing is drawn. ClipToBounds keeps
            // drawn shapes from spilling over neighbouring controls.
            ChartCanvas.Background = Brushes.Transparent;
            ChartCanvas.ClipToBounds = true;
            // Both crosshair lines ignore hit testing, so mouse events go through to the canvas
            // below them. They start Hidden, which keeps their layout slot while nothing is drawn.
            // Left/Top alignment counts their coordinates from the chart cell's top-left corner,
            // the same origin the canvas uses.
            foreach (var line in new[] { ChartCrosshairV, ChartCrosshairH })
            {
                line.Stroke = Hex("#64748B");
                line.StrokeDashArray = new DoubleCollection { 3, 3 };
                line.IsHitTestVisible = false;
                line.Visibility = Visibility.Hidden;
                line.HorizontalAlignment = HorizontalAlignment.Left;
                line.VerticalAlignment = VerticalAlignment.Top;
            }
            // The tooltip gets the same treatment: a fixed 200-unit width, no hit testing, hidden
            // at start, and anchored to the cell's top-left corner.
            ChartHoverTooltip.HorizontalAlignment = HorizontalAlignment.Left;
            ChartHoverTooltip.VerticalAlignment = VerticalAlignment.Top;
            ChartHoverTooltip.Width = 200;
            ChartHoverTooltip.IsHitTestVisible = false;
            ChartHoverTooltip.Visibility = Visibility.Hidden;
            ChartHoverTooltip.Background = Hex("#E6111827");
            ChartHoverTooltip.BorderThickness = new Thickness(1);
            ChartHoverTooltip.Padding = new Thickness(8);
            // Seven labelled values in a fixed order: date, open, high, low, close, volume and
            // traded value.
            ChartHoverTooltip.Child = Stack(
                Labelled("일시", TxtTooltipDate), Labelled("시가", TxtTooltipOpen), Labelled("고가", TxtTooltipHigh),
                Labelled("저가", TxtTooltipLow), Labelled("종가", TxtTooltipClose), Labelled("거래량", TxtTooltipVolume),
                Labelled("거래대금", TxtTooltipValue));
            // All four share one Grid cell. Child order sets drawing order, so the canvas is at
            // the bottom and the tooltip lies above both crosshair lines.
            var chart = Add(new Grid { Margin = new Thickness(0, 4, 0, 4) }, ChartCanvas, ChartCrosshairV, ChartCrosshairH, ChartHoverTooltip);
            ListLogs.Height = 160;
            // Docked to the bottom of the centre DockPanel. The chart, as the panel's last child,
            // fills what is left, so ListLogs must come before chart in the Add call; with the
            // order reversed, the log list would become the filling child.
            DockPanel.SetDock(ListLogs, System.Windows.Controls.Dock.Bottom);
            // All four timeframe buttons share one text colour. Only the 5-minute button starts
            // with a background different from the other three, and each button keeps its
            // timeframe key in Tag.
            foreach (var tf in new[] { BtnTf1m, BtnTf5m, BtnTf10m, BtnTf1d })
            {
                tf.Foreground = Hex("#E2E8F0");
                tf.Background = Hex(tf == BtnTf5m ? "#0284C7" : "#1E293B");
            }
            // The centre panel docks the title, timeframe row, news toggle and news list at the
            // top, the logs at the bottom, and puts the chart in between.
            var centre = Add(new DockPanel { Margin = new Thickness(8, 0, 8, 0) },
                Top(Stack(
                    Row(TxtSelectedName, Value(TxtSelectedCode), Value(TxtSelectedPrice), Value(TxtSelectedChange)),
                    Row(Btn(BtnTf1m, "1분", "1m"), Btn(BtnTf5m, "5분", "5m"), Btn(BtnTf10m, "10분", "10m"), Btn(BtnTf1d, "일봉", "1d")),
                    Btn(BtnToggleNews, "📰 실시간 종목 뉴스 (펼치기 ▲)"), PanelNews)),
                ListLogs, chart);

            // Right column: AI decision, signals, holdings, order book and order panel
            TxtAiDecisionDetail.TextWrapping = TextWrapping.Wrap;
            // PanelAiDecision stacks the plan badge over the wrapped detail and action texts.
            TxtAiDecisionAction.TextWrapping = TextWrapping.Wrap;
            PanelAiDecision.BorderBrush = Hex("#334155");
            PanelAiDecision.BorderThickness = new Thickness(1);
            PanelAiDecision.Padding = new Thickness(8);
            PanelAiDecision.Child = Stack(Badge(BadgeAiDecisionPlan, TxtAiDecisionPlanBadge), TxtAiDecisionDetail, TxtAiDecisionAction);
            // ProgressPower shows values from 50 to 200. The range base clamps anything outside
            // that span, so 30 draws an empty bar and 250 a full one.
            ProgressPower.Minimum = 50;
            ProgressPower.Maximum = 200;
            ProgressPower.Height = 8;
            // The profit and rate cells of each holding row share ProfitColorHex; the plan column
            // uses its own AiPlanColorHex.
            Table(GridHoldings,
                Column("종목명", nameof(HoldingItem.DisplayName)),
                Column("수량", nameof(HoldingItem.Qty)),
                Column("매수가", nameof(HoldingItem.BuyPriceFormatted)),
                Column("현재가", nameof(HoldingItem.CurrentPriceFormatted)),
                Column("평가금액", nameof(HoldingItem.EvalAmountFormatted)),
                Column("평가손익", nameof(HoldingItem.EvalProfitFormatted), nameof(HoldingItem.ProfitColorHex)),
                Column("수익률", nameof(HoldingItem.ProfitRateFormatted), nameof(HoldingItem.ProfitColorHex)),
                Column("AI 플랜", nameof(HoldingItem.AiPlanBadge), nameof(HoldingItem.AiPlanColorHex)));
            // MaxHeight keeps a long holdings list within 200 units, so the order book and order
            // panels below stay reachable in the scroll viewer.
            GridHoldings.MaxHeight = 200;
            // Order-book rows use the code-built template from HogaRowTemplate.
            ListHogaRows.ItemTemplate = HogaRowTemplate();

            // The price boxes are read-only, so typing cannot change an order price; only code can
            // set them. The minus and plus buttons beside them carry "-" and "+" in Tag.
            TxtBuyPrice.IsReadOnly = true;
            TxtSellPrice.IsReadOnly = true;
            // Quantity starts at 1 as text. Its step buttons carry "-1" and "1" in Tag, and the
            // shortcuts carry "1", "10", "MAX" and "ALL".
            TxtOrderQty.Text = "1";
            // Add requires a Panel, so PanelOrderBuy must be one. The buy form is the only order
            // panel visible at start.
            Add(PanelOrderBuy, Stack(
                Row(Btn(BtnBuyTypeMarket, "시장가", "MARKET"), Btn(BtnBuyTypeLimit, "지정가", "LIMIT")),
                Labelled("주문 가격", Row(Btn(BtnBuyPriceMinus, "−", "-"), Box(TxtBuyPrice), Btn(BtnBuyPricePlus, "+", "+"))),
                Labelled("주문 수량", Row(Btn(BtnBuyQtyMinus, "−", "-1"), Box(TxtOrderQty), Btn(BtnBuyQtyPlus, "+", "1"))),
                Row(Btn(BtnQtyAdd1, "+1주", "1"), Btn(BtnQtyAdd2, "+10주", "10"), Btn(BtnQtyAdd3, "최대", "MAX"), Btn(BtnQtyAdd4, "보유수량", "ALL")),
                Labelled("예상 주문금액", TxtBuyEstTotal), Labelled("주문가능 예수금", TxtBuyAvailCash), Labelled("주문 후 잔액", TxtBuyRemainCash),
                Btn(BtnManualBuy, "🔴 매수")));
            // The sell and holdings panels start collapsed. The BUY, SELL and HOLDINGS tags on the
            // tab buttons below name which of the three panels each tab stands for.
            PanelOrderSell.Visibility = Visibility.Collapsed;
            Add(PanelOrderSell, Stack(
                Row(Btn(BtnSellTypeMarket, "시장가", "MARKET"), Btn(BtnSellTypeLimit, "지정가", "LIMIT")),
                Labelled("매도 가격", Row(Btn(BtnSellPriceMinus, "−", "-"), Box(TxtSellPrice), Btn(BtnSellPricePlus, "+", "+"))),
                Labelled("매도 수량", Row(Btn(BtnSellQtyMinus, "−", "-1"), Box(TxtSellQty), Btn(BtnSellQtyPlus, "+", "1"))),
                Row(Btn(BtnSellQtyShortcut1, "50%", "HALF"), Btn(BtnSellQtyShortcut2, "전량", "ALL")),
                Labelled("예상 매도금액", TxtSellEstTotal), Labelled("매수 평균가", TxtSellAvgBuy), Labelled("예상 손익", TxtSellEstPnl),
                Btn(BtnManualSell, "🔵 매도")));
            PanelOrderHoldings.Visibility = Visibility.Collapsed;
            TxtHoldingsTabDetail.TextWrapping = TextWrapping.Wrap;
            // The holdings tab is two text blocks and a single sell-all button.
            Add(PanelOrderHoldings, Stack(TxtHoldingsTabInfo, TxtHoldingsTabDetail, Btn(BtnSellAll, "⚡ 보유 전량 시장가 매도")));

            // The right column is taller than the window, so it scrolls vertically, and the
            // scrollbar appears only when needed.
            var right = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = Stack(
                    PanelAiDecision,
                    Row(Badge(BadgeFlowStatus, TxtFlowStatus), Btn(BtnOpenFlowModal, "📊 수급 분석")),
                    Badge(BadgeAiSignal, TxtAiSignal),
                    Labelled("RSI", TxtRsi), Labelled("외인/기관", TxtInstFlow), Labelled("목표/손절", TxtTargetPrice),
                    Labelled("체결강도", TxtPower), ProgressPower, ListAiReasons,
                    Caption("💼 보유 종목"), GridHoldings,
                    Labelled("📊 호가 체결강도", TxtHogaPower), ListHogaRows,
                    Row(Btn(BtnOrderTabBuy, "매수", "BUY"), Btn(BtnOrderTabSell, "매도", "SELL"), Btn(BtnOrderTabHoldings, "잔고", "HOLDINGS")),
                    Labelled("보유", TxtHoldingStatus),
                    PanelOrderBuy, PanelOrderSell, PanelOrderHoldings)
            };

            // The left and right columns are fixed at 360 and 430 units, and the centre takes the
            // rest. At the starting 1600 width, with the 8-unit margin on each side, the centre
            // gets at most 1600 − 16 − 360 − 430 = 794 units, less the window frame.
            var columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
            // left stays in column 0, the default.
            Grid.SetColumn(centre, 1);
            Grid.SetColumn(right, 2);
            Add(columns, left, centre, right);

            var root = new Grid();
            // The top stack holds the banner, header and account summary; the columns grid, added
            // last, fills the rest.
            var main = Add(new DockPanel { Margin = new Thickness(8) }, Top(Stack(BannerUpdate, header, summary)), columns);
            // main is the root's first child, so every overlay added next draws above it.
            root.Children.Add(main);
            BuildOverlays(root);
            // The sign-in (licence check) also keeps the keyboard off the main screen while it shows
            ModalClientLogin.IsVisibleChanged += (_, _) => main.IsEnabled = !ModalClientLogin.IsVisible;
            // Content is set last, after the whole tree and all overlays exist. IsVisible stays
            // false until the window is shown, so the login's first change to visible happens
            // then, which is when the handler above disables main.
            Content = root;
        }

        /// <summary>
        /// The modals and the splash, above the main screen in the root Grid (later lies above).
        /// The login modal and the splash start visible; every other modal starts collapsed.
        /// </summary>
        private void BuildOverlays(Grid root)
        {
            // Flow analysis
            CanvasFlowBarChart.Height = 200;
            // Fixed 200-unit height; clipping keeps the bars inside the canvas.
            CanvasFlowBarChart.ClipToBounds = true;
            // The foreign, institutional and individual columns take their text colour from the
            // sign-based hex strings on FlowHistoryRecord.
            Table(GridFlowHistory,
                Column("일자", nameof(FlowHistoryRecord.Date)),
                Column("종가", nameof(FlowHistoryRecord.PriceFormatted)),
                Column("외인", nameof(FlowHistoryRecord.ForeignBuyFormatted), nameof(FlowHistoryRecord.ForeignColorHex)),
                Column("기관", nameof(FlowHistoryRecord.OrganBuyFormatted), nameof(FlowHistoryRecord.OrganColorHex)),
                Column("개인", nameof(FlowHistoryRecord.IndividualBuyFormatted), nameof(FlowHistoryRecord.IndividualColorHex)),
                Column("거래량", nameof(FlowHistoryRecord.VolumeFormatted)),
                Column("외인 보유율", nameof(FlowHistoryRecord.ForeignRatio)));
            TxtFlowModalTitle.FontWeight = FontWeights.Bold;
            // Modal collapses the overlay and wraps the content. The returned Grid is the same
            // ModalFlowAnalysis field, now placed on the root.
            root.Children.Add(Modal(ModalFlowAnalysis, 900,
                Row(TxtFlowModalTitle, Btn(BtnCloseFlowModal, "✕")),
                Labelled("외국인 보유율", TxtModalForeignRatio), TxtModalForeign5d, TxtModalOrgan5d, TxtModalSummaryBadge,
                CanvasFlowBarChart, GridFlowHistory, Btn(BtnCloseFlowModalFooter, "닫기")));

            // Trade analytics
            ProgressStatWinRate.Minimum = 0;
            ProgressStatWinRate.Maximum = 100;
            ProgressStatWinRate.Width = 140;
            ProgressStatWinRate.Height = 6;
            Table(GridTradeJournal,
                Column("체결일시", nameof(TradeJournalItem.Time)),
                Column("종목명", nameof(TradeJournalItem.Name)),
                Column("구분", nameof(TradeJournalItem.Badge)),
                Column("매수가", nameof(TradeJournalItem.BuyPriceFormatted)),
                Column("매도가", nameof(TradeJournalItem.SellPriceFormatted)),
                Column("수량", nameof(TradeJournalItem.Qty)),
                Column("실현손익", nameof(TradeJournalItem.ProfitKrwFormatted), nameof(TradeJournalItem.ProfitColorHex)),
                Column("수익률", nameof(TradeJournalItem.ProfitRateFormatted), nameof(TradeJournalItem.ProfitColorHex)),
                Column("총결제대금", nameof(TradeJournalItem.TotalAmountFormatted)));
            Table(GridDailyBreakdown,
                Column("일자", nameof(DailyTradeSummaryItem.DateFormatted)),
                Column("승패", nameof(DailyTradeSummaryItem.WinRateFormatted)),
                Column("총 매수금액", nameof(DailyTradeSummaryItem.TotalInvestedFormatted)),
                Column("총 매도금액", nameof(DailyTradeSummaryItem.TotalReturnFormatted)),
                Column("실현손익", nameof(DailyTradeSummaryItem.ProfitKrwFormatted), nameof(DailyTradeSummaryItem.ProfitColorHex)),
                Column("수익률", nameof(DailyTradeSummaryItem.ProfitRateFormatted), nameof(DailyTradeSummaryItem.ProfitColorHex)),
                Column("거래 종목", nameof(DailyTradeSummaryItem.StocksSummary)));
            // Both tables are capped at 320 units so the stat cards above them stay in view.
            GridTradeJournal.MaxHeight = 320;
            GridDailyBreakdown.MaxHeight = 320;
            // Each table sits in its own Border, and only the journal is visible at first. The
            // JOURNAL and DAILY tags on the view buttons name which table each one shows.
            BorderGridJournal.Child = GridTradeJournal;
            BorderGridDaily.Child = GridDailyBreakdown;
            BorderGridDaily.Visibility = Visibility.Collapsed;
            // The filter rows lay out horizontally: a caption, then buttons that carry their
            // period or type key in Tag.
            PanelStatPeriod.Orientation = Orientation.Horizontal;
            PanelStatType.Orientation = Orientation.Horizontal;
            Add(PanelStatPeriod, Caption("기간"), Btn(BtnStatPeriodAll, "전체", "ALL"), Btn(BtnStatPeriodToday, "오늘", "TODAY"),
                Btn(BtnStatPeriod7D, "7일", "7D"), Btn(BtnStatPeriod30D, "30일", "30D"));
            Add(PanelStatType, Caption("구분"), Btn(BtnStatTypeAll, "전체", "ALL"), Btn(BtnStatTypeWin, "익절", "WIN"), Btn(BtnStatTypeLoss, "손절", "LOSS"));
            // At 1100 units the analytics modal is the widest. Its stat cards sit in a WrapPanel,
            // so they reflow when the window is narrow.
            root.Children.Add(Modal(ModalTradeAnalytics, 1100,
                Row(Heading("📈 매매일지 & 통계 분석"), Badge(BadgeAnalyticsMode, TxtAnalyticsMode), Btn(BtnRefreshAnalytics, "🔄 새로고침"),
                    Btn(BtnExportCsv, "💾 CSV 내보내기"), Btn(BtnResetTrades, "🗑 기록 초기화"), Btn(BtnCloseAnalytics, "✕")),
                Add(new WrapPanel(),
                    Labelled("누적 실현손익", Stack(Value(TxtStatTotalProfit), TxtStatTotalProfitRate)),
                    Labelled("승률", Stack(Value(TxtStatWinRate), ProgressStatWinRate, TxtStatWinLossCount)),
                    Labelled("손익비", Value(TxtStatProfitFactor)),
                    Labelled("평균 손익", TxtStatAvgWinLoss),
                    Labelled("최고 수익", Stack(TxtStatBestTrade, TxtStatWorstTrade))),
                Row(Btn(BtnViewJournal, "📒 매매일지", "JOURNAL"), Btn(BtnViewDaily, "📅 일별 요약", "DAILY")),
                PanelStatPeriod, PanelStatType, BorderGridJournal, BorderGridDaily));

            // Settings
            foreach (var card in new[] { (BadgeTierCardBasic, "🟢 BASIC 베이직"), (BadgeTierCardPro, "🟣 PRO 퀀트"), (BadgeTierCardAdmin, "👑 ADMIN 마스터") })
            {
                // Badge's return value is not needed here: the call sets each card's text child
                // and outline, and the border colour is set right after.
                Badge(card.Item1, new TextBlock { Text = card.Item2 });
                card.Item1.BorderBrush = Hex("#475569");
            }
            // The two styles are display strings, and index 0 selects the first. Nothing here maps
            // them to the TradingStyle values.
            ComboTradingStyle.Items.Add("⚡ 단타 (DAY_TRADING)");
            ComboTradingStyle.Items.Add("📈 스윙 (SWING)");
            ComboTradingStyle.SelectedIndex = 0;
            ComboTradingStyle.Width = 220;
            // Box only sets the width and vertical centring of each numeric field.
            foreach (var box in new[] { TxtSetAllocPct, TxtSetMaxHoldings, TxtSetMinCashBuffer, TxtSetFirstTp, TxtSetTrailingCb, TxtSetStopLoss, TxtSetInterval }) Box(box);
            // The slider covers 100 to 300 and starts at 120, the TradingSettings default for
            // MinExecutionPower. It starts disabled.
            SliderMinPower.Maximum = 300;
            SliderMinPower.Minimum = 100;
            SliderMinPower.Value = 120;
            SliderMinPower.Width = 200;
            SliderMinPower.IsEnabled = false;
            // One group name for both options makes them mutually exclusive.
            RadioOvernightSell.GroupName = RadioOvernightHold.GroupName = "OvernightUnanswered";
            // Badge returns the border, so its background can be set in the same expression.
            Badge(BadgeDaemonProOnly, new TextBlock { Text = "PRO 전용" }).Background = Hex("#2E1065");
            BorderStandaloneDaemon.Child = Row(BadgeDaemonProOnly, Check(ChkEnableStandaloneDaemon, "앱을 완전히 종료해도 24시간 독립 데몬 엔진 유지"));
            // The settings controls form one long list that scrolls inside the 640-wide modal.
            root.Children.Add(Modal(ModalSettings, 640,
                Row(Heading("⚙️ 환경설정"), Btn(BtnCloseSettings, "✕")),
                Caption("🔑 라이선스"), Badge(BadgeSettingsLicenseState, TxtSettingsLicenseBadge),
                Labelled("아이디", TxtSettingsUsername), Labelled("잔여 기간", TxtSettingsRemainingDays), Labelled("만료일", TxtSettingsValidUntil),
                Row(BadgeTierCardBasic, BadgeTierCardPro, BadgeTierCardAdmin),
                Labelled("라이선스 키", Row(TxtSettingsLicenseKey, Btn(BtnCopyLicenseKey, "📋 복사"))),
                Caption("📊 매매 전략"), Labelled("매매 스타일", ComboTradingStyle),
                Labelled("종목당 투자 비중(%)", TxtSetAllocPct), Labelled("최대 보유 종목 수", TxtSetMaxHoldings),
                Labelled("최소 현금 비중(%)", TxtSetMinCashBuffer), Labelled("1차 익절(%)", TxtSetFirstTp),
                Labelled("트레일링 반락(%)", TxtSetTrailingCb), Labelled("손절(%)", TxtSetStopLoss),
                Check(ChkSetInstitutionalFilter, "외인/기관 수급 필터"), Check(ChkSetSectorLeader, "섹터 주도주 우선 매수"),
                Check(ChkSetExecutionPower, "체결강도 필터"), Labelled("최소 체결강도", Row(SliderMinPower, TxtSetMinPower)),
                Check(ChkSetSmartOvernight, "스마트 오버나잇 (장 마감 전 보유 여부 문의)"),
                Labelled("미응답 시", Row(Radio(RadioOvernightSell, "전량 매도"), Radio(RadioOvernightHold, "보유 유지"))),
                Check(ChkSetPyramiding, "스마트 불타기 (수익 중 추가 매수)"), Check(ChkSetMarketClose, "장 마감 자동 청산 (15:18)"),
                Labelled("스캔 주기(초)", TxtSetInterval),
                Row(Check(ChkSetTelegram, "텔레그램 체결 알림"), Btn(BtnTelegramHelpSettings, "❓ 설정 방법")),
                Check(ChkRunInBackgroundOnClose, "창을 닫으면 트레이(백그라운드)에서 계속 실행"),
                BorderStandaloneDaemon,
                Row(Btn(BtnSaveSettings, "💾 저장"), Btn(BtnCancelSettings, "취소"))));

            // API vault
            TxtPublicIp.IsReadOnly = true;
            // The array is typed as Control so fields of different control types can share the
            // loop; only their width changes.
            foreach (var box in new Control[] { TxtPublicIp, TxtVaultMockAcc, TxtVaultMockKey, TxtVaultMockSecret, TxtVaultRealAcc, TxtVaultRealKey, TxtVaultRealSecret, TxtVaultTgToken, TxtVaultTgChatId })
                box.Width = 260;
            // The vault modal groups the mock and real account fields separately, then the
            // messaging fields and their test and save buttons.
            root.Children.Add(Modal(ModalApiSetup, 620,
                Row(Heading("🔐 API 보안 금고"), Btn(BtnCloseApiVault, "✕")),
                Btn(BtnOpenKiwoomWeb, "🌐 키움 OpenAPI 사이트 열기"),
                Labelled("내 공인 IP", Row(TxtPublicIp, Btn(BtnCopyIp, "📋 복사"))),
                Caption("🟡 모의투자 계좌"), Labelled("계좌번호", TxtVaultMockAcc), Labelled("API Key", TxtVaultMockKey), Labelled("Secret Key", TxtVaultMockSecret),
                Caption("🔴 실전투자 계좌"), Labelled("계좌번호", TxtVaultRealAcc), Labelled("API Key", TxtVaultRealKey), Labelled("Secret Key", TxtVaultRealSecret),
                Row(Caption("🔔 텔레그램"), Btn(BtnTelegramHelpVault, "❓ 설정 방법")),
                Labelled("Bot Token", TxtVaultTgToken), Labelled("Chat ID", TxtVaultTgChatId), Btn(BtnDetectChatId, "🔍 내 Chat ID 자동 조회"),
                Row(Btn(BtnSendTelegramTest, "📨 테스트 메시지 발송"), Value(TxtTelegramTestResult)),
                Row(Btn(BtnSaveVault, "💾 보안 금고에 저장"), Btn(BtnCancelApiVault, "취소"))));

            // Notifications
            TxtNoNotifications.Text = "수신된 알림이 없습니다.";
            // The empty-state text is the first child of the notification panel; whatever fills
            // that panel decides whether it stays.
            TxtNoNotifications.HorizontalAlignment = HorizontalAlignment.Center;
            PanelNotificationCards.Children.Add(TxtNoNotifications);
            // The cards scroll inside a viewer capped at 480 units, so a long list does not grow
            // the modal past the window.
            root.Children.Add(Modal(ModalNotifications, 520,
                Row(Heading("🔔 알림함"), Btn(BtnMarkAllNotifRead, "✔ 모두 읽음"), Btn(BtnCloseNotifications, "✕")),
                new ScrollViewer { MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = PanelNotificationCards },
                Btn(BtnCloseNotificationsFooter, "닫기")));

            // Changelog
            ItemsChangelog.ItemTemplate = ChangelogTemplate();
            // Changelog entries render through ChangelogTemplate.
            root.Children.Add(Modal(ModalChangelog, 620,
                Row(Heading("📢 공지 및 변경 내역"), Btn(BtnCloseChangelog, "✕")),
                TxtChangelogCurrentVer, ItemsChangelog, Btn(BtnCloseChangelogFooter, "닫기")));

            // Update prompt
            TxtModalReleaseNotes.TextWrapping = TextWrapping.Wrap;
            // Progress is hidden and the action buttons are shown, so the prompt opens in its
            // choice state.
            PanelUpdateProgress.Visibility = Visibility.Collapsed;
            Add(PanelUpdateProgress, TxtModalUpdateStatus);
            Add(PanelUpdateActions, Row(Btn(BtnModalUpdateNow, "🚀 지금 업데이트"), Btn(BtnLaterUpdateModal, "나중에")));
            root.Children.Add(Modal(ModalUpdatePrompt, 520,
                Row(Heading("🚀 새 버전 업데이트"), Btn(BtnDismissUpdateModal, "✕")),
                TxtModalVersionCurrent, TxtModalVersionNew, TxtModalReleaseNotes, PanelUpdateProgress, PanelUpdateActions));

            // Telegram help
            root.Children.Add(Modal(ModalTelegramHelp, 560,
                Row(Heading("❓ 텔레그램 알림 설정 방법"), Btn(BtnCloseTelegramHelp, "✕")),
                Step("1. 텔레그램에서 @BotFather를 찾아 /newbot 으로 봇을 만들고, 받은 API Token을 Bot Token 칸에 붙여넣습니다."),
                Step("2. 스마트폰 텔레그램에서 내가 만든 봇 채팅방에 들어가 [시작]을 누르거나 메시지를 1번 보냅니다."),
                Step("3. API 금고의 [🔍 내 Chat ID 자동 조회] 버튼을 누르면 Chat ID가 입력됩니다. [보안 금고에 저장]을 눌러 마칩니다."),
                Btn(BtnCloseTelegramHelpFooter, "확인")));

            // Login: visible at start, the app starts behind its sign-in
            DotAuthServerPing.Width = DotAuthServerPing.Height = 8;
            // The chained assignment just above gives the status dot equal width and height of 8.
            DotAuthServerPing.Fill = Hex("#64748B");
            DotAuthServerPing.Margin = new Thickness(0, 0, 6, 0);
            TxtAuthServerPing.Text = "인증 서버 확인 중...";
            // Chained assignment sets one width on all four input fields.
            TxtLoginUsername.Width = TxtLoginPassword.Width = TxtRegisterPasswordConfirm.Width = TxtRegisterName.Width = 220;
            // The registration-only parts and the error text start collapsed, so the form opens in
            // its login layout.
            foreach (var hidden in new UIElement[] { BtnCheckUsername, TxtUsernameFeedback, PanelRegisterPasswordConfirm, TxtPasswordConfirmFeedback, PanelRegisterName, TxtLoginError })
                hidden.Visibility = Visibility.Collapsed;
            TxtLoginError.Foreground = Hex("#F87171");
            TxtLoginError.TextWrapping = TextWrapping.Wrap;
            Add(PanelRegisterPasswordConfirm, Labelled("비밀번호 확인", TxtRegisterPasswordConfirm), TxtPasswordConfirmFeedback);
            Add(PanelRegisterName, Labelled("신청자 이름", TxtRegisterName));
            // Modal always collapses what it returns, so the line that makes the login visible
            // must come after this call; swapping them would leave it hidden.
            var login = Modal(ModalClientLogin, 460,
                Heading("🔐 KiwoomAutoTrader 로그인"),
                Badge(BadgeAuthServerPing, Row(DotAuthServerPing, TxtAuthServerPing)),
                Row(Btn(BtnTabLogin, "로그인"), Btn(BtnTabRegister, "신규 이용 신청")),
                Labelled("아이디", Row(TxtLoginUsername, Btn(BtnCheckUsername, "🔍 중복 확인"))), TxtUsernameFeedback,
                Labelled("비밀번호", TxtLoginPassword), PanelRegisterPasswordConfirm, PanelRegisterName,
                Check(ChkRememberLogin, "로그인 정보 기억 (자동 로그인)"), TxtLoginError,
                Btn(BtnSubmitAuth, "⚡ AI 퀀트 시스템 로그인"));
            login.Visibility = Visibility.Visible;
            // Added after the other modals, so the login draws above them.
            root.Children.Add(login);

            // Device conflict
            TxtDeviceConflictMsg.TextWrapping = TextWrapping.Wrap;
            // Added after the login, so this prompt draws above it when shown.
            root.Children.Add(Modal(ModalDeviceConflict, 460,
                Heading("⚠️ 다른 PC에서 사용 중인 계정"), TxtDeviceConflictMsg,
                Row(Btn(BtnConfirmTakeover, "예 (기존 PC 원격 종료)"), Btn(BtnCancelTakeover, "아니오 (프로그램 종료)"))));

            // Splash: visible at start, MainWindow_Loaded hides it
            SplashLoadingOverlay.Background = Hex("#0F172A");
            // The six-digit background colour carries no alpha, so the splash fully covers
            // everything beneath it. The indeterminate bar animates without needing a value.
            ProgressSplash.IsIndeterminate = true;
            ProgressSplash.Width = 320;
            ProgressSplash.Height = 6;
            TxtSplashStatus.HorizontalAlignment = HorizontalAlignment.Center;
            // The heading, bar and status text are centred as one stack.
            var splash = Stack(Heading("KiwoomAutoTrader"), ProgressSplash, TxtSplashStatus);
            splash.HorizontalAlignment = HorizontalAlignment.Center;
            splash.VerticalAlignment = VerticalAlignment.Center;
            // The splash is the root's last child, so it draws above the main screen and every
            // modal, the login included.
            root.Children.Add(Add(SplashLoadingOverlay, splash));
        }

        /// <summary>A changelog entry: "v" + version, date, title, a mark on the current one, then its changes.</summary>
        private static DataTemplate ChangelogTemplate()
        {
            // Local helper that builds a TextBlock factory bound to one member with an optional
            // StringFormat; a null format shows the value unchanged.
            FrameworkElementFactory Text(string path, string? format = null)
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
                text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
                return text;
            }
            var head = new FrameworkElementFactory(typeof(StackPanel));
            head.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // The "v{0}" format puts a "v" before whatever the version member holds, shown in
            // bold.
            var version = Text(nameof(ChangelogItem.Version), "v{0}");
            version.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            head.AppendChild(version);
            head.AppendChild(Text(nameof(ChangelogItem.Date)));
            head.AppendChild(Text(nameof(ChangelogItem.Title)));
            // The current-version mark is fixed text whose visibility follows IsCurrent: true
            // shows it, and false collapses it without leaving space.
            var current = new FrameworkElementFactory(typeof(TextBlock));
            current.SetValue(TextBlock.TextProperty, "● 현재 버전");
            current.SetValue(TextBlock.ForegroundProperty, Hex("#34D399"));
            current.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(ChangelogItem.IsCurrent)) { Converter = new BooleanToVisibilityConverter() });
            head.AppendChild(current);
            // ItemStringFormat shows each change string with a bullet prefix, indented under the
            // heading.
            var changes = new FrameworkElementFactory(typeof(ItemsControl));
            changes.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ChangelogItem.Changes)));
            changes.SetValue(ItemsControl.ItemStringFormatProperty, "• {0}");
            changes.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 2, 0, 0));
            var entry = new FrameworkElementFactory(typeof(StackPanel));
            entry.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10));
            entry.AppendChild(head);
            entry.AppendChild(changes);
            // A FrameworkElementFactory tree is how a DataTemplate is built in code; each
            // generated entry gets its own elements.
            return new DataTemplate { VisualTree = entry };
        }

        /// <summary>A full-window dimmed overlay, collapsed, with its content in a centred dark panel that scrolls.</summary>
        private static Grid Modal(Grid modal, double width, params UIElement[] content)
        {
            // The overlay starts collapsed; callers make it visible later, or at once, as the
            // login does.
            modal.Visibility = Visibility.Collapsed;
            // A background makes the whole overlay grid hit-testable, so clicks on the dimmed area
            // stop there instead of reaching the main screen.
            modal.Background = Hex("#B3000000");
            // Children are appended, not replaced. The panel's width is fixed, its height follows
            // the content within the window, and the inner ScrollViewer takes over when the
            // content is taller.
            modal.Children.Add(new Border
            {
                Width = width,
                Margin = new Thickness(20),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Hex("#1E293B"),
                BorderBrush = Hex("#334155"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Stack(content) }
            });
            return modal;
        }

        /// <summary>
        /// Wrapped text with vertical spacing, used for the numbered help steps.
        /// </summary>
        private static TextBlock Step(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

        /// <summary>
        /// Check and Radio set the text, colour and spacing of the given control and return it for
        /// nesting.
        /// </summary>
        private static CheckBox Check(CheckBox box, string text)
        {
            box.Content = text;
            box.Foreground = Hex("#E2E8F0");
            box.Margin = new Thickness(0, 3, 0, 3);
            return box;
        }

        private static RadioButton Radio(RadioButton radio, string text)
        {
            radio.Content = text;
            radio.Foreground = Hex("#E2E8F0");
            radio.Margin = new Thickness(0, 0, 12, 0);
            return radio;
        }

        /// <summary>One order-book row: a click hands the row's price (its Tag) to HogaRow_MouseLeftButtonUp.</summary>
        private DataTemplate HogaRowTemplate()
        {
            // This is an instance method, not static, because the click handler it attaches
            // belongs to this window.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding(nameof(HogaRowVm.BgBrush)));
            border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(HogaRowVm.BorderBrush)));
            // Tag is bound to Price, so each generated Border carries its row's price as a double.
            border.SetBinding(FrameworkElement.TagProperty, new Binding(nameof(HogaRowVm.Price)));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.PaddingProperty, new Thickness(6, 2, 6, 2));
            border.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            // AddHandler on the factory attaches the handler to every Border the template creates.
            border.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(HogaRow_MouseLeftButtonUp));
            // A UniformGrid with 3 columns gives price, volume and rate equal widths; all three
            // cells share TextBrush.
            var cells = new FrameworkElementFactory(typeof(UniformGrid));
            cells.SetValue(UniformGrid.ColumnsProperty, 3);
            foreach (var path in new[] { nameof(HogaRowVm.PriceFormatted), nameof(HogaRowVm.VolumeFormatted), nameof(HogaRowVm.RateFormatted) })
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding(path));
                text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(HogaRowVm.TextBrush)));
                cells.AppendChild(text);
            }
            border.AppendChild(cells);
            return new DataTemplate { VisualTree = border };
        }

        /// <summary>
        /// BrushConverter accepts "#RRGGBB" and "#AARRGGBB" strings and named colours; a malformed
        /// string throws. Every call creates a new brush.
        /// </summary>
        private static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

        /// <summary>
        /// Appends the items in order and returns the same panel typed as T, so calls can nest.
        /// Adding an element that already has a parent throws, so each field can appear in one
        /// place only.
        /// </summary>
        private static T Add<T>(T panel, params UIElement[] items) where T : Panel
        {
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        /// <summary>
        /// Row is a horizontal StackPanel and Stack a vertical one, both with a 2-unit margin above
        /// and below.
        /// </summary>
        private static StackPanel Row(params UIElement[] items) =>
            Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) }, items);

        private static StackPanel Stack(params UIElement[] items) => Add(new StackPanel { Margin = new Thickness(0, 2, 0, 2) }, items);

        /// <summary>
        /// Sets the DockPanel.Dock attached value, which matters only when the item's parent is a
        /// DockPanel.
        /// </summary>
        private static UIElement Top(UIElement item)
        {
            DockPanel.SetDock(item, System.Windows.Controls.Dock.Top);
            return item;
        }

        /// <summary>
        /// The fill element goes last because DockPanel stretches its last child over the remaining
        /// space.
        /// </summary>
        private static DockPanel Dock(UIElement top, UIElement fill) => Add(new DockPanel(), Top(top), fill);

        /// <summary>
        /// Heading and Caption create new TextBlocks with fixed size, weight, colour and spacing.
        /// </summary>
        private static TextBlock Heading(string text) =>
            new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 8, 4), VerticalAlignment = VerticalAlignment.Center };

        private static TextBlock Caption(string text) =>
            new TextBlock { Text = text, Foreground = Hex("#94A3B8"), FontSize = 11, Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };

        /// <summary>
        /// Value restyles the passed TextBlock in place and returns it; a second call changes
        /// nothing further.
        /// </summary>
        private static TextBlock Value(TextBlock text)
        {
            text.FontWeight = FontWeights.SemiBold;
            text.Margin = new Thickness(0, 0, 8, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }

        private static StackPanel Labelled(string caption, UIElement value) => Row(Caption(caption), value);

        /// <summary>
        /// Box fixes the width at 110 and centres the text vertically.
        /// </summary>
        private static TextBox Box(TextBox box)
        {
            box.Width = 110;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            return box;
        }

        /// <summary>
        /// Tag is always overwritten, with null when no tag is passed. Content is an object, so
        /// either text or an element can be given.
        /// </summary>
        private static Button Btn(Button button, object content, string? tag = null)
        {
            button.Content = content;
            button.Tag = tag;
            button.Margin = new Thickness(2);
            button.Padding = new Thickness(8, 3, 8, 3);
            return button;
        }

        /// <summary>
        /// Replaces the border's child and sets a fixed rounded outline; the background is left to
        /// the caller.
        /// </summary>
        private static Border Badge(Border border, UIElement child)
        {
            border.Child = child;
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(6);
            border.Padding = new Thickness(8, 3, 8, 3);
            border.Margin = new Thickness(2);
            return border;
        }

        /// <summary>
        /// Turns off column generation, editing and built-in sorting and allows one selected row.
        /// The given columns are appended after any already present.
        /// </summary>
        private static DataGrid Table(DataGrid grid, params DataGridColumn[] columns)
        {
            grid.AutoGenerateColumns = false;
            grid.IsReadOnly = true;
            grid.SelectionMode = DataGridSelectionMode.Single;
            grid.CanUserSortColumns = false;
            grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            grid.GridLinesVisibility = DataGridGridLinesVisibility.None;
            grid.Background = Hex("#0F172A");
            grid.RowBackground = Brushes.Transparent;
            grid.Foreground = Hex("#E2E8F0");
            foreach (var column in columns) grid.Columns.Add(column);
            return grid;
        }

        /// <summary>A read-only column; with a colour path its text takes that "#RRGGBB" member as foreground.</summary>
        private static DataGridColumn Column(object header, string path, string? colorPath = null)
        {
            // Without a colour path a plain text column is enough. With one, a template column
            // binds Foreground to that member, and WPF's brush type converter turns the "#RRGGBB"
            // string into a brush during binding.
            if (colorPath == null) return new DataGridTextColumn { Header = header, Binding = new Binding(path) };
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            text.SetBinding(TextBlock.ForegroundProperty, new Binding(colorPath));
            return new DataGridTemplateColumn { Header = header, CellTemplate = new DataTemplate { VisualTree = text } };
        }
    }
}
