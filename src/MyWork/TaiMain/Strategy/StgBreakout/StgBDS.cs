/*
 * Runs a breakout strategy: on a chosen minute, day or weekday it creates a sub-item whose 基準價 is
 * the quote price, then drives every running sub-item through flat, long and short handlers. Flat
 * items enter when price crosses the item's long or short target, subject to a cap on the
 * strategy's total position. Open items exit by direct take-profit, trailing stop or stop-loss;
 * most exits stop the item, while a stop-loss below the 最多停損次數 limit leaves it flat to re-enter.
 * Every change is saved with StoreItemsAndTrades, and limit-order fills arrive through
 * ApplyOrderUpdate.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace calbeTia
{
    public class StgBDS : StgBase
    {
        public enum日周期 BD線畫線日 { get; set; }
        public int BD線每n分 { get; set; }
        public int BD線開盤時間 { get; set; }
        public decimal BD線畫線偏移 { get; set; }
        public decimal BD線濾網點 { get; set; }
        public string 多進場 { get; set; }
        public string 空進場 { get; set; }
        public int 最多停損次數 { get; set; }
        public int 全部進場口數 { get; set; }
        public string 停損比 { get; set; }
        public string 啟動移停比 { get; set; }
        public string 移停拉回比 { get; set; }
        public string 直接停利比 { get; set; }
        public bool 限價停利單 { get; set; }

        /// <summary>
        /// Set at the first open-minute quote and reset only by Start, so day-based modes create at
        /// most one item per Start.
        /// </summary>
        private bool _已開盤 = false;
        /// <summary>
        /// Running total of 部位 across running items, refreshed on each quote and adjusted as items
        /// trade so later items see earlier entries.
        /// </summary>
        private int _全部部位 = 0;
        /// <summary>
        /// Last minute of day seen in 每n分 mode, so each minute is checked once.
        /// </summary>
        private int _last_min = 0;

        public StgBDS()
        {
            版本 = "v22.02.27";
            BD線畫線日 = enum日周期.星期一;
            BD線每n分 = 5;
            BD線開盤時間 = 10;
            BD線畫線偏移 = 0;
            BD線濾網點 = 0;
            多進場 = "1%";
            空進場 = "1%";
            最多停損次數 = 3;
            全部進場口數 = 10;
            停損比 = "5%";
            啟動移停比 = "5%";
            移停拉回比 = "2%";
            直接停利比 = "10%";
        }

        /// <summary>
        /// Registers the open minute as a required tick, with the same shift in seconds, so the
        /// open quote is processed even inside an already-handled interval.
        /// </summary>
        public override void Start()
        {
            base.Start();
            requiredOffset = BD線畫線偏移;
            requiredTicks.Clear();
            AddRequiredTick(BD線開盤時間);
            _已開盤 = false;
            _全部部位 = 0;
        }

        /// <summary>
        /// Per quote: decides whether to add a new item, recomputes the total position, then runs
        /// each running item.
        /// </summary>
        public override async Task ExecQuote(QuoteEntry qe)
        {
            await base.ExecQuote(qe);
            List<StgItemBase> slist = listStgItem;
            bool needCreateQ = false;
            if (BD線畫線日 != enum日周期.每n分)
            {
                if (!_已開盤)
                {
                    // The quote time is shifted back by BD線畫線偏移 seconds and compared as HHMM, e.g.
                    // BD線開盤時間 10 matches 00:10.
                    DateTime t = qe.timestamp - TimeSpan.FromSeconds((double)BD線畫線偏移);
                    int ts = t.Hour * 100 + t.Minute;
                    if (ts == BD線開盤時間)
                    {
                        _已開盤 = true;
                        needCreateQ = true;
                        // Any existing item whose 基準價 is within BD線濾網點 of the price blocks
                        // creation, stopped items included.
                        foreach (StgItemBDS a in slist)
                        {
                            if (Math.Abs(a.基準價 - qe.price) < BD線濾網點) needCreateQ = false;
                        }
                        // Weekly modes also need the quote's weekday (Sunday = 0) to equal the
                        // enum value modulo 7.
                        if (needCreateQ && BD線畫線日 != enum日周期.每日)
                        {
                            int dayOfWeek = (int)qe.timestamp.DayOfWeek;
                            int 畫線日 = (int)BD線畫線日 % 7;
                            needCreateQ = dayOfWeek == 畫線日;
                        }
                    }
                }
            }
            else
            {
                // Fires on minutes of the day divisible by BD線每n分, e.g. with 5, 10:15 (615)
                // creates an item and 10:16 does not; minute 0 is skipped.
                int min = qe.timestamp.Hour * 60 + qe.timestamp.Minute;
                if (min != 0 && min != _last_min)
                {
                    _last_min = min;
                    needCreateQ = min % BD線每n分 == 0;
                }
            }
            if (needCreateQ)
            { 
                StgItemBDS sti = CreateStgItem(qe.timestamp, qe.price) as StgItemBDS;
                sti.基準價 = qe.price;
                AddStgInfo(sti, $"新增策略 @{qe.price}");
                await StoreItemsAndTrades();
            }
            // Only running items count toward the cap.
            _全部部位 = 0;
            foreach (StgItemBDS sti in slist)
            {
                if (sti.啟動) _全部部位 += sti.部位;
            }
            // Runs the newest items first.
            for (int i = slist.Count - 1; i >= 0; i--)
            {
                StgItemBDS sti = slist[i] as StgItemBDS;
                if (sti != null && sti.啟動)
                {
                    await 執行單一策略(sti, qe);
                }
            }
        }

        /// <summary>
        /// Runs the handler for the item's state and adds its position change to _全部部位.
        /// </summary>
        private async Task 執行單一策略(StgItemBDS sti, QuoteEntry qe)
        {
            int oldPos = sti.部位;
            if (sti.狀態 == enum狀態.作多)
                await 執行多單策略(sti, qe);
            else if (sti.狀態 == enum狀態.作空)
                await 執行空單策略(sti, qe);
            // Checked after the long and short handlers, so an item left flat by a stop-loss can
            // re-enter on the same quote.
            if (sti.狀態 == enum狀態.空手)
                await 執行空手策略(sti, qe);
            _全部部位 += sti.部位 - oldPos;
        }

        /// <summary>
        /// Places a take-profit limit order at 直接停利價 for the whole position, opposite side, and
        /// keeps the returned id for ApplyOrderUpdate.
        /// </summary>
        private async Task DoLimitProfitOrder(StgItemBDS sti)
        {
            sti.orderId = 0;
            sti.filled = 0;
            ClsOrder order = new ClsOrder();
            order.coin = 交易貨幣;
            order.basecoin = 基礎貨幣;
            order.price = sti.直接停利價;
            // A long of 1 with 下單數 2 gives qty -2 × unitSize, a sell.
            order.qty = -sti.部位 * sti.下單數 * Global.unitSize;
            string oid = await Global.agent.DoLimitOrder(order);
            if (!string.IsNullOrEmpty(oid))
            {
                sti.orderId = long.Parse(oid);
                Global.AddInfo($"Limit orderId = {sti.orderId}");
            }
        }

        /// <summary>
        /// Flat item: enters long at or above 目標多 or short at or below 目標空.
        /// </summary>
        private async Task 執行空手策略(StgItemBDS sti, QuoteEntry qe)
        {
            if (qe.price >= sti.目標多)
            {
                // When the total long position has already reached 全部進場口數, the item is stopped
                // instead of entering; 0 disables the cap.
                if (全部進場口數 > 0 && _全部部位 >= 全部進場口數)
                {
                    AddStgInfo(sti, $"策略口數已達{_全部部位}口");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }
                // Moves 基準價 by the overshoot, e.g. 目標多 101 and quote 101.5 raise it by 0.5.
                decimal delta = qe.price - sti.目標多;
                sti.基準價 += delta;
                sti.進場價 = qe.price;
                await DoBuyOrder(sti, 1, qe, "多進");
                // Skipped here because IsLimitEnabled is false in this class.
                if (IsLimitEnabled()) await DoLimitProfitOrder(sti);
                await StoreItemsAndTrades();
                return;
            }
            // Short entry mirrors the long one, with the cap checked against the negative limit.
            if (qe.price <= sti.目標空)
            {
                if (全部進場口數 > 0 && _全部部位 <= -全部進場口數)
                {
                    AddStgInfo(sti, $"策略口數已達{_全部部位}口");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }
                decimal delta = qe.price - sti.目標空;
                sti.基準價 += delta;
                sti.進場價 = qe.price;
                await DoSellOrder(sti, 1, qe, "空進");
                if (IsLimitEnabled()) await DoLimitProfitOrder(sti);
                await StoreItemsAndTrades();
                return;
            }
        }

        /// <summary>
        /// Open long: checks direct take-profit, then the trailing stop once armed or the stop-loss
        /// before that, then tracks new highs.
        /// </summary>
        private async Task 執行多單策略(StgItemBDS sti, QuoteEntry qe)
        {
            // Only when no limit order is resting; a resting one is closed through ApplyStopProfit
            // instead.
            if (qe.price >= sti.直接停利價 && sti.orderId == 0)
            {
                AddStgInfo(sti, $"多單直停出場 @{qe.price}");
                await DoSquare(sti, qe, "多直停");
                await StopStgItem(sti, qe.timestamp);
                await StoreItemsAndTrades();
                return;
            }
            // A positive 極值 means the trailing stop is armed, and it then replaces the stop-loss.
            if (sti.極值 > 0)
            {
                if (qe.price <= sti.移停拉回價)
                {
                    AddStgInfo(sti, $"多單移停出場 @{qe.price}");
                    await DoSquare(sti, qe, "多移停");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }
            }
            else
            {
                if (qe.price <= sti.停損價)
                {
                    AddStgInfo(sti, $"多單停損出場 @{qe.price}");
                    await DoSquare(sti, qe, "多停損");
                    sti.停損次數 += 1;
                    // Only reaching 最多停損次數 stops the item; otherwise it stays flat and can
                    // re-enter.
                    if (sti.停損次數 >= 最多停損次數)
                    {
                        AddStgInfo(sti, $"停損次數已{sti.停損次數}次，策略停止。");
                        await StopStgItem(sti, qe.timestamp);
                    }
                    await StoreItemsAndTrades();
                    return;
                }
            }
            // Before arming, the threshold is 啟動移停價; after, any new high at or above 極值 replaces
            // it.
            decimal extreme = sti.極值 == 0 ? sti.啟動移停價 : sti.極值;
            if (qe.price >= extreme)
            {
                sti.極值 = qe.price;
                await StoreItemsAndTrades();
            }
        }

        /// <summary>
        /// Open short: mirror of the long handler, tracking new lows.
        /// </summary>
        private async Task 執行空單策略(StgItemBDS sti, QuoteEntry qe)
        {
            if (qe.price <= sti.直接停利價 && sti.orderId == 0)
            {
                AddStgInfo(sti, $"空單直停出場 @{qe.price}");
                await DoSquare(sti, qe, "空直停");
                await StopStgItem(sti, qe.timestamp);
                await StoreItemsAndTrades();
                return;
            }
            // Prices are positive, so a set low also makes 極值 positive.
            if (sti.極值 > 0)
            {
                if (qe.price >= sti.移停拉回價)
                {
                    AddStgInfo(sti, $"空單移停出場 @{qe.price}");
                    await DoSquare(sti, qe, "空移停");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }
            }
            else
            {
                if (qe.price >= sti.停損價)
                {
                    AddStgInfo(sti, $"空單停損出場 @{qe.price}");
                    await DoSquare(sti, qe, "空停損");
                    sti.停損次數 += 1;
                    if (sti.停損次數 >= 最多停損次數)
                    {
                        AddStgInfo(sti, $"停損次數已{sti.停損次數}次，策略停止。");
                        await StopStgItem(sti, qe.timestamp);
                    }
                    await StoreItemsAndTrades();
                    return;
                }
            }
            // Same arming rule as for longs, with lows.
            decimal extreme = sti.極值 == 0 ? sti.啟動移停價 : sti.極值;
            if (qe.price <= extreme)
            {
                sti.極值 = qe.price;
                await StoreItemsAndTrades();
            }
        }

        /// <summary>
        /// Keeps limit take-profit orders off, so exits use the market-order path.
        /// </summary>
        public override bool IsLimitEnabled()
        {
            return false;
        }

        /// <summary>
        /// Finds the running item whose resting limit order matches orderId, newest first, and
        /// applies the update only to that one.
        /// </summary>
        public override void ApplyOrderUpdate(long orderId, string state, decimal price, decimal partial_filled)
        {
            List<StgItemBase> slist = listStgItem;
            for (int i = slist.Count - 1; i >= 0; i--)
            {
                if (slist[i] is StgItemBDS sti && sti.啟動 && sti.orderId == orderId)
                {
                    ApplyStopProfit(sti, state, price, partial_filled);
                    break;
                }
            }
        }

        /// <summary>
        /// Handles a take-profit limit order's progress: partial fills are stored, a full fill
        /// closes the item; other states are ignored.
        /// </summary>
        private void ApplyStopProfit(StgItemBDS sti, string state, decimal price, decimal filled)
        {
            // The stored amount is later subtracted from a market close in DoSquare.
            if (state == "PARTIALLY_FILLED")
            {
                sti.filled = filled;
            }
            else if (state == "FILLED")
            {
                DateTime dt = DateTime.Now.ToUniversalTime();
                // Sign is opposite to the position, so a long produces a SELL record.
                decimal qty = -sti.下單數 * sti.部位;
                string action = sti.部位 > 0 ? "多" : "空";
                ClsTradeRecord tr = new ClsTradeRecord();
                tr.編號 = listTrade.Count + 1;
                tr.模式 = 模式;
                tr.子策略 = sti.編號;
                tr.時間 = dt.ToString("yyyy/MM/dd HH:mm:ss");
                // The trade is recorded here directly instead of through DoTrade, so no market
                // order is sent.
                tr.動作 = qty > 0 ? "BUY" : "SELL";
                tr.口數 = sti.下單數;
                tr.幣別 = 交易貨幣;
                tr.基礎貨幣 = 基礎貨幣;
                tr.數量 = filled;
                tr.價格 = price;
                tr.狀態 = action + "直停";
                tr.OrderId = sti.orderId.ToString();
                tr.部分成交量 = filled;
                tr.AddInfo();
                listTrade.Add(tr);

                sti.部位 = 0;
                // A sell adds price × filled to cash, and a buy subtracts it.
                現金部位 = 現金部位 + price * filled * (tr.動作 == "SELL" ? 1 : -1);

                AddStgInfo(sti, $"{action}直停出場 @{price}");
                sti.狀態 = enum狀態.空手;
                sti.出場 = action + "直停";

                更新資金淨值(price);
                // Re-sizes at the fill price for the item's next entry.
                sti.下單數 = 計算口數(price);
                sti.orderId = 0;
                sti.filled = 0;

                // Blocks on the async calls because this method is synchronous.
                StopStgItem(sti, dt).Wait();
                StoreItemsAndTrades().Wait();
            }
        }
    }
}
