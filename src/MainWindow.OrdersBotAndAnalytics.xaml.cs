/*
 * Code-behind for the trading window's order buttons, order-book panel, bot start/stop controls,
 * changelog modal and trade-analytics modal. Order handlers validate a quantity, send it through
 * _api.ExecuteOrderAsync for the code in _selectedCode, log the result and force a data refresh.
 * Sell paths also adjust the cached _currentHoldings first, so the grid reflects the sale at once.
 * The analytics modal keeps its state in fields: _statPeriod chooses what the server returns,
 * _statType filters the cached _analyticsData locally, and _statViewMode switches between the
 * journal and daily grids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;

namespace KiwoomAutoTraderUI;

public partial class MainWindow : Window
{
    // 🔴 수동 매수 실행 핸들러
    private async void BtnManualBuy_Click(object sender, RoutedEventArgs e)
    {
        // Text that is not a whole number, zero or a negative value is rejected here, before any
        // order is sent.
        if (!int.TryParse(TxtOrderQty.Text, out int qty) || qty <= 0)
        {
            MessageBox.Show("주문 수량을 올바르게 입력해 주세요.");
            return;
        }

        // The order targets whatever code is currently in _selectedCode; the returned message is
        // used only when the order fails.
        var (success, msg) = await _api.ExecuteOrderAsync(_selectedCode, "BUY", qty);
        if (success)
        {
            AddLog($"🔴 [{_currentMode}] [{TxtSelectedName.Text}] {qty}주 신규 매수 주문 완료!");
            // force: true is passed so the refresh runs right after a filled order.
            await RefreshDataAsync(force: true);
        }
        else
        {
            MessageBox.Show(msg, "주문 불가 / 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            AddLog($"⚠️ [{_currentMode}] [{TxtSelectedName.Text}] 주문 실패: {msg}");
        }
    }

    // 🔵 수동 매도 실행 핸들러
    private async void BtnManualSell_Click(object sender, RoutedEventArgs e)
    {
        // The sell quantity comes from its own box, TxtSellQty, not from the buy quantity box.
        if (!int.TryParse(TxtSellQty.Text, out int qty) || qty <= 0)
        {
            MessageBox.Show("매도 수량을 올바르게 입력해 주세요.");
            return;
        }

        var (success, msg) = await _api.ExecuteOrderAsync(_selectedCode, "SELL", qty);
        if (success)
        {
            AddLog($"🔵 [{_currentMode}] [{TxtSelectedName.Text}] {qty}주 지정 매도 주문 완료!");
            
            // The cached holding is patched locally before the refresh, so the grid shows the
            // reduced position immediately. If the code is not held, only the refresh runs.
            var myHold = _currentHoldings?.FirstOrDefault(h => h.Code == _selectedCode);
            if (myHold != null)
            {
                // For example, holding 10 and selling 3 leaves 7; selling 10 or more drops the
                // quantity to 0 or below, and the row is removed.
                myHold.Qty -= qty;
                if (myHold.Qty <= 0)
                {
                    _currentHoldings?.Remove(myHold);
                }
                // ItemsSource is cleared before it is reassigned because assigning the same
                // collection reference again would not make the grid re-read its rows.
                GridHoldings.ItemsSource = null;
                GridHoldings.ItemsSource = _currentHoldings;
            }
            await RefreshDataAsync(force: true);
        }
        else
        {
            MessageBox.Show(msg, "주문 불가 / 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            AddLog($"⚠️ [{_currentMode}] [{TxtSelectedName.Text}] 주문 실패: {msg}");
        }
    }

    // ⚡ 일괄 즉시 시장가 전량 매도 핸들러
    private async void BtnSellAll_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the manual sell, the quantity is not read from a text box: the whole cached
        // position for the selected code is sold.
        var myHold = _currentHoldings?.FirstOrDefault(h => h.Code == _selectedCode);
        if (myHold == null || myHold.Qty <= 0)
        {
            MessageBox.Show("현재 선택된 종목의 보유 잔고가 없습니다.");
            return;
        }

        // The quantity is captured before the await, so the log reports exactly the amount that
        // was sent.
        int sellQty = myHold.Qty;
        var (success, msg) = await _api.ExecuteOrderAsync(_selectedCode, "SELL", sellQty);
        if (success)
        {
            AddLog($"⚡ [{_currentMode}] [{TxtSelectedName.Text}] {sellQty}주 보유 전량 매도 완료!");
            // On success the row is removed outright instead of being decremented, because the
            // entire position was sold.
            _currentHoldings?.Remove(myHold);
            GridHoldings.ItemsSource = null;
            GridHoldings.ItemsSource = _currentHoldings;
            await RefreshDataAsync(force: true);
        }
        else
        {
            MessageBox.Show(msg, "주문 불가 / 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            AddLog($"⚠️ [{_currentMode}] [{TxtSelectedName.Text}] 주문 실패: {msg}");
        }
    }

    // 🔴 호가창 로우 마우스 클릭 시 가격 선택 파싱
    private void HogaRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe)
        {
            // Only a boxed double in Tag counts as a price; a missing tag or any other type
            // becomes 0 and the click is ignored.
            var clickedPrice = fe.Tag is double p ? p : 0.0;
            if (clickedPrice > 0)
            {
                // N0 formats with no decimals and with group separators, e.g. 10020 becomes
                // "10,020". Both buy and sell boxes receive the same price.
                TxtBuyPrice.Text = $"{clickedPrice:N0}";
                TxtSellPrice.Text = $"{clickedPrice:N0}";
                // Runs only after both price boxes already hold the clicked value.
                UpdateSmartOrderCalculations();
            }
        }
    }

    // 📊 실시간 10단계 호가창 카드 리빌드
    private void UpdateHogaOrderBook(OrderbookResponse? ob, double currentPrice)
    {
        // Returns without change when there is no order book or the list control is not yet
        // available, so the previous rows stay on screen.
        if (ob == null || ListHogaRows == null) return;

        TxtHogaPower.Text = $"{ob.ExecutionPower:F1}%";
        TxtHogaPower.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ob.PowerColor));

        // Rows are added asks first, then bids, which gives a single top-to-bottom ladder.
        var list = new List<HogaRowVm>();

        // 매도 호가 5단계
        var asks = ob.Asks?.OrderBy(a => a.Price).Take(5).OrderByDescending(a => a.Price).ToList() ?? new List<OrderbookLevel>();
        // The five lowest asks are kept, then sorted highest first so the best ask sits just above
        // the bids. With no asks but a known price, five levels are generated instead: at 10,000
        // they run 10,100 down to 10,020 in 0.2% steps, with volume 1,500 at the top and 7,500 at
        // the bottom.
        if (asks.Count == 0 && currentPrice > 0)
        {
            for (int i = 5; i >= 1; i--)
            {
                double p = Math.Round(currentPrice * (1 + 0.002 * i));
                asks.Add(new OrderbookLevel { Price = p, Volume = 1500 * (6 - i), Rate = (int)(0.2 * i * 100) });
            }
        }

        foreach (var ask in asks)
        {
            // A level counts as the current price when it is within 1 won of currentPrice; that
            // row gets a distinct background and border.
            bool isCurrent = Math.Abs(ask.Price - currentPrice) < 1.0;
            // The displayed percentage is recomputed from the price, not from the level's Rate,
            // e.g. 10,100 against 10,000 gives "+1.00%". A zero current price shows every row as
            // +0.00%.
            double diffPct = currentPrice > 0 ? ((ask.Price - currentPrice) / currentPrice) * 100.0 : 0;
            string rateStr = diffPct >= 0 ? $"+{diffPct:F2}%" : $"{diffPct:F2}%";
            // Positive, negative and zero offsets each get their own text color.
            string txtColor = diffPct > 0 ? "#EF4444" : (diffPct < 0 ? "#38BDF8" : "#F8FAFC");
            
            list.Add(new HogaRowVm
            {
                Price = ask.Price,
                Volume = ask.Volume,
                RateFormatted = rateStr,
                BgBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isCurrent ? "#1E293B" : "#0A1726")),
                TextBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(txtColor)),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isCurrent ? "#F59E0B" : "#172554")),
                IsCurrentPrice = isCurrent
            });
        }

        // 매수 호가 5단계
        var bids = ob.Bids?.OrderByDescending(b => b.Price).Take(5).ToList() ?? new List<OrderbookLevel>();
        // Bids are kept highest first. The generated fallback mirrors the asks downward: at 10,000
        // it gives 9,980 down to 9,900, with volume 11,000 at the top and 2,200 at the bottom.
        if (bids.Count == 0 && currentPrice > 0)
        {
            for (int i = 1; i <= 5; i++)
            {
                double p = Math.Round(currentPrice * (1 - 0.002 * i));
                bids.Add(new OrderbookLevel { Price = p, Volume = 2200 * (6 - i), Rate = (int)(-0.2 * i * 100) });
            }
        }

        foreach (var bid in bids)
        {
            bool isCurrent = Math.Abs(bid.Price - currentPrice) < 1.0;
            double diffPct = currentPrice > 0 ? ((bid.Price - currentPrice) / currentPrice) * 100.0 : 0;
            string rateStr = diffPct >= 0 ? $"+{diffPct:F2}%" : $"{diffPct:F2}%";
            string txtColor = diffPct > 0 ? "#EF4444" : (diffPct < 0 ? "#38BDF8" : "#F8FAFC");

            list.Add(new HogaRowVm
            {
                Price = bid.Price,
                Volume = bid.Volume,
                RateFormatted = rateStr,
                BgBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isCurrent ? "#1E293B" : "#1A0F17")),
                TextBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(txtColor)),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isCurrent ? "#F59E0B" : "#450A0A")),
                IsCurrentPrice = isCurrent
            });
        }

        // The list is rebuilt and replaced as a whole on every update rather than edited row by
        // row.
        ListHogaRows.ItemsSource = list;
    }

    // AI 시작 버튼
    private async void BtnStartBot_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set and the buttons are repainted before the await, so Start is already
        // disabled while the request is in flight.
        _isBotRunning = true;
        UpdateBotButtonState();

        var res = await _api.ControlBotAsync(true);
        if (res != null)
        {
            // When a response arrives, the server's IsRunning replaces the locally assumed state.
            _isBotRunning = res.IsRunning;
            UpdateBotButtonState();
            AddLog(res.Message);
            // Only the start path waits 300 ms before refreshing; the stop path refreshes
            // immediately.
            await Task.Delay(300);
            await RefreshDataAsync();
        }
    }

    // AI 정지 버튼
    private async void BtnStopBot_Click(object sender, RoutedEventArgs e)
    {
        // Mirrors the start handler: Stop is disabled before the call, then corrected from the
        // response.
        _isBotRunning = false;
        UpdateBotButtonState();

        var res = await _api.ControlBotAsync(false);
        if (res != null)
        {
            _isBotRunning = res.IsRunning;
            UpdateBotButtonState();
            AddLog(res.Message);
            await RefreshDataAsync();
        }
    }

    // 버튼 상태 색상 렌더링
    private void UpdateBotButtonState()
    {
        // Exactly one of the two buttons is enabled in each state, and the badge and status text
        // follow the same flag.
        if (_isBotRunning)
        {
            BtnStartBot.IsEnabled = false;
            BtnStartBot.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
            BtnStartBot.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));

            BtnStopBot.IsEnabled = true;
            BtnStopBot.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            BtnStopBot.Foreground = Brushes.White;

            BadgeBotStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#065F46"));
            BadgeBotStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            TxtBotStatus.Text = "🟢 AI 가동 중 (3초)";
            TxtBotStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
        }
        else
        {
            BtnStartBot.IsEnabled = true;
            BtnStartBot.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            BtnStartBot.Foreground = Brushes.White;

            BtnStopBot.IsEnabled = false;
            BtnStopBot.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
            BtnStopBot.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));

            BadgeBotStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
            BadgeBotStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
            TxtBotStatus.Text = "⚪ AI 정지";
            TxtBotStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
        }
    }

    /// <summary>
    /// 로그인·설정 저장 직후 보안 금고(KDF 키)를 C# API 프로세스 메모리에 주입합니다.
    /// </summary>
    private async Task AttachEngineSessionSafeAsync(string username, AuthResponse res, string password)
    {
        try
        {
            // Forwards the session token, vault salt and key epoch from the auth response together
            // with the username and password.
            var ok = await _api.AttachEngineSessionAsync(username, res.SessionToken, password, res.VaultSalt, res.VaultKeyEpoch);
            // A false result and an exception are both turned into log lines, so the caller never
            // has to handle a failure from this method.
            if (ok)
            {
                AddLog("🔓 [보안 금고 해제] 서버에 보관된 키움 자격증명을 복원했습니다.");
            }
            else
            {
                AddLog("⚠️ [보안 금고] 엔진에 세션을 전달하지 못했습니다. API 설정이 비어 보일 수 있습니다.");
            }
        }
        catch (Exception ex)
        {
            AddLog($"⚠️ [보안 금고] 세션 전달 오류: {ex.Message}");
        }
    }

    // 📜 변경로그 모달 열기 핸들러
    private async void BtnOpenChangelog_Click(object sender, RoutedEventArgs e)
    {
        // The version label is set and the modal is shown before the load is awaited, so the modal
        // is already open while its content loads.
        TxtChangelogCurrentVer.Text = $"현재 버전: v{CURRENT_APP_VERSION}";
        ModalChangelog.Visibility = Visibility.Visible;
        await CheckAppUpdatesAndLoadChangelogsAsync();
    }

    // 📜 변경로그 모달 닫기 핸들러
    private void BtnCloseChangelog_Click(object sender, RoutedEventArgs e)
    {
        ModalChangelog.Visibility = Visibility.Collapsed;
    }

    // ==========================================
    // 📈 매매일지 & 통계 분석 모달 핸들러
    // ==========================================
    private async void BtnOpenAnalytics_Click(object sender, RoutedEventArgs e)
    {
        // Each time the modal opens, the journal view is selected again, while the last chosen
        // period and type are kept.
        ModalTradeAnalytics.Visibility = Visibility.Visible;
        _statViewMode = "JOURNAL";
        UpdateViewModeStyles();
        await LoadTradeAnalyticsAsync();
    }

    private void BtnCloseAnalytics_Click(object sender, RoutedEventArgs e)
    {
        ModalTradeAnalytics.Visibility = Visibility.Collapsed;
    }

    private async void BtnRefreshAnalytics_Click(object sender, RoutedEventArgs e)
    {
        await LoadTradeAnalyticsAsync();
    }

    private void BtnViewMode_Click(object sender, RoutedEventArgs e)
    {
        // The mode comes from the button's Tag; any value other than "DAILY" shows the journal
        // view.
        if (sender is Button btn && btn.Tag is string mode)
        {
            _statViewMode = mode;
            UpdateViewModeStyles();
        }
    }

    /// <summary>
    /// The type filter panel is shown only in journal view, because ApplyJournalFilter affects only
    /// the journal grid.
    /// </summary>
    private void UpdateViewModeStyles()
    {
        var activeBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
        var activeFg = Brushes.White;
        var inactiveBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
        var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

        if (_statViewMode == "DAILY")
        {
            BtnViewDaily.Background = activeBg; BtnViewDaily.Foreground = activeFg;
            BtnViewJournal.Background = inactiveBg; BtnViewJournal.Foreground = inactiveFg;
            BorderGridDaily.Visibility = Visibility.Visible;
            BorderGridJournal.Visibility = Visibility.Collapsed;
            PanelStatType.Visibility = Visibility.Collapsed;
        }
        else
        {
            BtnViewJournal.Background = activeBg; BtnViewJournal.Foreground = activeFg;
            BtnViewDaily.Background = inactiveBg; BtnViewDaily.Foreground = inactiveFg;
            BorderGridJournal.Visibility = Visibility.Visible;
            BorderGridDaily.Visibility = Visibility.Collapsed;
            PanelStatType.Visibility = Visibility.Visible;
        }
    }

    private async Task LoadTradeAnalyticsAsync()
    {
        try
        {
            // The selected period goes to the server, so changing it needs a new fetch.
            var resp = await _api.GetTradeAnalyticsAsync(_statPeriod);
            if (resp != null)
            {
                // The response is cached so a type change can refilter the journal without
                // fetching again.
                _analyticsData = resp;

                // Any mode other than "REAL" is shown with the simulated-trading label and colors.
                TxtAnalyticsMode.Text = resp.Mode == "REAL" ? "🔴 실전투자" : "🟡 모의투자";
                BadgeAnalyticsMode.Background = resp.Mode == "REAL"
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#450A0A"))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A8A"));
                TxtAnalyticsMode.Foreground = resp.Mode == "REAL"
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#60A5FA"));

                TxtStatTotalProfit.Text = resp.TotalRealizedProfitFormatted;
                TxtStatTotalProfit.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(resp.ProfitColorHex));
                TxtStatTotalProfitRate.Text = $"누적 수익률: {resp.TotalProfitRateFormatted}";
                TxtStatTotalProfitRate.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(resp.ProfitColorHex));

                TxtStatWinRate.Text = resp.WinRateFormatted;
                TxtStatWinLossCount.Text = resp.WinLossRatioFormatted;
                // The progress bar is limited to 0 to 100, e.g. a win rate of 105 shows as a full
                // bar.
                ProgressStatWinRate.Value = Math.Clamp(resp.WinRate, 0, 100);

                TxtStatProfitFactor.Text = resp.ProfitFactorFormatted;
                TxtStatAvgWinLoss.Text = $"평균익절 {resp.AvgWinFormatted} / 손절 {resp.AvgLossFormatted}";

                TxtStatBestTrade.Text = resp.BestTrade != null ? resp.BestTrade.SummaryText : "-";
                // A worst trade is shown only when it exists and its Name is not "-"; otherwise
                // the "none" text appears.
                TxtStatWorstTrade.Text = resp.WorstTrade != null && resp.WorstTrade.Name != "-"
                    ? $"최대손실: {resp.WorstTrade.SummaryText}"
                    : "최대손실: 없음";

                GridDailyBreakdown.ItemsSource = null;
                GridDailyBreakdown.ItemsSource = resp.DailyBreakdown;

                // The journal grid is filled through the filter, so the current type selection
                // still holds after every reload.
                ApplyJournalFilter();
            }
            else
            {
                // With no response, every figure is replaced by a zero placeholder and both grids
                // are cleared.
                TxtStatTotalProfit.Text = "0원";
                TxtStatTotalProfit.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
                TxtStatTotalProfitRate.Text = "누적 수익률: 0.00%";
                TxtStatTotalProfitRate.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
                TxtStatWinRate.Text = "0.0%";
                TxtStatWinLossCount.Text = "0승 0패 (총 0건)";
                ProgressStatWinRate.Value = 0;
                TxtStatProfitFactor.Text = "0.00 : 1";
                TxtStatAvgWinLoss.Text = "평균익절 0원 / 손절 0원";
                TxtStatBestTrade.Text = "-";
                TxtStatWorstTrade.Text = "최대방어: -";
                GridTradeJournal.ItemsSource = null;
                GridDailyBreakdown.ItemsSource = null;
            }
        }
        catch (Exception)
        {
        }
    }

    private async void BtnStatPeriod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string p)
        {
            // The period is stored before the styles are painted and the data is reloaded, so both
            // read the new value.
            _statPeriod = p;
            UpdateStatPeriodStyles();
            await LoadTradeAnalyticsAsync();
        }
    }

    private void UpdateStatPeriodStyles()
    {
        var activeBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
        var activeFg = Brushes.White;
        var inactiveBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
        var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

        // Each button is compared with its own tag value; a period outside these four leaves all
        // four buttons inactive.
        BtnStatPeriodAll.Background = _statPeriod == "ALL" ? activeBg : inactiveBg;
        BtnStatPeriodAll.Foreground = _statPeriod == "ALL" ? activeFg : inactiveFg;

        BtnStatPeriodToday.Background = _statPeriod == "TODAY" ? activeBg : inactiveBg;
        BtnStatPeriodToday.Foreground = _statPeriod == "TODAY" ? activeFg : inactiveFg;

        BtnStatPeriod7D.Background = _statPeriod == "7D" ? activeBg : inactiveBg;
        BtnStatPeriod7D.Foreground = _statPeriod == "7D" ? activeFg : inactiveFg;

        BtnStatPeriod30D.Background = _statPeriod == "30D" ? activeBg : inactiveBg;
        BtnStatPeriod30D.Foreground = _statPeriod == "30D" ? activeFg : inactiveFg;
    }

    private void BtnStatType_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string t)
        {
            // Unlike a period change, a type change reuses the cached data and does not call the
            // server.
            _statType = t;
            UpdateStatTypeStyles();
            ApplyJournalFilter();
        }
    }

    private void UpdateStatTypeStyles()
    {
        var activeBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
        var activeFg = Brushes.White;
        var inactiveBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
        var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

        BtnStatTypeAll.Background = _statType == "ALL" ? activeBg : inactiveBg;
        BtnStatTypeAll.Foreground = _statType == "ALL" ? activeFg : inactiveFg;

        BtnStatTypeWin.Background = _statType == "WIN" ? activeBg : inactiveBg;
        BtnStatTypeWin.Foreground = _statType == "WIN" ? activeFg : inactiveFg;

        BtnStatTypeLoss.Background = _statType == "LOSS" ? activeBg : inactiveBg;
        BtnStatTypeLoss.Foreground = _statType == "LOSS" ? activeFg : inactiveFg;
    }

    private void ApplyJournalFilter()
    {
        // Without cached analytics or a journal, the grid is emptied.
        if (_analyticsData?.Journal == null)
        {
            GridTradeJournal.ItemsSource = null;
            return;
        }

        IEnumerable<TradeJournalItem> filtered = _analyticsData.Journal;

        // "WIN" keeps winning trades and "LOSS" keeps the rest; "ALL" or any other value leaves
        // the journal unfiltered.
        if (_statType == "WIN")
            filtered = filtered.Where(j => j.IsWin);
        else if (_statType == "LOSS")
            filtered = filtered.Where(j => !j.IsWin);

        GridTradeJournal.ItemsSource = null;
        // ToList builds the filtered rows once, so the grid binds to a fixed list rather than a
        // query that is re-evaluated.
        GridTradeJournal.ItemsSource = filtered.ToList();
    }

    private async void BtnResetTrades_Click(object sender, RoutedEventArgs e)
    {
        var check = MessageBox.Show(
            "체결 내역 및 누적 손익 통계를 완전히 초기화하시겠습니까?\n\n(모의투자 계좌의 매매 일지가 0건으로 리셋됩니다.)",
            "매매일지 초기화 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Anything other than Yes closes the dialog without calling the server.
        if (check == MessageBoxResult.Yes)
        {
            bool ok = await _api.ResetTradesAsync();
            // A false result shows nothing further; on success the analytics reload first and then
            // the main data refresh runs.
            if (ok)
            {
                MessageBox.Show("체결 내역 및 손익 통계가 성공적으로 초기화되었습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadTradeAnalyticsAsync();
                await RefreshDataAsync(force: true);
            }
        }
    }
}
