/*
 * Handles the watchlist filter buttons, chart timeframe switching and the manual buy/sell order
 * panel of the main window. Filter and header clicks keep _currentFilterTag and
 * _changeRateSortCycle in step before the watchlist is re-sorted. Selecting a row in either grid
 * sets _selectedCode, shows a cached chart or a loading note, then starts a detail refresh. Every
 * order-panel handler edits a text box or order type field and then calls
 * UpdateSmartOrderCalculations. That method re-derives all estimates from the current text and
 * _currentHoldings, so the text boxes are the only state it reads.
 */
using Microsoft.Win32;

using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Repaints the five filter buttons so only the one matching _currentFilterTag looks
        /// active. Each button is null-checked, so calling this before the controls exist does
        /// nothing for the missing ones.
        /// </summary>
        private void UpdateFilterButtonStyles()
        {
            var activeBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
            var inactiveBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
            var activeFg = Brushes.White;
            var inactiveFg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

            if (BtnFilterAll != null)
            {
                BtnFilterAll.Background = (_currentFilterTag == "DEFAULT") ? activeBg : inactiveBg;
                BtnFilterAll.Foreground = (_currentFilterTag == "DEFAULT") ? activeFg : inactiveFg;
            }
            if (BtnFilterLeaders != null)
            {
                // The leaders button uses its own colour pair in both states instead of the shared
                // active and inactive brushes.
                BtnFilterLeaders.Background = (_currentFilterTag == "LEADERS") ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B45309")) : inactiveBg; // Amber strong for active
                BtnFilterLeaders.Foreground = (_currentFilterTag == "LEADERS") ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            }
            if (BtnFilterGainers != null)
            {
                BtnFilterGainers.Background = (_currentFilterTag == "GAINERS") ? activeBg : inactiveBg;
                BtnFilterGainers.Foreground = (_currentFilterTag == "GAINERS") ? activeFg : inactiveFg;
            }
            if (BtnFilterLosers != null)
            {
                BtnFilterLosers.Background = (_currentFilterTag == "LOSERS") ? activeBg : inactiveBg;
                BtnFilterLosers.Foreground = (_currentFilterTag == "LOSERS") ? activeFg : inactiveFg;
            }
            if (BtnFilterVolume != null)
            {
                BtnFilterVolume.Background = (_currentFilterTag == "VOLUME") ? activeBg : inactiveBg;
                BtnFilterVolume.Foreground = (_currentFilterTag == "VOLUME") ? activeFg : inactiveFg;
            }
        }

        private async void BtnFilterWatchlist_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the filter name. Clicks from anything but a Button with a
            // string Tag are ignored.
            if (sender is Button btn && btn.Tag is string filterTag)
            {
                _currentFilterTag = filterTag;

                // Keeps the change-rate sort cycle in step with the chosen filter: GAINERS is 1,
                // LOSERS is 2, anything else is 0. A later header click then continues the cycle
                // from the filter the user picked.
                if (filterTag == "GAINERS")
                {
                    _changeRateSortCycle = 1;
                }
                else if (filterTag == "LOSERS")
                {
                    _changeRateSortCycle = 2;
                }
                else
                {
                    _changeRateSortCycle = 0;
                }

                if (filterTag == "LEADERS")
                {
                    // 👑 중앙 백엔드 추천 주도주 리스트 API 서버로부터 즉시 동기화
                    var leaders = await _api.GetWatchlistAsync("LEADERS");
                    // A non-empty server list replaces the grid contents directly and skips the
                    // local sort and filter. A null or empty reply falls through to
                    // ApplyWatchlistSortAndFilter with the tag still set to LEADERS.
                    if (leaders != null && leaders.Count > 0)
                    {
                        // ItemsSource is cleared first so that the grid rebinds even when the new
                        // list is the same instance as the old one.
                        GridWatchlist.ItemsSource = null;
                        GridWatchlist.ItemsSource = leaders;
                        // The styles are repainted here because this path returns before
                        // ApplyWatchlistSortAndFilter runs.
                        UpdateFilterButtonStyles();
                        return;
                    }
                }

                ApplyWatchlistSortAndFilter();
            }
        }

        private void BtnHeaderChangeRate_Click(object sender, RoutedEventArgs e)
        {
            // Steps through three states, 0 to 1 to 2 and back to 0. The matching filter tag is
            // DEFAULT, GAINERS or LOSERS, so each header click also changes the filter.
            _changeRateSortCycle = (_changeRateSortCycle + 1) % 3;

            if (_changeRateSortCycle == 1)
            {
                _currentFilterTag = "GAINERS";
            }
            else if (_changeRateSortCycle == 2)
            {
                _currentFilterTag = "LOSERS";
            }
            else
            {
                _currentFilterTag = "DEFAULT";
            }

            ApplyWatchlistSortAndFilter();
        }

        private void GridWatchlist_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs only when the selected row is a StockQuote. A cleared selection leaves the
            // previous stock's details on screen.
            if (GridWatchlist.SelectedItem is StockQuote selected)
            {
                _selectedCode = selected.Code;
                TxtSelectedName.Text = selected.Name;
                TxtSelectedCode.Text = selected.Code;
                TxtSelectedPrice.Text = selected.PriceFormatted;
                TxtSelectedChange.Text = selected.ChangeFormatted;
                
                // ColorHex must be a string that ColorConverter can parse. Otherwise the
                // conversion throws inside this handler.
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selected.ColorHex));
                TxtSelectedPrice.Foreground = brush;
                TxtSelectedChange.Foreground = brush;

                // 캔들 차트 로컬 캐시 확인 후 즉시 렌더링
                string cacheKey = selected.Code + "_" + _selectedTimeframe;
                // Cached candles are keyed by code and timeframe, for example "005930_5m". They
                // are drawn at once only if updated less than 120 seconds ago. Otherwise the
                // canvas is cleared and shows a loading note until the refresh redraws it.
                if (_uiCandleCache.TryGetValue(cacheKey, out var cached))
                {
                    var ageSeconds = (DateTime.Now - cached.UpdatedAt).TotalSeconds;
                    if (ageSeconds < 120) // 2분 이내 UI 캐시 있으면 즉시 렌더링
                    {
                        DrawCandlestickChart(cached.Candles);
                    }
                    else
                    {
                        // 캐시가 오래되었으면 로딩 메시지 표시 후 최신 데이터 로드
                        ChartCanvas.Children.Clear();
                        var loadingTxt = new TextBlock { Text = $"⚡ {selected.Name}({selected.Code}) 실시간 차트 불러오는 중...", FontSize = 11, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")) };
                        Canvas.SetLeft(loadingTxt, 20); Canvas.SetTop(loadingTxt, 45);
                        ChartCanvas.Children.Add(loadingTxt);
                    }
                }
                else
                {
                    // 캐시 자체가 없으면 로딩 메시지 표시
                    ChartCanvas.Children.Clear();
                    var loadingTxt = new TextBlock { Text = $"⚡ {selected.Name}({selected.Code}) 실시간 차트 불러오는 중...", FontSize = 11, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")) };
                    Canvas.SetLeft(loadingTxt, 20); Canvas.SetTop(loadingTxt, 45);
                    ChartCanvas.Children.Add(loadingTxt);
                }
                // The refresh is started without awaiting it, so the handler returns at once while
                // the chart and details load.
                _ = RefreshSelectedStockDetailsAsync();
            }
        }

        private void GridHoldings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mirrors the watchlist selection for holdings rows. It does not set the change text
            // or the price colour, so those keep the values from the last watchlist selection.
            if (GridHoldings.SelectedItem is HoldingItem selected)
            {
                _selectedCode = selected.Code;
                TxtSelectedName.Text = selected.Name;
                TxtSelectedCode.Text = selected.Code;
                TxtSelectedPrice.Text = selected.CurrentPriceFormatted;

                // Same rule as the watchlist: cached candles under 120 seconds old are drawn at
                // once, otherwise a loading note is shown.
                string cacheKey = selected.Code + "_" + _selectedTimeframe;
                if (_uiCandleCache.TryGetValue(cacheKey, out var cached))
                {
                    var ageSeconds = (DateTime.Now - cached.UpdatedAt).TotalSeconds;
                    if (ageSeconds < 120)
                    {
                        DrawCandlestickChart(cached.Candles);
                    }
                    else
                    {
                        ChartCanvas.Children.Clear();
                        var loadingTxt = new TextBlock { Text = $"⚡ {selected.Name}({selected.Code}) 실시간 차트 불러오는 중...", FontSize = 11, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")) };
                        Canvas.SetLeft(loadingTxt, 20); Canvas.SetTop(loadingTxt, 45);
                        ChartCanvas.Children.Add(loadingTxt);
                    }
                }
                else
                {
                    ChartCanvas.Children.Clear();
                    var loadingTxt = new TextBlock { Text = $"⚡ {selected.Name}({selected.Code}) 실시간 차트 불러오는 중...", FontSize = 11, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")) };
                    Canvas.SetLeft(loadingTxt, 20); Canvas.SetTop(loadingTxt, 45);
                    ChartCanvas.Children.Add(loadingTxt);
                }
                _ = RefreshSelectedStockDetailsAsync();
            }
        }

        /// <summary>
        /// The Tag holds the timeframe string that becomes part of the candle cache key.
        /// </summary>
        private async void BtnTf_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tf)
            {
                _selectedTimeframe = tf;
                // All four timeframe buttons are reset to the inactive brush, then the clicked one
                // is highlighted. Any new timeframe button must be added to this reset list.
                BtnTf1m.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                BtnTf5m.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                BtnTf10m.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                BtnTf1d.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));

                // The key uses whatever code is currently selected.
                var cacheKey = _selectedCode + "_" + tf;
                if (_uiCandleCache.TryGetValue(cacheKey, out var cached))
                {
                    var ageSeconds = (DateTime.Now - cached.UpdatedAt).TotalSeconds;
                    // A stale or missing cache entry leaves the old chart on the canvas, with no
                    // loading note, until the awaited refresh finishes.
                    if (ageSeconds < 120)
                    {
                        DrawCandlestickChart(cached.Candles);
                    }
                }
                await RefreshSelectedStockDetailsAsync();
            }
        }

        private void BtnOrderTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tab)
            {
                // BUY, SELL and HOLDINGS each have a button and a panel. Exactly one panel is
                // visible when the Tag is one of these three. Any other Tag hides all three
                // panels.
                _activeOrderTab = tab;
                BtnOrderTabBuy.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tab == "BUY" ? "#DC2626" : "#1E293B"));
                BtnOrderTabBuy.Foreground = tab == "BUY" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

                BtnOrderTabSell.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tab == "SELL" ? "#2563EB" : "#1E293B"));
                BtnOrderTabSell.Foreground = tab == "SELL" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

                BtnOrderTabHoldings.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tab == "HOLDINGS" ? "#0284C7" : "#1E293B"));
                BtnOrderTabHoldings.Foreground = tab == "HOLDINGS" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

                PanelOrderBuy.Visibility = tab == "BUY" ? Visibility.Visible : Visibility.Collapsed;
                PanelOrderSell.Visibility = tab == "SELL" ? Visibility.Visible : Visibility.Collapsed;
                PanelOrderHoldings.Visibility = tab == "HOLDINGS" ? Visibility.Visible : Visibility.Collapsed;

                // Recalculates because the newly shown panel displays estimates that may be out of
                // date.
                UpdateSmartOrderCalculations();
            }
        }

        private void BtnBuyType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string type)
            {
                _buyOrderType = type;
                BtnBuyTypeMarket.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(type == "MARKET" ? "#0284C7" : "#1E293B"));
                BtnBuyTypeMarket.Foreground = type == "MARKET" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

                BtnBuyTypeLimit.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(type == "LIMIT" ? "#0284C7" : "#1E293B"));
                BtnBuyTypeLimit.Foreground = type == "LIMIT" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

                // Market orders lock the price box and fill it with the current price. Limit
                // orders leave the box editable and keep its existing text.
                TxtBuyPrice.IsReadOnly = (type == "MARKET");

                if (type == "MARKET")
                {
                    var curPrice = ParsePrice(TxtSelectedPrice.Text);
                    // The current price is written with thousands separators, for example 52000
                    // becomes "52,000". ParsePrice strips the separators again when the value is
                    // read back.
                    TxtBuyPrice.Text = curPrice > 0 ? curPrice.ToString("N0") : "0";
                }

                UpdateSmartOrderCalculations();
            }
        }

        private void BtnSellType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string type)
            {
                // Mirrors the buy type handler for the sell side, using the sell panel's colour
                // for the active button.
                _sellOrderType = type;
                BtnSellTypeMarket.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(type == "MARKET" ? "#2563EB" : "#1E293B"));
                BtnSellTypeMarket.Foreground = type == "MARKET" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

                BtnSellTypeLimit.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(type == "LIMIT" ? "#2563EB" : "#1E293B"));
                BtnSellTypeLimit.Foreground = type == "LIMIT" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

                // Market sells lock the price box and fill it with the current price. Limit sells
                // leave it editable.
                TxtSellPrice.IsReadOnly = (type == "MARKET");

                if (type == "MARKET")
                {
                    var curPrice = ParsePrice(TxtSelectedPrice.Text);
                    TxtSellPrice.Text = curPrice > 0 ? curPrice.ToString("N0") : "0";
                }

                UpdateSmartOrderCalculations();
            }
        }

        private void BtnBuyPriceAdjust_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string dir)
            {
                // An empty or zero price box starts from the selected stock's current price.
                double p = ParsePrice(TxtBuyPrice.Text);
                if (p <= 0) p = ParsePrice(TxtSelectedPrice.Text);

                // The step size grows with the price band. For example, at 52,000 the step is 100,
                // so "+" gives 52,100. At 4,000 the step is 5.
                double delta = (p >= 500000) ? 1000 : (p >= 100000) ? 500 : (p >= 50000) ? 100 : (p >= 10000) ? 50 : (p >= 5000) ? 10 : 5;
                // "-" never goes below 1. A Tag other than "+" or "-" leaves the price unchanged
                // but still reformats it.
                if (dir == "+") p += delta;
                else if (dir == "-") p = Math.Max(1, p - delta);

                TxtBuyPrice.Text = p.ToString("N0");
                UpdateSmartOrderCalculations();
            }
        }

        private void BtnSellPriceAdjust_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string dir)
            {
                // Same banded stepping as the buy price, applied to the sell price box.
                double p = ParsePrice(TxtSellPrice.Text);
                if (p <= 0) p = ParsePrice(TxtSelectedPrice.Text);

                double delta = (p >= 500000) ? 1000 : (p >= 100000) ? 500 : (p >= 50000) ? 100 : (p >= 10000) ? 50 : (p >= 5000) ? 10 : 5;
                if (dir == "+") p += delta;
                else if (dir == "-") p = Math.Max(1, p - delta);

                TxtSellPrice.Text = p.ToString("N0");
                UpdateSmartOrderCalculations();
            }
        }

        private void BtnBuyQtyAdjust_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string dir)
            {
                int qty = 0;
                // Text that cannot be parsed is treated as 1 before the step is applied.
                if (!int.TryParse(TxtOrderQty.Text, out qty)) qty = 1;

                int delta = 0;
                // The Tag is a signed step such as "10" or "-1". The result is held at 1 or more.
                // A non-numeric Tag leaves the quantity as parsed.
                if (int.TryParse(dir, out delta))
                {
                    qty = Math.Max(1, qty + delta);
                }
                TxtOrderQty.Text = qty.ToString();
                UpdateSmartOrderCalculations();
            }
        }

        private void BtnSellQtyAdjust_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string dir)
            {
                int qty = 0;
                // Same stepping as the buy quantity, then capped by the holding below.
                if (!int.TryParse(TxtSellQty.Text, out qty)) qty = 1;

                int delta = 0;
                if (int.TryParse(dir, out delta))
                {
                    qty = Math.Max(1, qty + delta);
                }

                var holding = _currentHoldings.FirstOrDefault(h => h.Code == _selectedCode);
                // The sell quantity is capped at the held quantity for the selected code. With no
                // matching holding there is no cap.
                if (holding != null && qty > holding.Qty)
                {
                    qty = holding.Qty;
                }

                TxtSellQty.Text = qty.ToString();
                UpdateSmartOrderCalculations();
            }
        }

        private void BtnSellQtyShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string type)
            {
                var holding = _currentHoldings.FirstOrDefault(h => h.Code == _selectedCode);
                if (holding != null && holding.Qty > 0)
                {
                    // HALF uses integer division, with a minimum of 1. For example, 5 shares gives
                    // 2 and 1 share gives 1. ALL uses the full holding. Any other Tag leaves the
                    // text unchanged.
                    if (type == "HALF")
                        TxtSellQty.Text = Math.Max(1, holding.Qty / 2).ToString();
                    else if (type == "ALL")
                        TxtSellQty.Text = holding.Qty.ToString();
                }
                else
                {
                    // With no position in the selected code the sell quantity is forced to 0.
                    TxtSellQty.Text = "0";
                }
                UpdateSmartOrderCalculations();
            }
        }

        /// <summary>
        /// Shared TextChanged handler for the order inputs, so any typed change re-derives every
        /// estimate.
        /// </summary>
        private void TxtOrderInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSmartOrderCalculations();
        }

        private double ParsePrice(string text)
        {
            // Keeps only digits and dots before parsing. For example, "52,000원" becomes 52000. A
            // minus sign is stripped too, so "-1,200" reads as 1200.
            if (string.IsNullOrEmpty(text)) return 0;
            string clean = Regex.Replace(text, @"[^\d.]", "");
            // A failed parse, such as text with two dots, leaves val at 0. Callers treat 0 as "no
            // price".
            double.TryParse(clean, out double val);
            return val;
        }

        /// <summary>
        /// Recomputes the buy, sell and holdings panels from the current text boxes and
        /// _currentHoldings. Each control is null-checked, so the method can run while some
        /// controls are not yet assigned. Any exception is swallowed, which leaves the labels as
        /// they were.
        /// </summary>
        private void UpdateSmartOrderCalculations()
        {
            try
            {
                var name = TxtSelectedName?.Text ?? "종목";
                double currentPrice = ParsePrice(TxtSelectedPrice?.Text ?? "0");
                // With no valid price, 10,000 is used so the estimates still show numbers.
                if (currentPrice <= 0) currentPrice = 10000; // Virtual fallback just for visual calculation

                double depositCash = ParsePrice(TxtDeposit?.Text ?? "0");

                // 1. 매수 산출
                double buyPrice = (_buyOrderType == "MARKET") ? currentPrice : ParsePrice(TxtBuyPrice?.Text ?? "0");
                // A limit price of 0 or below falls back to the current price.
                if (buyPrice <= 0) buyPrice = currentPrice;

                int buyQty = 1;
                // A missing, unparseable or non-positive quantity counts as 1 share.
                if (!int.TryParse(TxtOrderQty?.Text ?? "1", out buyQty) || buyQty <= 0) buyQty = 1;

                // For example, 52,000 × 3 = 156,000. With a deposit of 100,000 the remaining cash
                // is held at 0 rather than shown as a negative number.
                double buyEstTotal = buyPrice * buyQty;
                double buyRemainCash = Math.Max(0, depositCash - buyEstTotal);

                if (TxtBuyEstTotal != null) TxtBuyEstTotal.Text = $"{buyEstTotal:N0}원";
                if (TxtBuyAvailCash != null) TxtBuyAvailCash.Text = $"{depositCash:N0}원";
                if (TxtBuyRemainCash != null) TxtBuyRemainCash.Text = $"{buyRemainCash:N0}원";

                if (BtnManualBuy != null) BtnManualBuy.Content = $"🔴 [{name}] {buyQty}주 매수 ({buyEstTotal:N0}원)";

                // 2. 보유 및 매도 산출
                var holding = _currentHoldings.FirstOrDefault(h => h.Code == _selectedCode);
                if (holding != null && holding.Qty > 0)
                {
                    if (TxtHoldingStatus != null)
                    {
                        TxtHoldingStatus.Text = $"{holding.Qty}주 ({holding.BuyPriceFormatted} / {holding.ProfitRateFormatted})";
                        // ProfitColorHex must parse as a colour. If it does not, the catch below
                        // skips every later label update.
                        TxtHoldingStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(holding.ProfitColorHex));
                    }

                    // 매도칸 초기 수량 동기화
                    if (TxtSellQty != null)
                    {
                        // An empty or "0" sell box is filled with the full holding. Because of
                        // this, the "0" set by the sell shortcut for a code with no holding is
                        // replaced once a holding exists.
                        if (string.IsNullOrEmpty(TxtSellQty.Text) || TxtSellQty.Text == "0")
                            TxtSellQty.Text = holding.Qty.ToString();
                    }

                    int sellQty = 1;
                    // Invalid or non-positive input means the whole holding. Anything above the
                    // holding is capped to it.
                    if (!int.TryParse(TxtSellQty?.Text ?? "1", out sellQty) || sellQty <= 0) sellQty = holding.Qty;
                    if (sellQty > holding.Qty) sellQty = holding.Qty;

                    double sellPrice = (_sellOrderType == "MARKET") ? currentPrice : ParsePrice(TxtSellPrice?.Text ?? "0");
                    if (sellPrice <= 0) sellPrice = currentPrice;

                    // Profit and rate are worked out against the holding's average buy price. For
                    // example, buying at 50,000 and selling 10 shares at 52,000 gives 520,000 −
                    // 500,000 = +20,000, which is +4.00%. A zero cost basis gives a 0% rate
                    // instead of dividing by zero.
                    double estSellTotal = sellPrice * sellQty;
                    double costBasis = holding.BuyPrice * sellQty;
                    double estPnl = estSellTotal - costBasis;
                    double estPnlRate = (costBasis > 0) ? (estPnl / costBasis) * 100.0 : 0;

                    if (TxtSellEstTotal != null) TxtSellEstTotal.Text = $"{estSellTotal:N0}원 (입금)";
                    if (TxtSellAvgBuy != null) TxtSellAvgBuy.Text = $"{holding.BuyPrice:N0}원 ({costBasis:N0}원)";
                    if (TxtSellEstPnl != null)
                    {
                        TxtSellEstPnl.Text = $"{(estPnl >= 0 ? "+" : "")}{estPnl:N0}원 ({(estPnlRate >= 0 ? "+" : "")}{estPnlRate:F2}%)";
                        // Zero or positive profit uses one colour and a loss uses the other.
                        TxtSellEstPnl.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(estPnl >= 0 ? "#10B981" : "#EF4444"));
                    }

                    if (BtnManualSell != null) BtnManualSell.Content = $"🔵 [{name}] {sellQty}주 매도 ({estSellTotal:N0}원 입금)";

                    // 3. 잔고 정보 탭 동적 업데이트
                    if (TxtHoldingsTabInfo != null) TxtHoldingsTabInfo.Text = $"💼 [{name}] {holding.Qty}주 보유 중 (평가금: {holding.EvalAmountFormatted})";
                    if (TxtHoldingsTabDetail != null) TxtHoldingsTabDetail.Text = $"매수평단: {holding.BuyPriceFormatted} | 현재가: {holding.CurrentPriceFormatted} | 평가손익: {holding.EvalProfitFormatted} ({holding.ProfitRateFormatted})";
                }
                else
                {
                    // With no holding, every sell and holdings label shows zero or "not held"
                    // text.
                    if (TxtHoldingStatus != null)
                    {
                        TxtHoldingStatus.Text = "0주 (미보유)";
                        TxtHoldingStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
                    }
                    if (TxtSellEstTotal != null) TxtSellEstTotal.Text = "0원";
                    if (TxtSellAvgBuy != null) TxtSellAvgBuy.Text = "미보유 (0주)";
                    if (TxtSellEstPnl != null)
                    {
                        TxtSellEstPnl.Text = "0원 (0.00%)";
                        TxtSellEstPnl.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
                    }
                    if (BtnManualSell != null) BtnManualSell.Content = $"🔵 [{name}] 잔고 없음 (0주)";

                    if (TxtHoldingsTabInfo != null) TxtHoldingsTabInfo.Text = $"💼 [{name}] 현재 미보유 종목입니다.";
                    if (TxtHoldingsTabDetail != null) TxtHoldingsTabDetail.Text = "신규 매수를 진행하시거나 목록에서 보유 종목을 클릭하세요.";
                }
            }
            catch { /* ignore visual calc errors */ }
        }

        private void BtnQtyAdd_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string qtyStr)
            {
                // MAX fills the quantity with as many whole shares as the deposit covers, with a
                // minimum of 1. For example, 1,000,000 / 52,000 = 19.2, which gives 19. If either
                // value is 0 the box is left unchanged.
                if (qtyStr == "MAX")
                {
                    double currentPrice = ParsePrice(TxtSelectedPrice.Text);
                    double depositCash = ParsePrice(TxtDeposit.Text);
                    if (currentPrice > 0 && depositCash > 0)
                    {
                        int affordableQty = (int)(depositCash / currentPrice);
                        TxtOrderQty.Text = Math.Max(1, affordableQty).ToString();
                    }
                }
                else if (qtyStr == "ALL")
                {
                    var holding = _currentHoldings.FirstOrDefault(h => h.Code == _selectedCode);
                    // ALL uses the held quantity, or 10 when the selected code is not held.
                    TxtOrderQty.Text = (holding != null && holding.Qty > 0) ? holding.Qty.ToString() : "10";
                }
                else
                {
                    int currentVal = 0;
                    int addVal = 0;
                    // A numeric Tag is added to the current quantity. If either part fails to
                    // parse, the Tag text replaces the box content.
                    if (int.TryParse(TxtOrderQty.Text, out currentVal) && int.TryParse(qtyStr, out addVal))
                    {
                        TxtOrderQty.Text = (currentVal + addVal).ToString();
                    }
                    else
                    {
                        TxtOrderQty.Text = qtyStr;
                    }
                }
                UpdateSmartOrderCalculations();
            }
        }
    }
}
