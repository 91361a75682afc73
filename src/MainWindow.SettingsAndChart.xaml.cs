/*
 * Loads trading settings from the server into a settings modal and writes the edited values back.
 * Draws a candlestick chart on a Canvas with volume bars, 5- and 20-candle moving averages, price
 * grid lines and time labels. Adds a mouse crosshair with a hover tooltip and wheel zoom.
 * DrawCandlestickChart stores the candle list in _cachedCandles, and the mouse handlers rebuild
 * the same visible window from it and from _visibleCandleCount. They must use the same slot maths
 * as the drawing code so the hovered index matches the drawn candle. The watchlist search and
 * filter handlers re-sort the grid, then start a background pre-fetch of candles into
 * _uiCandleCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace KiwoomAutoTraderUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Calls UpdateLicenseStatusDisplay(null) first, then awaits the server settings. If the
        /// reply is null, the strategy controls keep whatever they already show, and only the two
        /// window-behaviour checkboxes are resynced from the cached fields. The modal is shown in
        /// both cases, after the await.
        /// </summary>
        private async void BtnOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            UpdateLicenseStatusDisplay(null);
            var settings = await _api.GetSettingsAsync();
            if (settings != null)
            {
                // Any style other than "SWING", including null, selects index 0, which the save
                // handler writes back as "DAY_TRADING".
                ComboTradingStyle.SelectedIndex = (settings.TradingStyle == "SWING") ? 1 : 0;
                
                // "F1" gives one decimal place, so 10 shows as "10.0". The save handler parses
                // this text with double.TryParse, and both use the current culture, so the value
                // round-trips.
                TxtSetAllocPct.Text = settings.AllocationPct.ToString("F1");
                TxtSetMaxHoldings.Text = settings.MaxHoldings.ToString();
                TxtSetMinCashBuffer.Text = settings.MinCashBufferPct.ToString("F1");
                
                TxtSetFirstTp.Text = settings.FirstTakeProfitPct.ToString("F1");
                TxtSetTrailingCb.Text = settings.TrailingStopCallbackPct.ToString("F1");
                TxtSetStopLoss.Text = settings.StopLossPct.ToString("F1");
                
                ChkSetInstitutionalFilter.IsChecked = settings.UseInstitutionalFilter;
                ChkSetSectorLeader.IsChecked = settings.UseSectorLeaderPriority;
                ChkSetExecutionPower.IsChecked = settings.UseExecutionPowerFilter;
                SliderMinPower.Value = settings.MinExecutionPower;
                // This uses the same format as the slider's ValueChanged handler. Setting it here
                // also covers the case where Value did not change, because then the handler does
                // not fire.
                TxtSetMinPower.Text = $"{settings.MinExecutionPower:N1}%";

                ChkSetSmartOvernight.IsChecked = settings.UseSmartOvernightPoll;
                // Any value other than "HOLD" selects the sell option. Both radios are set
                // explicitly so neither is left over from an earlier open.
                if (settings.OvernightUnansweredAction == "HOLD")
                {
                    RadioOvernightHold.IsChecked = true;
                    RadioOvernightSell.IsChecked = false;
                }
                else
                {
                    RadioOvernightSell.IsChecked = true;
                    RadioOvernightHold.IsChecked = false;
                }

                ChkSetPyramiding.IsChecked = settings.EnableSmartPyramiding;
                ChkSetMarketClose.IsChecked = settings.AutoMarketCloseEnabled;
                TxtSetInterval.Text = settings.ScanIntervalSec.ToString();
                ChkSetTelegram.IsChecked = settings.TelegramNotifications;
                
                // The cached fields are refreshed from the server so that the else branch and the
                // save handler start from these values.
                _runInBackgroundOnClose = settings.RunInBackgroundOnClose;
                ChkRunInBackgroundOnClose.IsChecked = _runInBackgroundOnClose;

                _enableStandaloneDaemon = settings.EnableStandaloneDaemon;
                ChkEnableStandaloneDaemon.IsChecked = _enableStandaloneDaemon;
            }
            else
            {
                ChkRunInBackgroundOnClose.IsChecked = _runInBackgroundOnClose;
                ChkEnableStandaloneDaemon.IsChecked = _enableStandaloneDaemon;
            }
            ModalSettings.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the modal without saving. Edited controls keep their text until the next open
        /// overwrites them with a non-null server reply.
        /// </summary>
        private void BtnCloseSettings_Click(object sender, RoutedEventArgs e)
        {
            ModalSettings.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The null guard lets the handler run safely if the slider raises ValueChanged before the
        /// TxtSetMinPower field has been assigned.
        /// </summary>
        private void SliderMinPower_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtSetMinPower != null)
            {
                TxtSetMinPower.Text = $"{e.NewValue:N1}%";
            }
        }

        /// <summary>
        /// Only an explicit true enables the slider. An unchecked or indeterminate (null) box
        /// disables it.
        /// </summary>
        private void ChkSetExecutionPower_Changed(object sender, RoutedEventArgs e)
        {
            if (SliderMinPower != null)
            {
                SliderMinPower.IsEnabled = ChkSetExecutionPower.IsChecked == true;
            }
        }

        /// <summary>
        /// Builds a complete TradingSettings from the controls. Text that fails to parse falls back
        /// to a fixed default; for example, "abc" in the max-holdings box saves 6.
        /// OvernightMinProfitPct and MarketCloseTime are always sent as the fixed values written
        /// below, whatever the server held.
        /// </summary>
        private async void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The cached flags are updated before the request, so they keep the new choices
                // even if saving throws.
                _runInBackgroundOnClose = ChkRunInBackgroundOnClose.IsChecked == true;
                _enableStandaloneDaemon = ChkEnableStandaloneDaemon.IsChecked == true;

                // For each checkbox, `??` applies its default only when the box is in the
                // indeterminate null state.
                var settings = new TradingSettings
                {
                    TradingStyle = ComboTradingStyle.SelectedIndex == 1 ? "SWING" : "DAY_TRADING",
                    AllocationPct = double.TryParse(TxtSetAllocPct.Text, out double aPct) ? aPct : 10.0,
                    MaxHoldings = int.TryParse(TxtSetMaxHoldings.Text, out int maxP) ? maxP : 6,
                    MinCashBufferPct = double.TryParse(TxtSetMinCashBuffer.Text, out double bPct) ? bPct : 0.0,

                    FirstTakeProfitPct = double.TryParse(TxtSetFirstTp.Text, out double tp) ? tp : 2.2,
                    TrailingStopCallbackPct = double.TryParse(TxtSetTrailingCb.Text, out double cb) ? cb : 1.2,
                    StopLossPct = double.TryParse(TxtSetStopLoss.Text, out double sl) ? sl : -1.8,

                    UseInstitutionalFilter = ChkSetInstitutionalFilter.IsChecked ?? true,
                    UseSectorLeaderPriority = ChkSetSectorLeader.IsChecked ?? true,
                    UseExecutionPowerFilter = ChkSetExecutionPower.IsChecked ?? true,
                    MinExecutionPower = SliderMinPower.Value,

                    UseSmartOvernightPoll = ChkSetSmartOvernight.IsChecked ?? true,
                    OvernightMinProfitPct = 2.5,
                    OvernightUnansweredAction = RadioOvernightHold.IsChecked == true ? "HOLD" : "SELL",

                    EnableSmartPyramiding = ChkSetPyramiding.IsChecked ?? false,
                    RunInBackgroundOnClose = _runInBackgroundOnClose,

                    AutoMarketCloseEnabled = ChkSetMarketClose.IsChecked ?? true,
                    MarketCloseTime = "15:18",
                    ScanIntervalSec = int.TryParse(TxtSetInterval.Text, out int sec) ? sec : 3,
                    TelegramNotifications = ChkSetTelegram.IsChecked ?? true,
                    EnableStandaloneDaemon = _enableStandaloneDaemon
                };

                // If SaveSettingsAsync throws, the modal stays open and a message box shows the
                // error. Hiding the modal and writing the log entry happen only after a successful
                // save.
                await _api.SaveSettingsAsync(settings);
                ModalSettings.Visibility = Visibility.Hidden;
                
                AddLog("⚙️ [환경설정 완료] AI 매매 전략, 스마트 오버나잇 & 불타기, 24시간 독립 데몬, 트레이 설정이 반영되었습니다.", null);
            }
            catch (Exception ex)
            {
                MessageBox.Show("설정 저장 중 오류: " + ex.Message);
            }
        }

        // ========================================================================
        // [🔥 핵심 로직] WPF Canvas - 그래프에 날짜와 시간을 표시하는 로컬 렌더링 엔진
        // ========================================================================
        private void DrawCandlestickChart(List<CandleItem> candles)
        {
            // The list is cached before any early return, so the mouse and wheel handlers always
            // work from the latest candles even when nothing can be drawn. A null list becomes an
            // empty one.
            ChartCanvas.Children.Clear();
            _cachedCandles = candles ?? new List<CandleItem>();

            if (_cachedCandles.Count == 0) return;

            double w = ChartCanvas.ActualWidth;
            double h = ChartCanvas.ActualHeight;
            // A canvas that has not been laid out yet (ActualWidth 0) or is very small draws
            // nothing. The SizeChanged handler starts a refresh later.
            if (w <= 50 || h <= 50) return;

            // Shows only the last _visibleCandleCount candles. For example, with 100 candles and a
            // visible count of 30, the first 70 are skipped. A visible count of zero or less shows
            // every candle.
            int count = Math.Min(_cachedCandles.Count, _visibleCandleCount);
            if (count <= 0) count = _cachedCandles.Count;
            var displayCandles = _cachedCandles.Skip(Math.Max(0, _cachedCandles.Count - count)).ToList();
            count = displayCandles.Count;
            if (count == 0) return;

            double maxH = displayCandles.Max(c => c.High);
            double minL = displayCandles.Min(c => c.Low);
            double range = maxH - minL;
            
            // A flat window gets a ±1% band around the price. For example, if every price is 5000,
            // the axis runs from 4950 to 5050 (range 100). A maximum of 0 uses 1000 instead,
            // giving 990 to 1010.
            if (range <= 0.0001) 
            {
                double midPrice = maxH > 0 ? maxH : 1000.0;
                maxH = midPrice * 1.010;
                minL = midPrice * 0.990;
                range = maxH - minL;
            }
            else
            {
                // Padding is the larger of 8% of the range or 0.2% of the low. For example, high
                // 10500 and low 10000 give max(40, 20) = 40, so the axis runs from 9960 to 10540
                // and the range is 580.
                double padding = Math.Max(range * 0.08, minL * 0.002);
                maxH += padding;
                minL -= padding;
                range = maxH - minL;
            }
            if (range <= 0) range = 1.0;

            // Clamping to 1 avoids dividing by zero. If every volume is zero, each bar is drawn at
            // the 1px minimum.
            long maxVolume = displayCandles.Max(c => c.Volume);
            if (maxVolume <= 0) maxVolume = 1;

            // The price area takes 70% of the height, offset 10px from the top. Volume bars are at
            // most 18% of the height and grow upward from 20px above the bottom, leaving a strip
            // for the time labels at h - 16.
            double priceHeight = h * 0.70;
            double volumeYOffset = h * 0.18;
            double volumeAreaBottom = h - 20.0;

            // Each candle gets a slot of w / count, and its body fills 65% of the slot, with a
            // minimum of 2px. For example, w = 600 and count = 30 give a 20px slot and a 13px
            // body.
            double candleWidth = Math.Max(2.0, w / count * 0.65);
            double stepX = w / count;

            PointCollection ma5Points = new PointCollection();
            PointCollection ma20Points = new PointCollection();

            // Produces about five evenly spaced time labels plus the last candle. For count = 30
            // the step is 6, so labels appear at indices 0, 6, 12, 18, 24 and 29.
            int xLabelStep = Math.Max(1, count / 5);

            for (int i = 0; i < count; i++)
            {
                var candle = displayCandles[i];
                double xCenter = i * stepX + stepX / 2.0;

                // maxH maps to y = 10 and minL to priceHeight + 10. Worked example: h = 400 gives
                // priceHeight = 280; price 10250 with minL 9960 and range 580 is (290 / 580) = 0.5
                // of the range, so y = 280 × 0.5 + 10 = 150.
                double yHigh = priceHeight * (1 - (candle.High - minL) / range) + 10.0;
                double yLow = priceHeight * (1 - (candle.Low - minL) / range) + 10.0;
                double yOpen = priceHeight * (1 - (candle.Open - minL) / range) + 10.0;
                double yClose = priceHeight * (1 - (candle.Close - minL) / range) + 10.0;

                // IsBullish picks one of two colours, and that brush is shared by the wick and the
                // body. A new brush is created for each candle.
                Brush bodyBrush = candle.IsBullish ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));

                Line wickLine = new Line { X1 = xCenter, Y1 = yHigh, X2 = xCenter, Y2 = yLow, Stroke = bodyBrush, StrokeThickness = 1.2 };
                ChartCanvas.Children.Add(wickLine);

                // The body starts at whichever of open and close sits higher on screen. It is at
                // least 2px tall so a candle with open equal to close stays visible.
                double yTop = Math.Min(yOpen, yClose);
                double heightRect = Math.Max(2.0, Math.Abs(yOpen - yClose));

                Rectangle bodyRect = new Rectangle { Width = candleWidth, Height = heightRect, Fill = bodyBrush };
                Canvas.SetLeft(bodyRect, xCenter - candleWidth / 2.0);
                Canvas.SetTop(bodyRect, yTop);
                ChartCanvas.Children.Add(bodyRect);

                // Volume is scaled against the largest visible volume. A candle with half the
                // maximum on a 400px canvas gets 0.5 × 72 = 36px.
                double volHeight = ((double)candle.Volume / maxVolume) * volumeYOffset;
                Rectangle volRect = new Rectangle
                {
                    Width = candleWidth,
                    Height = Math.Max(1.0, volHeight),
                    Fill = new SolidColorBrush(Color.FromArgb(120, candle.IsBullish ? (byte)239 : (byte)59, candle.IsBullish ? (byte)68 : (byte)130, candle.IsBullish ? (byte)68 : (byte)246))
                };
                Canvas.SetLeft(volRect, xCenter - candleWidth / 2.0);
                Canvas.SetTop(volRect, volumeAreaBottom - volHeight);
                ChartCanvas.Children.Add(volRect);

                // The average covers closes i-4 through i inside the visible window only, so the
                // line starts at the fifth visible candle. Candles outside the window are never
                // included.
                if (i >= 4)
                {
                    var recent5 = displayCandles.Skip(i - 4).Take(5).ToList();
                    double smaClose5 = recent5.Average(c => c.Close);
                    double yMa5 = priceHeight * (1 - (smaClose5 - minL) / range) + 10.0;
                    ma5Points.Add(new Point(xCenter, yMa5));
                }

                // Needs 20 visible candles. At the minimum zoom of 15, no 20-candle line is drawn.
                if (i >= 19)
                {
                    var recent20 = displayCandles.Skip(i - 19).Take(20).ToList();
                    double smaClose20 = recent20.Average(c => c.Close);
                    double yMa20 = priceHeight * (1 - (smaClose20 - minL) / range) + 10.0;
                    ma20Points.Add(new Point(xCenter, yMa20));
                }

                if (i % xLabelStep == 0 || i == count - 1)
                {
                    // Labels are placed 18px left of the candle centre, but never closer than 2px
                    // to the left edge.
                    AddChartLabel(candle.Time, Math.Max(2, xCenter - 18), h - 16, "#64748B");
                }
            }

            // A Polyline needs at least two points. Canvas children added later render on top, so
            // the averages sit over the candles.
            if (ma5Points.Count > 1)
            {
                Polyline ma5Line = new Polyline { Points = ma5Points, Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B")), StrokeThickness = 1.5 };
                ChartCanvas.Children.Add(ma5Line);
            }

            if (ma20Points.Count > 1)
            {
                Polyline ma20Line = new Polyline { Points = ma20Points, Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A855F7")), StrokeThickness = 1.5 };
                ChartCanvas.Children.Add(ma20Line);
            }

            // Grid lines sit at 25%, 50% and 75% of the price area. Each label inverts the y
            // mapping, so 0.5 shows the midpoint of the padded axis.
            foreach (double pct in new[] { 0.25, 0.5, 0.75 })
            {
                double yLevel = priceHeight * pct + 10.0;
                double priceVal = maxH - (range * pct);
                Line gridLine = new Line { X1 = 0, Y1 = yLevel, X2 = w, Y2 = yLevel, Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#151E2E")), StrokeThickness = 1.0, StrokeDashArray = new DoubleCollection { 3, 3 } };
                ChartCanvas.Children.Add(gridLine);
                // Price labels are placed 65px in from the right edge.
                AddChartLabel($"{priceVal:N0}원", w - 65, yLevel - 12, "#475569");
            }

            // These show the padded axis limits, not the raw highest High and lowest Low. In the
            // earlier example they read 10540 and 9960.
            AddChartLabel($"▲ 최고 {maxH:N0}원", 8, 5, "#EF4444");
            AddChartLabel($"▼ 최저 {minL:N0}원", 8, priceHeight - 5, "#3B82F6");
        }

        /// <summary>
        /// Rebuilds the visible window and slot width exactly as DrawCandlestickChart does, so the
        /// hovered index matches the drawn candle. Changing either calculation alone would misalign
        /// the tooltip.
        /// </summary>
        private void ChartCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_cachedCandles == null || _cachedCandles.Count == 0) return;
            double w = ChartCanvas.ActualWidth;
            double h = ChartCanvas.ActualHeight;
            if (w <= 50 || h <= 50) return;

            int count = Math.Min(_cachedCandles.Count, _visibleCandleCount);
            if (count <= 0) count = _cachedCandles.Count;
            
            var displayCandles = _cachedCandles.Skip(Math.Max(0, _cachedCandles.Count - count)).ToList();
            count = displayCandles.Count;
            if (count == 0) return;

            Point pos = e.GetPosition(ChartCanvas);
            double stepX = w / count;
            // The index is x divided by the slot width, rounded down and clamped to the window.
            // For example, w = 600, count = 30 and x = 215 give index 10, with the crosshair drawn
            // at 210.
            int index = (int)(pos.X / stepX);
            if (index < 0) index = 0;
            if (index >= count) index = count - 1;

            CandleItem candle = displayCandles[index];
            double lineX = index * stepX + stepX / 2.0;

            ChartCrosshairV.X1 = lineX; ChartCrosshairV.X2 = lineX;
            ChartCrosshairV.Y1 = 0; ChartCrosshairV.Y2 = h;
            ChartCrosshairV.Visibility = Visibility.Visible;

            ChartCrosshairH.X1 = 0; ChartCrosshairH.X2 = w;
            // The horizontal line follows the raw mouse Y and is not snapped to any price.
            ChartCrosshairH.Y1 = pos.Y; ChartCrosshairH.Y2 = pos.Y;
            ChartCrosshairH.Visibility = Visibility.Visible;

            // FullDate is preferred when present; otherwise the short Time label is shown.
            TxtTooltipDate.Text = !string.IsNullOrEmpty(candle.FullDate) ? candle.FullDate : candle.Time;
            // High and low percentages are measured from Open and are zero when Open is 0 or less.
            // For example, open 10000 and high 10300 show +3.00%.
            double basePrice = candle.Open > 0 ? candle.Open : (candle.Close > 0 ? candle.Close : 1.0);
            double highPct = candle.Open > 0 ? ((candle.High - candle.Open) / basePrice * 100.0) : 0.0;
            double lowPct = candle.Open > 0 ? ((candle.Low - candle.Open) / basePrice * 100.0) : 0.0;
            // A non-zero ChangePct carried on the candle takes precedence over the open-to-close
            // change computed here.
            double closePct = candle.ChangePct != 0 ? candle.ChangePct : (candle.Open > 0 ? ((candle.Close - candle.Open) / basePrice * 100.0) : 0.0);

            TxtTooltipOpen.Text = $"{candle.Open:N0}원";
            TxtTooltipOpen.Foreground = Brushes.White;

            TxtTooltipHigh.Text = $"{candle.High:N0} ({(highPct >= 0 ? "+" : "")}{highPct:F2}%)";
            TxtTooltipHigh.Foreground = highPct >= 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));

            TxtTooltipLow.Text = $"{candle.Low:N0} ({(lowPct >= 0 ? "+" : "")}{lowPct:F2}%)";
            TxtTooltipLow.Foreground = lowPct >= 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));

            // A candle with zero volume and open equal to close shows a fixed label instead of a
            // percentage.
            string closeText = (candle.Volume != 0 || candle.Open != candle.Close) 
                ? $" ({(closePct >= 0 ? "+" : "")}{closePct:F2}%)" 
                : " (거래정지 0.00%)";
            TxtTooltipClose.Text = $"{candle.Close:N0}{closeText}";
            TxtTooltipClose.Foreground = closePct >= 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));

            TxtTooltipVolume.Text = FormatVolumeUnits(candle.Volume);

            // When no TradingValue is supplied, close × volume is used, truncated to long.
            long tradingValue = candle.TradingValue > 0 ? candle.TradingValue : (long)(candle.Close * candle.Volume);
            TxtTooltipValue.Text = FormatTradingValueUnits(tradingValue);

            // The tooltip is placed 16px right of the crosshair. If a 200px box would pass the
            // right edge, it moves 205px to the left. For example, w = 600 and lineX = 500 give
            // 295. Both axes are kept at least 5px from the edge.
            double offsetX = lineX + 16;
            if (offsetX + 200 > w) offsetX = lineX - 205;
            if (offsetX < 5) offsetX = 5;

            double offsetY = pos.Y - 20;
            if (offsetY + 210 > h) offsetY = h - 215;
            if (offsetY < 5) offsetY = 5;

            ChartHoverTooltip.Margin = new Thickness(offsetX, offsetY, 0, 0);
            ChartHoverTooltip.BorderBrush = candle.IsBullish ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));
            ChartHoverTooltip.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the crosshair and tooltip. Their contents stay as they were until the next mouse
        /// move fills them again.
        /// </summary>
        private void ChartCanvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ChartCrosshairV.Visibility = Visibility.Hidden;
            ChartCrosshairH.Visibility = Visibility.Hidden;
            ChartHoverTooltip.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// A positive delta zooms in by 5 candles, down to 15; anything else zooms out by 5, up to
        /// 60. The chart is redrawn from _cachedCandles only when the count changes. For example,
        /// 20 becomes 15, and at 15 a further zoom-in does nothing.
        /// </summary>
        private void ChartCanvas_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                if (_visibleCandleCount > 15) { _visibleCandleCount = Math.Max(15, _visibleCandleCount - 5); DrawCandlestickChart(_cachedCandles); }
            }
            else
            {
                if (_visibleCandleCount < 60) { _visibleCandleCount = Math.Min(60, _visibleCandleCount + 5); DrawCandlestickChart(_cachedCandles); }
            }
        }

        /// <summary>
        /// Thresholds are 100,000,000 and 10,000, each with its own suffix. For example,
        /// 123,456,789 gives "1.23억주" and 56,700 gives "5.7만주".
        /// </summary>
        private string FormatVolumeUnits(long vol)
        {
            if (vol >= 100000000) return $"{(vol / 100000000.0):F2}억주";
            if (vol >= 10000) return $"{(vol / 10000.0):N1}만주";
            return $"{vol:N0}주";
        }

        /// <summary>
        /// Values from 10^12 up use integer division for the whole part and show the remainder in
        /// 10^8 units. For example, 1,234,500,000,000 gives "1조 2,345억". Values below 10^8 are
        /// shown in full.
        /// </summary>
        private string FormatTradingValueUnits(long val)
        {
            if (val >= 1000000000000) return $"{(val / 1000000000000)}조 {((val % 1000000000000) / 100000000.0):N0}억";
            if (val >= 100000000) return $"{(val / 100000000.0):N0}억원";
            return $"{val:N0}원";
        }

        /// <summary>
        /// Each label is appended to the canvas, so it draws above anything already there. Its
        /// brush is parsed from hex on every call.
        /// </summary>
        private void AddChartLabel(string text, double x, double y, string colorHex)
        {
            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex))
            };
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            ChartCanvas.Children.Add(label);
        }

        /// <summary>
        /// A resize starts the selected-stock refresh without awaiting it.
        /// </summary>
        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _ = RefreshSelectedStockDetailsAsync();
        }

        // [🔥 핵심 로직] WPF 실시간 검색 및 필터 연동 UI 핸들러
        private async void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The trimmed text is sent as is, including an empty string.
            string keyword = TxtSearch.Text.Trim();
            // Each keystroke starts its own request; a reply for a keyword that is no longer in
            // the box is dropped, so a slower earlier reply cannot overwrite a later one.
            var results = await _api.GetWatchlistAsync(keyword);
            if (keyword != TxtSearch.Text.Trim()) return;
            _currentWatchlist = results;
            ApplyWatchlistSortAndFilter();
        }

        /// <summary>
        /// An empty or null list clears the grid. Otherwise the list is sorted by the current
        /// filter tag, and any other tag keeps the server's order. LINQ ordering is stable, so
        /// equal values keep their incoming order.
        /// </summary>
        private void ApplyWatchlistSortAndFilter()
        {
            if (_currentWatchlist == null || _currentWatchlist.Count == 0)
            {
                GridWatchlist.ItemsSource = null;
                return;
            }

            IEnumerable<StockQuote> filtered = _currentWatchlist;

            switch (_currentFilterTag)
            {
                case "GAINERS":
                    filtered = filtered.OrderByDescending(s => s.ChangePct);
                    if (BtnHeaderChangeRate != null) BtnHeaderChangeRate.Content = "등락률 ▲ (급등)";
                    break;
                case "LOSERS":
                    filtered = filtered.OrderBy(s => s.ChangePct);
                    if (BtnHeaderChangeRate != null) BtnHeaderChangeRate.Content = "등락률 ▼ (급락)";
                    break;
                case "VOLUME":
                    filtered = filtered.OrderByDescending(s => s.Volume);
                    if (BtnHeaderChangeRate != null) BtnHeaderChangeRate.Content = "등락률 ⇅";
                    break;
                default:
                    if (BtnHeaderChangeRate != null) BtnHeaderChangeRate.Content = "등락률 ⇅";
                    break;
            }

            var list = filtered.ToList();
            
            if (TxtWatchlistHeader != null)
            {
                TxtWatchlistHeader.Text = $"📋 실시간 시세 목록 ({list.Count}개 종목 감시 중)";
            }
            
            // 강제 바인딩 갱신을 통해 정렬 반영
            GridWatchlist.ItemsSource = null;
            GridWatchlist.ItemsSource = list;

            if (!string.IsNullOrEmpty(_selectedCode))
            {
                // Resetting ItemsSource drops the selection, so it is restored by Code. If that
                // code is not in the new list, nothing is selected.
                var target = list?.FirstOrDefault(s => s.Code == _selectedCode);
                if (target != null)
                {
                    GridWatchlist.SelectedItem = target;
                }
            }
            
            UpdateFilterButtonStyles();

            if (list != null)
            {
                // The pre-fetch runs on the thread pool with the freshly sorted list, so "top 20"
                // follows the current order. It is not awaited.
                Task.Run(async () =>
                {
                    await PreWarmTopCandlesAsync(list);
                });
            }
        }

        // [🔥 핵심 로직] 1위~20위 핫 종목 캔들 비동기 사전 조회(Pre-warming) 엔진
        private async Task PreWarmTopCandlesAsync(List<StockQuote> targets)
        {
            // A call made while another pre-fetch is running returns immediately, and its list is
            // skipped rather than queued.
            if (_isPreWarming || targets == null || targets.Count == 0) return;
            _isPreWarming = true;
            try
            {
                // Keys combine code and timeframe. Only missing keys are fetched, one at a time.
                // Existing entries are never refreshed here, whatever their timestamp, and null or
                // empty replies are not stored, so they are retried on a later call.
                var top20 = targets.Take(20).Select(s => s.Code).ToList();
                foreach (var code in top20)
                {
                    string key = $"{code}_{_selectedTimeframe}";
                    if (!_uiCandleCache.ContainsKey(key))
                    {
                        var candles = await _api.GetCandlesAsync(code, _selectedTimeframe);
                        if (candles != null && candles.Count > 0)
                        {
                            _uiCandleCache[key] = (DateTime.Now, candles);
                        }
                    }
                }
            }
            catch { }
            finally { _isPreWarming = false; }
        }
    }
}
