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
        /// Puts the control fields of MainWindow.9.xaml.cs into the window: a root Grid whose first
        /// child is the main screen.
        /// </summary>
        private void BuildLayout()
        {
            Title = "KiwoomAutoTrader";
            Width = 1600;
            Height = 950;
            Background = Hex("#0F172A");
            Foreground = Hex("#E2E8F0");

            // Header and update banner
            BannerUpdate.Visibility = Visibility.Collapsed;
            BannerUpdate.Background = Hex("#064E3B");
            BannerUpdate.Padding = new Thickness(8, 4, 8, 4);
            BannerUpdate.Child = Row(TxtUpdateMsg, Btn(BtnApplyUpdate, "⬇ 업데이트 적용"), Btn(BtnDismissUpdate, "✕"));
            TxtHeaderAppVersion.Text = $"v{CURRENT_APP_VERSION}";
            TxtServerStatus.Text = "● 서버 연결 중...";
            TxtBotStatus.Text = "⚪ AI 정지";
            BadgeNotifCount.Visibility = Visibility.Collapsed;
            BadgeNotifCount.Background = Hex("#EF4444");
            BadgeNotifCount.CornerRadius = new CornerRadius(8);
            BadgeNotifCount.Padding = new Thickness(5, 0, 5, 0);
            BadgeNotifCount.Margin = new Thickness(4, 0, 0, 0);
            BadgeNotifCount.Child = TxtUnreadNotifBadge;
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
            foreach (var text in new[] { TxtHeaderAppVersion, TxtAccountNo }) { text.VerticalAlignment = VerticalAlignment.Center; text.Margin = new Thickness(6, 0, 6, 0); }

            // Account summary
            var summary = Row(
                Caption("총 자산"), Value(TxtTotalAssets), Caption("예수금"), Value(TxtDeposit),
                Caption("총 평가금액"), Value(TxtTotalEval), Caption("평가손익"), Value(TxtTotalProfit));

            // Left column: watchlist
            TxtWatchlistHeader.Text = "📋 실시간 시세 목록";
            TxtWatchlistHeader.FontWeight = FontWeights.Bold;
            TxtSearch.Margin = new Thickness(0, 4, 0, 4);
            TxtSearch.ToolTip = "종목명 또는 코드 검색";
            BtnHeaderChangeRate.Content = "등락률 ⇅";
            Table(GridWatchlist,
                Column("종목명", nameof(StockQuote.Name)),
                Column("코드", nameof(StockQuote.Code)),
                Column("현재가", nameof(StockQuote.PriceFormatted), nameof(StockQuote.ColorHex)),
                Column(BtnHeaderChangeRate, nameof(StockQuote.ChangeFormatted), nameof(StockQuote.ColorHex)),
                new DataGridTextColumn { Header = "거래량", Binding = new Binding(nameof(StockQuote.Volume)) { StringFormat = "N0" } });
            var left = Dock(Stack(TxtWatchlistHeader, TxtSearch, Add(new WrapPanel(),
                Btn(BtnFilterAll, "전체", "DEFAULT"), Btn(BtnFilterLeaders, "👑 주도주", "LEADERS"),
                Btn(BtnFilterGainers, "급등", "GAINERS"), Btn(BtnFilterLosers, "급락", "LOSERS"),
                Btn(BtnFilterVolume, "거래량", "VOLUME"))), GridWatchlist);

            // Centre column: selected stock, chart, news and log
            TxtSelectedName.FontSize = 20;
            TxtSelectedName.FontWeight = FontWeights.Bold;
            TxtSelectedCode.Text = _selectedCode;
            TxtSelectedPrice.FontSize = 20;
            PanelNews.Visibility = Visibility.Collapsed;
            ListStockNews.DisplayMemberPath = nameof(NewsItem.Title);
            ListStockNews.MaxHeight = 140;
            PanelNews.Child = ListStockNews;
            ChartCanvas.Background = Brushes.Transparent;
            ChartCanvas.ClipToBounds = true;
            foreach (var line in new[] { ChartCrosshairV, ChartCrosshairH })
            {
                line.Stroke = Hex("#64748B");
                line.StrokeDashArray = new DoubleCollection { 3, 3 };
                line.IsHitTestVisible = false;
                line.Visibility = Visibility.Hidden;
                line.HorizontalAlignment = HorizontalAlignment.Left;
                line.VerticalAlignment = VerticalAlignment.Top;
            }
            ChartHoverTooltip.HorizontalAlignment = HorizontalAlignment.Left;
            ChartHoverTooltip.VerticalAlignment = VerticalAlignment.Top;
            ChartHoverTooltip.Width = 200;
            ChartHoverTooltip.IsHitTestVisible = false;
            ChartHoverTooltip.Visibility = Visibility.Hidden;
            ChartHoverTooltip.Background = Hex("#E6111827");
            ChartHoverTooltip.BorderThickness = new Thickness(1);
            ChartHoverTooltip.Padding = new Thickness(8);
            ChartHoverTooltip.Child = Stack(
                Labelled("일시", TxtTooltipDate), Labelled("시가", TxtTooltipOpen), Labelled("고가", TxtTooltipHigh),
                Labelled("저가", TxtTooltipLow), Labelled("종가", TxtTooltipClose), Labelled("거래량", TxtTooltipVolume),
                Labelled("거래대금", TxtTooltipValue));
            var chart = Add(new Grid { Margin = new Thickness(0, 4, 0, 4) }, ChartCanvas, ChartCrosshairV, ChartCrosshairH, ChartHoverTooltip);
            ListLogs.Height = 160;
            DockPanel.SetDock(ListLogs, System.Windows.Controls.Dock.Bottom);
            var centre = Add(new DockPanel { Margin = new Thickness(8, 0, 8, 0) },
                Top(Stack(
                    Row(TxtSelectedName, Value(TxtSelectedCode), Value(TxtSelectedPrice), Value(TxtSelectedChange)),
                    Row(Btn(BtnTf1m, "1분", "1m"), Btn(BtnTf5m, "5분", "5m"), Btn(BtnTf10m, "10분", "10m"), Btn(BtnTf1d, "일봉", "1d")),
                    Btn(BtnToggleNews, "📰 실시간 종목 뉴스 (펼치기 ▲)"), PanelNews)),
                ListLogs, chart);

            // Right column: AI decision, signals, holdings, order book and order panel
            TxtAiDecisionDetail.TextWrapping = TextWrapping.Wrap;
            TxtAiDecisionAction.TextWrapping = TextWrapping.Wrap;
            PanelAiDecision.BorderBrush = Hex("#334155");
            PanelAiDecision.BorderThickness = new Thickness(1);
            PanelAiDecision.Padding = new Thickness(8);
            PanelAiDecision.Child = Stack(Badge(BadgeAiDecisionPlan, TxtAiDecisionPlanBadge), TxtAiDecisionDetail, TxtAiDecisionAction);
            ProgressPower.Minimum = 50;
            ProgressPower.Maximum = 200;
            ProgressPower.Height = 8;
            Table(GridHoldings,
                Column("종목명", nameof(HoldingItem.DisplayName)),
                Column("수량", nameof(HoldingItem.Qty)),
                Column("매수가", nameof(HoldingItem.BuyPriceFormatted)),
                Column("현재가", nameof(HoldingItem.CurrentPriceFormatted)),
                Column("평가금액", nameof(HoldingItem.EvalAmountFormatted)),
                Column("평가손익", nameof(HoldingItem.EvalProfitFormatted), nameof(HoldingItem.ProfitColorHex)),
                Column("수익률", nameof(HoldingItem.ProfitRateFormatted), nameof(HoldingItem.ProfitColorHex)),
                Column("AI 플랜", nameof(HoldingItem.AiPlanBadge), nameof(HoldingItem.AiPlanColorHex)));
            GridHoldings.MaxHeight = 200;
            ListHogaRows.ItemTemplate = HogaRowTemplate();

            TxtBuyPrice.IsReadOnly = true;
            TxtSellPrice.IsReadOnly = true;
            TxtOrderQty.Text = "1";
            Add(PanelOrderBuy, Stack(
                Row(Btn(BtnBuyTypeMarket, "시장가", "MARKET"), Btn(BtnBuyTypeLimit, "지정가", "LIMIT")),
                Labelled("주문 가격", Row(Btn(BtnBuyPriceMinus, "−", "-"), Box(TxtBuyPrice), Btn(BtnBuyPricePlus, "+", "+"))),
                Labelled("주문 수량", Row(Btn(BtnBuyQtyMinus, "−", "-1"), Box(TxtOrderQty), Btn(BtnBuyQtyPlus, "+", "1"))),
                Row(Btn(BtnQtyAdd1, "+1주", "1"), Btn(BtnQtyAdd2, "+10주", "10"), Btn(BtnQtyAdd3, "최대", "MAX"), Btn(BtnQtyAdd4, "보유수량", "ALL")),
                Labelled("예상 주문금액", TxtBuyEstTotal), Labelled("주문가능 예수금", TxtBuyAvailCash), Labelled("주문 후 잔액", TxtBuyRemainCash),
                Btn(BtnManualBuy, "🔴 매수")));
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
            Add(PanelOrderHoldings, Stack(TxtHoldingsTabInfo, TxtHoldingsTabDetail, Btn(BtnSellAll, "⚡ 보유 전량 시장가 매도")));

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

            var columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
            Grid.SetColumn(centre, 1);
            Grid.SetColumn(right, 2);
            Add(columns, left, centre, right);

            var root = new Grid();
            root.Children.Add(Add(new DockPanel { Margin = new Thickness(8) }, Top(Stack(BannerUpdate, header, summary)), columns));
            Content = root;
        }

        /// <summary>One order-book row: a click hands the row's price (its Tag) to HogaRow_MouseLeftButtonUp.</summary>
        private DataTemplate HogaRowTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding(nameof(HogaRowVm.BgBrush)));
            border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(HogaRowVm.BorderBrush)));
            border.SetBinding(FrameworkElement.TagProperty, new Binding(nameof(HogaRowVm.Price)));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.PaddingProperty, new Thickness(6, 2, 6, 2));
            border.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            border.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(HogaRow_MouseLeftButtonUp));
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

        private static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

        private static T Add<T>(T panel, params UIElement[] items) where T : Panel
        {
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        private static StackPanel Row(params UIElement[] items) =>
            Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) }, items);

        private static StackPanel Stack(params UIElement[] items) => Add(new StackPanel { Margin = new Thickness(0, 2, 0, 2) }, items);

        private static UIElement Top(UIElement item)
        {
            DockPanel.SetDock(item, System.Windows.Controls.Dock.Top);
            return item;
        }

        private static DockPanel Dock(UIElement top, UIElement fill) => Add(new DockPanel(), Top(top), fill);

        private static TextBlock Heading(string text) =>
            new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 8, 4), VerticalAlignment = VerticalAlignment.Center };

        private static TextBlock Caption(string text) =>
            new TextBlock { Text = text, Foreground = Hex("#94A3B8"), FontSize = 11, Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };

        private static TextBlock Value(TextBlock text)
        {
            text.FontWeight = FontWeights.SemiBold;
            text.Margin = new Thickness(0, 0, 8, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }

        private static StackPanel Labelled(string caption, UIElement value) => Row(Caption(caption), value);

        private static TextBox Box(TextBox box)
        {
            box.Width = 110;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            return box;
        }

        private static Button Btn(Button button, object content, string? tag = null)
        {
            button.Content = content;
            button.Tag = tag;
            button.Margin = new Thickness(2);
            button.Padding = new Thickness(8, 3, 8, 3);
            return button;
        }

        private static Border Badge(Border border, UIElement child)
        {
            border.Child = child;
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(6);
            border.Padding = new Thickness(8, 3, 8, 3);
            border.Margin = new Thickness(2);
            return border;
        }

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
            if (colorPath == null) return new DataGridTextColumn { Header = header, Binding = new Binding(path) };
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            text.SetBinding(TextBlock.ForegroundProperty, new Binding(colorPath));
            return new DataGridTemplateColumn { Header = header, CellTemplate = new DataTemplate { VisualTree = text } };
        }
    }
}
