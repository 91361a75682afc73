/*
 * Keeps the trading window in step with a trading API by polling it and painting the results onto
 * WPF controls. RefreshDataAsync is the periodic pass, run in a fixed order: server health,
 * balance and holdings, the watchlist now and then, the selected stock's quote, and new bot log
 * lines. RefreshSelectedStockDetailsAsync fills the detail panel for the selected stock from five
 * requests started together, then builds a next-action guide from the holding or the strategy
 * score. Most async paths compare the stock code they asked about with _selectedCode after
 * awaiting, and drop results that arrive once the selection has moved on. The flow modal, news
 * panel and account-mode buttons feed into or reuse these refresh paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace KiwoomAutoTraderUI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs one polling pass. Each step awaits its own request and skips its UI update when the
    /// response is null, so one failing endpoint does not blank the others. fullReload forces the
    /// watchlist step. force lets a call start even while another pass has set _isRefreshing.
    /// </summary>
    private async Task RefreshDataAsync(bool fullReload = false, bool force = false)
    {
        // Keeps overlapping timer ticks from stacking up requests. A tick that arrives during a
        // pass is simply skipped, not queued.
        if (_isRefreshing && !force) return;
        _isRefreshing = true;

        // Any exception lands in the empty catch below. That ends this pass at whatever step
        // failed, and the remaining steps wait for the next call.
        try
        {
            // 1. 서버 헬스 체크
            var health = await _api.GetHealthAsync();
            // A null health result is treated as the server being offline. Mode, bot state and
            // universe size then keep their last known values.
            if (health != null)
            {
                TxtServerStatus.Text = "● 서버 정상 연결됨";
                BadgeServer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B"));

                _currentMode = health.Mode;
                UpdateModeButtonState(health.Mode, health.AccountNo, health.OwnerName);

                _isBotRunning = health.BotRunning;
                // A zero or negative size is ignored, so the last positive count stays on screen
                // and in the decision guide's scan text.
                if (health.UniverseSize > 0) _universeSize = health.UniverseSize;
                UpdateBotButtonState();
            }
            else
            {
                TxtServerStatus.Text = "● 서버 오프라인";
                BadgeServer.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7F1D1D"));
            }

            // 2. 계좌 잔고
            var balance = await _api.GetBalanceAsync();
            if (balance != null)
            {
                TxtTotalAssets.Text = balance.TotalAssetsFormatted;
                TxtDeposit.Text = balance.DepositFormatted;
                TxtTotalEval.Text = $"{balance.TotalEvalAmount:N0}원";
                TxtTotalProfit.Text = balance.UnrealizedProfitFormatted;
                TxtTotalProfit.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(balance.UnrealizedProfitColorHex));

                _currentHoldings = balance.Holdings;
                // Setting ItemsSource to null first makes the grid rebind even if the same list
                // instance comes back.
                GridHoldings.ItemsSource = null;
                GridHoldings.ItemsSource = _currentHoldings;

                // 선택된 종목의 보유 행 다시 선택
                if (!string.IsNullOrEmpty(_selectedCode))
                {
                    // The grid now holds new row objects, so the old selection is lost. It is
                    // found again by stock code, and nothing is selected when the stock is no
                    // longer held.
                    var match = _currentHoldings?.FirstOrDefault(h => h.Code == _selectedCode);
                    if (match != null) GridHoldings.SelectedItem = match;
                }

                UpdateHoldingStatusBanner();
            }

            // 3. 관심 종목 리스트 갱신 (주기적 로드)
            _refreshTick++;
            // The watchlist is reloaded on an explicit full reload, on every 20th tick, or while
            // the list holds one item or fewer. With a 1.5-second tick, 20 ticks is about every 30
            // seconds. The Count <= 1 check keeps retrying until a real list arrives.
            bool shouldReloadWatchlist = fullReload || (_refreshTick % WatchlistReloadEveryTicks == 0) || _currentWatchlist.Count <= 1;
            if (shouldReloadWatchlist)
            {
                // The current search box text goes with the request. An empty or null result
                // leaves the old list in place, so a failed reload never clears the watchlist.
                var watchlist = await _api.GetWatchlistAsync(TxtSearch.Text);
                if (watchlist != null && watchlist.Count > 0)
                {
                    _currentWatchlist = watchlist;
                    ApplyWatchlistSortAndFilter();
                }
            }

            // 4. 선택된 종목 실시간 시세 갱신
            if (!string.IsNullOrEmpty(_selectedCode))
            {
                var quote = await _api.GetQuoteAsync(_selectedCode);
                // The selection can change while the quote is awaited. The returned code must
                // match the current selection, or the header would show another stock's price.
                if (quote != null && _selectedCode == quote.Code)
                {
                    TxtSelectedName.Text = quote.Name;
                    TxtSelectedCode.Text = quote.Code;
                    TxtSelectedPrice.Text = quote.PriceFormatted;
                    TxtSelectedChange.Text = quote.ChangeFormatted;
                    var priceBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(quote.ColorHex));
                    TxtSelectedPrice.Foreground = priceBrush;
                    TxtSelectedChange.Foreground = priceBrush;
                }
            }

            // 5. 봇 실시간 로그
            var botStatus = await _api.GetBotStatusAsync();
            if (botStatus != null && botStatus.Logs != null)
            {
                // 로그를 시간순으로 출력하기 위해 역순(Reverse)으로 추가
                foreach (var log in botStatus.Logs.AsEnumerable().Reverse())
                {
                    if (string.IsNullOrWhiteSpace(log.Message)) continue;

                    // Dedup key is time plus trimmed message. The same text at the same time is
                    // shown once across all passes, while the same text at a new time is shown
                    // again. _seenLogKeys is only added to here.
                    string logKey = $"{log.Time}_{log.Message.Trim()}";
                    if (!_seenLogKeys.Contains(logKey))
                    {
                        _seenLogKeys.Add(logKey);
                        AddLog(log.Message.Trim(), log.Time);
                    }
                }
            }
        }
        catch (Exception)
        {
            // 일시적 네트워크 오류는 무시
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// Loads everything for the detail panel of the selected stock. Code and timeframe are captured
    /// first, because the user may pick another stock or timeframe while the five requests are in
    /// flight.
    /// </summary>
    private async Task RefreshSelectedStockDetailsAsync()
    {
        if (string.IsNullOrEmpty(_selectedCode)) return;

        string targetCode = _selectedCode;
        string targetTf = _selectedTimeframe;

        // 병렬 호출
        var candleTask = _api.GetCandlesAsync(targetCode, targetTf);
        var quoteTask = _api.GetQuoteAsync(targetCode);
        var flowTask = _api.GetForeignFlowAsync(targetCode);
        var strategyTask = _api.GetStrategyAsync(targetCode);
        var orderbookTask = _api.GetOrderbookAsync(targetCode);

        var candles = await candleTask;
        if (candles != null && candles.Count > 0)
        {
            // Cached under a code_timeframe key with a timestamp even if the selection has
            // changed, so switching back can reuse it. The chart is drawn only if both code and
            // timeframe still match.
            _uiCandleCache[targetCode + "_" + targetTf] = (DateTime.Now, candles);
            if (_selectedCode == targetCode && _selectedTimeframe == targetTf)
            {
                DrawCandlestickChart(candles);
            }
        }

        await Task.WhenAll(quoteTask, flowTask, strategyTask, orderbookTask);

        // Only the code is checked here, not the timeframe. A timeframe change alone still lets
        // the quote, flow, orderbook and strategy updates through.
        if (_selectedCode != targetCode) return;

        var quote = await quoteTask;
        if (quote != null)
        {
            TxtSelectedName.Text = quote.Name;
            TxtSelectedCode.Text = quote.Code;
            TxtSelectedPrice.Text = quote.PriceFormatted;
            TxtSelectedChange.Text = quote.ChangeFormatted;
            var priceBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(quote.ColorHex));
            TxtSelectedPrice.Foreground = priceBrush;
            TxtSelectedChange.Foreground = priceBrush;
        }

        var flow = await flowTask;
        if (flow != null)
        {
            TxtInstFlow.Text = $"{flow.ForeignBuyFormatted} | {flow.OrganBuyFormatted}";
            TxtFlowStatus.Text = flow.DoubleBuyBadge;
            if (flow.IsDoubleBuy)
            {
                BadgeFlowStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#065F46"));
                TxtFlowStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
            }
            else
            {
                BadgeFlowStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A8A"));
                TxtFlowStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#93C5FD"));
            }
        }

        var orderbook = await orderbookTask;
        if (orderbook != null)
        {
            TxtPower.Text = $"{orderbook.ExecutionPower:F1}% ({orderbook.PowerBadge})";
            var powerBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(orderbook.PowerColor));
            TxtPower.Foreground = powerBrush;
            // The progress bar is clamped to 50–200, while the text shows the raw value. For
            // example, 230.5 draws the bar at 200 and 35 draws it at 50.
            ProgressPower.Value = Math.Clamp(orderbook.ExecutionPower, 50, 200);
            ProgressPower.Foreground = powerBrush;

            // 호가창 실시간 갱신
            UpdateHogaOrderBook(orderbook, quote?.Price ?? orderbook.Price);
        }

        var strategy = await strategyTask;
        if (strategy != null)
        {
            TxtAiSignal.Text = $"{strategy.ActionText} ({strategy.Confidence}%)";
            BadgeAiSignal.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(strategy.SignalBadgeColor));
            TxtRsi.Text = $"{strategy.Indicators.Rsi:F1} | 20MA: {strategy.Indicators.Sma20:N0}원";
            TxtTargetPrice.Text = $"{strategy.TargetPrice:N0}원 (+2.2%) / {strategy.StopLossPrice:N0}원";
            ListAiReasons.ItemsSource = strategy.Reasons;
        }

        // 매수/매도 판단 행동 가이드 및 매매 플랜 진행 상황
        var holding = _currentHoldings?.FirstOrDefault(h => h.Code == _selectedCode);
        if (holding != null && holding.Qty > 0)
        {
            TxtAiDecisionPlanBadge.Text = holding.AiPlanBadge;
            BadgeAiDecisionPlan.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(holding.AiPlanColorHex));
            TxtAiDecisionDetail.Text = holding.AiPlanDetail;

            if (!_isBotRunning)
            {
                TxtAiDecisionAction.Text = "👉 현재 상태: ⚪ AI 자동매매 정지 중 (상단 [▶ AI 시작] 클릭 시 자동 매매/익절/손절 가동)";
                TxtAiDecisionAction.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
            }
            else if (holding.IsHalfSold || holding.TrailingStopActive)
            {
                TxtAiDecisionAction.Text = "👉 다음 행동: 🚀 실시간 상한가 추적 중 (최고가 대비 -1.2% 반락 시 시장가 전량 자동 익절)";
                TxtAiDecisionAction.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C084FC"));
            }
            else if (holding.EvalProfitRate >= 2.2)
            {
                // Half the quantity, rounded down, but at least one share. Qty 7 gives 3, and Qty
                // 1 gives 0, which is raised to 1.
                int sellQty = Math.Max(1, holding.Qty / 2);
                TxtAiDecisionAction.Text = $"👉 다음 행동: 🎯 목표 도달! 3초 이내 50%({sellQty}주) 시장가 익절 후 남은 물량 상한가 추적 가동";
                TxtAiDecisionAction.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
            }
            else if (holding.EvalProfitRate <= -1.8)
            {
                TxtAiDecisionAction.Text = $"👉 다음 행동: 🛡️ 손절선 터치! 3초 이내 {holding.Qty}주 전량 시장가 손절하여 원금 보호";
                TxtAiDecisionAction.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
            }
            else
            {
                TxtAiDecisionAction.Text = "👉 다음 행동: 👀 목표 수익률(+2.2%) 도달 시까지 실시간 호가/수급 감시 유지";
                TxtAiDecisionAction.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            }
        }
        else if (strategy != null && strategy.Score >= 70)
        {
            TxtAiDecisionPlanBadge.Text = "🔥 매수 타점 포착";
            BadgeAiDecisionPlan.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            TxtAiDecisionDetail.Text = $"외인/기관 수급 유입 및 골든크로스가 포착되었습니다. (점수: {strategy.Score}점 / 신뢰도 {strategy.Confidence}%)";
            TxtAiDecisionAction.Text = $"👉 다음 행동: AI 가동 중이고 가용 예수금 충분 시 1차 분할 매수 진입 예정 (목표: {strategy.TargetPrice:N0}원)";
            TxtAiDecisionAction.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
        }
        else
        {
            TxtAiDecisionPlanBadge.Text = "⚪ 매수 보류 / 관망";
            BadgeAiDecisionPlan.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#475569"));
            TxtAiDecisionDetail.Text = "현재 상승 모멘텀 또는 기관/외인 수급 유입이 충분하지 않아 신규 진입을 보류하고 관망 중입니다.";
            // Shows "-" instead of a count while no positive universe size has arrived from the
            // health check.
            TxtAiDecisionAction.Text = "👉 다음 행동: 감시 종목 " + (_universeSize > 0 ? _universeSize.ToString() : "-") + "개를 3초마다 순환 스캔하여 조건 충족 시 알림/진입";
            TxtAiDecisionAction.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
        }

        // 뉴스 로드 (펼쳐져 있을 때만)
        if (PanelNews.Visibility == Visibility.Visible)
        {
            await LoadStockNewsAsync();
        }

        // Recalculates order figures after holdings and quote fields have been refreshed.
        UpdateHoldingStatusBanner();
    }

    private async Task LoadStockNewsAsync()
    {
        // News that arrives after the selection has changed belongs to the old stock and is dropped.
        string code = _selectedCode;
        var news = await _api.GetStockNewsAsync(code);
        if (code != _selectedCode) return;
        ListStockNews.ItemsSource = null;
        ListStockNews.ItemsSource = news;
    }

    private void BtnToggleNews_Click(object sender, RoutedEventArgs e)
    {
        if (PanelNews.Visibility == Visibility.Collapsed)
        {
            PanelNews.Visibility = Visibility.Visible;
            BtnToggleNews.Content = "📰 실시간 종목 뉴스 (접기 ▼)";
            // Fire-and-forget so the click returns at once. LoadStockNewsAsync drops the result
            // itself if the selection changes.
            _ = LoadStockNewsAsync();
        }
        else
        {
            PanelNews.Visibility = Visibility.Collapsed;
            BtnToggleNews.Content = "📰 실시간 종목 뉴스 (펼치기 ▲)";
        }
    }

    private void ListStockNews_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Opens the link only for a NewsItem with a non-empty Url. Choosing the item that is
        // already selected raises no new selection change, so it does not open again.
        if (ListStockNews.SelectedItem is NewsItem news && !string.IsNullOrEmpty(news.Url))
        {
            try
            {
                // UseShellExecute lets the operating system open the URL in the default handler.
                // Any failure to launch is swallowed.
                Process.Start(new ProcessStartInfo(news.Url) { UseShellExecute = true });
            }
            catch { }
        }
    }

    /// <summary>
    /// Shows the modal at once with placeholder text and a loading label on the canvas, then fills
    /// it when the flow history arrives. If the request returns null or the selection has changed,
    /// the placeholders stay.
    /// </summary>
    private async void BtnOpenFlowModal_Click(object sender, RoutedEventArgs e)
    {
        string targetCode = _selectedCode;
        TxtFlowModalTitle.Text = $"📊 [{TxtSelectedName.Text}: {targetCode}] 외국인 / 기관 수급 심층 분석 차트 및 통계";
        TxtModalForeignRatio.Text = "⏳ 조회 중...";
        TxtModalForeign5d.Text = "⏳ 집계 중...";
        TxtModalOrgan5d.Text = "⏳ 집계 중...";
        TxtModalSummaryBadge.Text = "⏳ 실시간 외인/기관 8일 수급 데이터 분석 중...";
        GridFlowHistory.ItemsSource = null;
        CanvasFlowBarChart.Children.Clear();

        var loadingText = new TextBlock
        {
            Text = "⚡ 거래소 실시간 외인·기관 일별 순매수 통계를 수신하고 있습니다...",
            FontSize = 11,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"))
        };
        Canvas.SetLeft(loadingText, 20);
        Canvas.SetTop(loadingText, 40);
        CanvasFlowBarChart.Children.Add(loadingText);

        ModalFlowAnalysis.Visibility = Visibility.Visible;

        var flowData = await _api.GetFlowHistoryAsync(targetCode);
        if (flowData != null && _selectedCode == targetCode)
        {
            TxtModalForeignRatio.Text = flowData.ForeignRatio;
            TxtModalForeign5d.Text = flowData.Foreign5dFormatted;
            TxtModalOrgan5d.Text = flowData.Organ5dFormatted;
            TxtModalSummaryBadge.Text = flowData.SummaryBadge;

            // Kept in a field so CanvasFlowBarChart_SizeChanged can redraw the same data after a
            // resize.
            _currentFlowHistory = flowData.History;
            GridFlowHistory.ItemsSource = null;
            GridFlowHistory.ItemsSource = _currentFlowHistory;

            DrawFlowBarChart(_currentFlowHistory);
        }
    }

    private void BtnCloseFlowModal_Click(object sender, RoutedEventArgs e)
    {
        ModalFlowAnalysis.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Draws up to eight days of foreign and institutional net buying as paired bars around a
    /// dashed center line. Positive values rise above it and negative values hang below it.
    /// </summary>
    private void DrawFlowBarChart(List<FlowHistoryRecord> history)
    {
        CanvasFlowBarChart.Children.Clear();
        if (history == null || history.Count == 0) return;

        double width = CanvasFlowBarChart.ActualWidth;
        double height = CanvasFlowBarChart.ActualHeight;

        // Before layout, or in a tiny canvas, ActualWidth and ActualHeight are too small to draw
        // in. SizeChanged redraws once a usable size arrives.
        if (width <= 50 || height <= 30) return;

        // Takes the first eight records and reverses them, so the first record of the list is
        // drawn in the rightmost column.
        var reversed = history.Take(8).Reverse().ToList();
        int count = reversed.Count;
        if (count == 0) return;

        // One shared scale for both series, so foreign and institutional bars can be compared
        // directly. An all-zero set is forced to 1 to avoid dividing by zero.
        long maxAbsNet = reversed.Max(r => Math.Max(Math.Abs(r.ForeignBuy), Math.Abs(r.OrganBuy)));
        if (maxAbsNet <= 0) maxAbsNet = 1;

        // Example: width 400 and 8 records give 50-pixel columns and 16-pixel bars (32%, but never
        // under 4). Height 200 puts the center line at 100.
        double colWidth = width / count;
        double barWidth = Math.Max(4, colWidth * 0.32);
        double centerY = height / 2;

        var midLine = new Line
        {
            X1 = 0,
            Y1 = centerY,
            X2 = width,
            Y2 = centerY,
            Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155")),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 2, 2 }
        };
        CanvasFlowBarChart.Children.Add(midLine);

        for (int i = 0; i < count; i++)
        {
            var rec = reversed[i];
            double xCenter = i * colWidth + colWidth / 2;

            // Scaled against centerY minus 12 to leave margin for the date labels. With centerY
            // 100 and max 1000, a value of 500 gives 44 pixels. A 2-pixel minimum keeps zero days
            // visible.
            double fHeight = (Math.Abs(rec.ForeignBuy) / (double)maxAbsNet) * (centerY - 12);
            if (fHeight < 2) fHeight = 2;
            // A positive bar's top sits above the center line and grows up. A negative bar starts
            // at the center and grows down.
            double fTop = rec.ForeignBuy >= 0 ? centerY - fHeight : centerY;

            var rectF = new Rectangle
            {
                Width = barWidth,
                Height = fHeight,
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rec.ForeignBuy >= 0 ? "#EF4444" : "#3B82F6")),
                ToolTip = $"외인: {rec.ForeignBuyFormatted}주"
            };
            // The foreign bar sits just left of the column center and the institutional bar just
            // right, with a 2-pixel gap between them.
            Canvas.SetLeft(rectF, xCenter - barWidth - 1);
            Canvas.SetTop(rectF, fTop);
            CanvasFlowBarChart.Children.Add(rectF);

            double oHeight = (Math.Abs(rec.OrganBuy) / (double)maxAbsNet) * (centerY - 12);
            if (oHeight < 2) oHeight = 2;
            double oTop = rec.OrganBuy >= 0 ? centerY - oHeight : centerY;

            var rectO = new Rectangle
            {
                Width = barWidth,
                Height = oHeight,
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rec.OrganBuy >= 0 ? "#10B981" : "#A855F7")),
                ToolTip = $"기관: {rec.OrganBuyFormatted}주"
            };
            Canvas.SetLeft(rectO, xCenter + 1);
            Canvas.SetTop(rectO, oTop);
            CanvasFlowBarChart.Children.Add(rectO);

            // Drops the first five characters of the date for a shorter label. A date exactly five
            // characters long becomes an empty label.
            string labelDate = rec.Date.Length >= 5 ? rec.Date.Substring(5) : rec.Date;
            var dateText = new TextBlock
            {
                Text = labelDate,
                FontSize = 9,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"))
            };
            Canvas.SetLeft(dateText, xCenter - 14);
            Canvas.SetTop(dateText, height - 14);
            CanvasFlowBarChart.Children.Add(dateText);
        }
    }

    private void CanvasFlowBarChart_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_currentFlowHistory.Count > 0)
        {
            DrawFlowBarChart(_currentFlowHistory);
        }
    }

    private void UpdateHoldingStatusBanner()
    {
        UpdateSmartOrderCalculations();
    }

    private void UpdateModeButtonState(string mode, string accountNo, string ownerName)
    {
        // Compared in upper case, so any casing of REAL counts. Every other mode value is shown as
        // mock.
        if (mode.ToUpper() == "REAL")
        {
            BtnModeReal.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            BtnModeReal.Foreground = Brushes.White;
            BtnModeMock.Background = Brushes.Transparent;
            BtnModeMock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            TxtAccountNo.Text = $"{accountNo} ({ownerName})";
            TxtAccountNo.ToolTip = $"키움 실전투자 계좌: {accountNo} ({ownerName})";
            TxtAccountNo.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
        }
        else
        {
            BtnModeMock.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A8A"));
            BtnModeMock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#93C5FD"));
            BtnModeReal.Background = Brushes.Transparent;
            BtnModeReal.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            TxtAccountNo.Text = $"{accountNo} ({ownerName})";
            TxtAccountNo.ToolTip = $"키움 모의투자 계좌: {accountNo} ({ownerName})";
            TxtAccountNo.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
        }
    }

    private async void BtnModeMock_Click(object sender, RoutedEventArgs e)
    {
        await _api.SwitchAccountModeAsync("MOCK");
        AddLog("🟡 [모드 전환] 모의투자 모드로 전환되었습니다.", null);
        // fullReload makes the pass reload the watchlist and repaint the mode buttons from the
        // server's reported mode.
        await RefreshDataAsync(fullReload: true);
    }

    private async void BtnModeReal_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation appears only when switching from another mode. Clicking while already
        // in REAL re-sends the switch without asking.
        if (_currentMode != "REAL")
        {
            var result = MessageBox.Show(
                "🔴 [실전투자 모드 전환]\n\n실전 키움증권 계좌로 전환하시겠습니까?\n실제 자금이 투입될 수 있으니 신중하게 확인해 주세요.",
                "실전투자 전환 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;
        }

        await _api.SwitchAccountModeAsync("REAL");
        AddLog("🔴 [모드 전환] 실전투자 모드로 전환되었습니다!", null);
        await RefreshDataAsync(fullReload: true);
    }
}
