/*
 * Holds one trading strategy's settings, its sub-items and its trade log, and runs the path every
 * quote takes. DoQuote filters a quote by trading hours and tick spacing, then hands it to
 * ExecQuote, which subclasses override to drive their sub-items. Subclasses open and close
 * positions through DoBuyOrder, DoSellOrder and DoSquare, which all reach DoTrade; in "實單" mode
 * DoTrade also sends market orders and saves state to Firestore. Cash (現金部位), current price (目前報價)
 * and net equity (資金淨值) are shared state: equity is kept as cash plus the open lots valued at the
 * current price. LoadDocument restores the state that StoreItemsAndTrades writes.
 */
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
namespace calbeTia
{
    public class StgBase
    {
        /// <summary>
        /// Backing value of 資金淨值; 更新資金淨值 recomputes it from cash and positions, and 設定資金淨值 sets it
        /// directly.
        /// </summary>
        private decimal _資金淨值;
        [Browsable(false)]
        public List<StgItemBase> listStgItem { get; }
        [Browsable(false)]
        public List<ClsTradeRecord> listTrade { get; }
        /// <summary>
        /// Updated on every quote, even one that DoQuote then filters out.
        /// </summary>
        [Browsable(false), JsonIgnore]
        public decimal LatestQuotePrice = 0;
        /// <summary>
        /// Index of the last processed quote interval, so only the first quote in each interval
        /// reaches ExecQuote; Start resets it to -1.
        /// </summary>
        private int _lastTick = -1;
        /// <summary>
        /// Minute of day of the last required tick that forced processing, so each required minute
        /// forces it at most once.
        /// </summary>
        private int _lastRequired = -1;
        /// <summary>
        /// Minutes since midnight, filled by AddRequiredTick, at which a quote is processed even
        /// inside an interval already handled.
        /// </summary>
        [Browsable(false), JsonIgnore] public List<int> requiredTicks { get; }
        /// <summary>
        /// Seconds subtracted from the quote time before it is compared with requiredTicks.
        /// </summary>
        [Browsable(false), JsonIgnore] public decimal requiredOffset { get; set; }
        public string 版本 { get; set; }
        public string 模式 { get; set; }
        /// <summary>
        /// Type name without its first three characters, e.g. StgBDS gives "BDS"; CreateStrategy
        /// and CreateStgItem build class names from it.
        /// </summary>
        public string 策略 => GetType().Name.Substring(3);
        /// <summary>
        /// Net direction count: sum of 部位 over all sub-items, stopped ones included.
        /// </summary>
        public int 部位
        {
            get
            {
                int pos = 0;
                foreach (StgItemBase sti in listStgItem) pos += sti.部位;
                return pos;
            }
        }
        public string 用戶 { get; set; }
        public string Server { get; set; }
        public string 交易貨幣 { get; set; }
        /// <summary>
        /// Falls back to "USDT" when the account has no base coin set.
        /// </summary>
        public string 基礎貨幣 => string.IsNullOrEmpty(Global.account.BaseCoin) ? "USDT" : Global.account.BaseCoin;
        /// <summary>
        /// Net lots: each item's 部位 times its 下單數, e.g. items (1, 2) and (-1, 3) give 2 - 3 = -1.
        /// </summary>
        public decimal 總口數
        {
            get
            {
                decimal total = 0;
                foreach (StgItemBase sti in listStgItem)
                    total += sti.部位 * sti.下單數;
                return total;
            }
        }
        public enum部位管理 部位管理 { get; set; }
        public decimal 固定口數 { get; set; }
        /// <summary>
        /// Setting this keeps equity fixed and derives cash from it through 設定資金淨值.
        /// </summary>
        public decimal 資金淨值
        {
            get => _資金淨值;
            set => 設定資金淨值(value);
        }
        [Browsable(false)] public decimal 目前報價 { get; set; }
        [Browsable(false)] public decimal 現金部位 { get; set; }
        public decimal 槓桿倍數 { get; set; }
        public string 啟動時間 { get; set; }
        public int 開始時間 { get; set; }
        public int 結束時間 { get; set; }
        public int 重啟時間 { get; set; }
        public int 報價間隔 { get; set; }
        public int 報價偏移 { get; set; }
        public string 下單流控 { get; set; }
        public int 下單頻率 { get; set; }
        public int 每次下單口數 { get; set; }

        public StgBase()
        {
            // The lists must exist before 資金淨值 is assigned below, because its setter reads 總口數,
            // which iterates listStgItem.
            listStgItem = new List<StgItemBase>();
            listTrade = new List<ClsTradeRecord>();
            requiredTicks = new List<int>();
            模式 = "模擬單";
            用戶 = "";
            Server = "";
            交易貨幣 = "BTC";
            部位管理 = enum部位管理.固定口數;
            固定口數 = 1;
            // With no items and 目前報價 still 0, this also sets 現金部位 to 1000.
            資金淨值 = 1000M;
            槓桿倍數 = 10M;
            開始時間 = 0;
            結束時間 = 2359;
            重啟時間 = 2335;
            報價間隔 = 60;
            報價偏移 = 0;
            下單頻率 = 0;
            每次下單口數 = 0;
            啟動時間 = "";
        }

        /// <summary>
        /// Maps a strategy name to a subclass by name, e.g. "BDS" to calbeTia.StgBDS; asserts that
        /// the type exists.
        /// </summary>
        internal static StgBase CreateStrategy(string 策略)
        {
            string st = "calbeTia.Stg" + 策略;
            Type tp = Type.GetType(st);
            Global.Assert(tp != null, "Invalid class name " + st);
            return Activator.CreateInstance(tp) as StgBase;
        }

        /// <summary>
        /// Builds the matching item type (StgBDS makes calbeTia.StgItemBDS), numbers it one past
        /// the current count, links it back to this strategy and appends it.
        /// </summary>
        public virtual StgItemBase CreateStgItem(DateTime dt, decimal price)
        {
            string cls = "calbeTia.StgItem" + 策略;
            Type tp = Type.GetType(cls);
            Global.Assert(tp != null, "Invalid class name " + cls);
            StgItemBase sti = Activator.CreateInstance(tp) as StgItemBase;
            sti.啟動 = true;
            sti.編號 = listStgItem.Count + 1;
            sti.xStg = this;
            // Sizing also updates 目前報價 and equity to this price.
            sti.下單數 = 計算口數(price);
            sti.啟動時間 = dt.ToString("yyyy/MM/dd HH:mm:ss");
            listStgItem.Add(sti);
            return sti;
        }

        /// <summary>
        /// Cancels any resting limit order on the "-PERP" symbol before marking the item stopped;
        /// the item stays in the list.
        /// </summary>
        public virtual async Task StopStgItem(StgItemBase sti, DateTime dt)
        {
            if (sti.orderId != 0)
            {
                Global.AddInfo($"Remove limit order {sti.orderId}");
                string symbol = 交易貨幣 + "-PERP";
                await Global.agent.DoCancelOrder(symbol, sti.orderId.ToString());
                sti.orderId = 0;
            }
            sti.啟動 = false;
            sti.停止時間 = dt.ToString("yyyy/MM/dd HH:mm:ss");
            sti.狀態 = enum狀態.停止;
        }

        public virtual void Start()
        {
            _lastTick = -1;
            _lastRequired = -1;
            // 重啟時間 is HHMM, so 2335 becomes 23:35:10.
            Global.restartTime = new TimeSpan(重啟時間 / 100, 重啟時間 % 100, 10);
            DisplayParams();
        }

        /// <summary>
        /// Logs every public instance property except those marked [Browsable(false)]; properties
        /// with no Browsable attribute are listed too.
        /// </summary>
        private void DisplayParams()
        {
            Global.AddInfo("策略 " + 策略 + ":");
            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo info in properties)
            {
                object[] attrs = info.GetCustomAttributes(typeof(BrowsableAttribute), false);
                // Only an explicit Browsable(false) hides a property.
                if (attrs.Length > 0)
                {
                    BrowsableAttribute attr = attrs[0] as BrowsableAttribute;
                    if (!attr.Browsable) continue;
                }
                object ov = info.GetValue(this, null);
                Global.AddInfo($"  {info.Name} = {ov}");
            }
        }

        /// <summary>
        /// Base step only forwards the quote to the monitor; overrides call it and then run their
        /// own logic.
        /// </summary>
        public virtual async Task ExecQuote(QuoteEntry qe)
        {
            await Global.monitor.SendQuote(qe);
        }

        /// <summary>
        /// Records one trade, moves the item's position and cash, and in "實單" mode sends the market
        /// order(s); the record is appended before any order goes out.
        /// </summary>
        public virtual async Task DoTrade(StgItemBase sti, int position, QuoteEntry qe, string msg, decimal filled = 0)
        {
            // A zero position change produces no record and no order.
            if (position == 0) return;
            Global.Assert(qe.symbol.StartsWith(交易貨幣), "Trade token mismatch: " + qe.symbol + " & " + 交易貨幣);
            Global.Assert(交易貨幣 == "BTC" || 交易貨幣 == "ETH", "Unknown token " + 交易貨幣);

            decimal unitSize = Global.unitSize;
            ClsTradeRecord tr = new ClsTradeRecord();
            tr.編號 = listTrade.Count + 1;
            tr.模式 = 模式;
            tr.子策略 = sti.編號;
            tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = position > 0 ? "BUY" : "SELL";
            // Lots scale with the item's size, e.g. 下單數 2 and position -1 give 2 lots.
            tr.口數 = sti.下單數 * Math.Abs(position);
            tr.幣別 = 交易貨幣;
            tr.基礎貨幣 = 基礎貨幣;
            tr.數量 = unitSize * tr.口數;
            tr.價格 = qe.price;
            tr.狀態 = msg;
            tr.OrderId = "";
            tr.部分成交量 = filled;
            tr.AddInfo();
            listTrade.Add(tr);

            sti.部位 += position;
            // Buying lowers cash and selling raises it, e.g. +1 at price 100 with 下單數 2 takes 200
            // × unitSize from cash.
            現金部位 -= position * sti.下單數 * tr.價格 * Global.unitSize;

            // In any other mode the trade exists only in the log and the cash figures.
            if (tr.模式 == "實單")
                await DoFtxOrder(tr);
        }

        public async Task DoFtxOrder(ClsTradeRecord tr)
        {
            await DoMarketOrder(tr);
        }

        /// <summary>
        /// Sends the trade as one market order or as several timed chunks, joins the returned ids
        /// with commas into tr.OrderId, then saves state.
        /// </summary>
        public async Task DoMarketOrder(ClsTradeRecord tr)
        {
            // Quantity already filled by a limit order (部分成交量) is subtracted, so only the rest is
            // sent.
            decimal total = tr.口數 * Global.unitSize - tr.部分成交量;
            decimal perOrder = 每次下單口數 * Global.unitSize;
            // Chunks are used only with "分散下單", a positive interval and a positive chunk size; any
            // other setting sends the whole quantity at once.
            if (!(下單頻率 > 0 && perOrder > 0) || 下單流控 != "分散下單")
                perOrder = total;
            while (total > 0)
            {
                // The last chunk is trimmed, e.g. 5 lots in chunks of 2 go out as 2, 2, 1.
                if (perOrder > total) perOrder = total;
                ClsOrder order = new ClsOrder();
                order.coin = 交易貨幣;
                order.basecoin = 基礎貨幣;
                order.price = tr.價格;
                order.qty = perOrder * (tr.動作 == "BUY" ? 1 : -1);
                string orderResult = await Global.agent.DoMarketOrder(order);
                if (!string.IsNullOrEmpty(tr.OrderId)) tr.OrderId += ",";
                tr.OrderId += orderResult;
                total -= perOrder;
                // Waits 下單頻率 seconds after every order, the last one included; 0 means no wait.
                await Task.Delay(下單頻率 * 1000);
            }
            // Runs even when total was 0 or less and no order was sent.
            await StoreItemsAndTrades();
        }

        /// <summary>
        /// Opens or adds to a long position and re-marks equity at the quote price.
        /// </summary>
        public virtual async Task DoBuyOrder(StgItemBDS sti, int pos, QuoteEntry qe, string msg)
        {
            // Size is recalculated only when flat, so adding to a position keeps the size it
            // opened with.
            if (sti.部位 == 0)
                sti.下單數 = 計算口數(qe.price);
            AddStgInfo(sti, $"多單進場 @{qe.price}");
            await DoTrade(sti, pos, qe, msg, 0);
            sti.狀態 = enum狀態.作多;
            sti.出場 = "";
            更新資金淨值(qe.price);
        }

        /// <summary>
        /// Mirror of DoBuyOrder for shorts.
        /// </summary>
        public virtual async Task DoSellOrder(StgItemBDS sti, int pos, QuoteEntry qe, string msg)
        {
            if (sti.部位 == 0)
                sti.下單數 = 計算口數(qe.price);
            AddStgInfo(sti, $"空單進場 @{qe.price}");
            // The count is negated so DoTrade records a SELL.
            await DoTrade(sti, -pos, qe, msg, 0);
            sti.狀態 = enum狀態.作空;
            sti.出場 = "";
            更新資金淨值(qe.price);
        }

        /// <summary>
        /// Cancels any resting limit order, then closes the item's whole position at the quote
        /// price.
        /// </summary>
        public virtual async Task DoSquare(StgItemBase sti, QuoteEntry qe, string msg)
        {
            if (sti.orderId != 0)
            {
                string oid = sti.orderId.ToString();
                // orderId is cleared before the cancel is awaited.
                sti.orderId = 0;
                Global.AddInfo("Remove limit order " + oid);
                string symbol = 交易貨幣 + "-PERP";
                await Global.agent.DoCancelOrder(symbol, oid);
            }
            sti.出場 = msg;
            if (sti.部位 != 0)
            {
                // sti.filled is passed so the closing order only covers what a partial limit fill
                // left open.
                await DoTrade(sti, -sti.部位, qe, msg, sti.filled);
                sti.狀態 = enum狀態.空手;
                更新資金淨值(qe.price);
                // Re-sizes at the exit price for the item's next entry.
                sti.下單數 = 計算口數(qe.price);
            }
        }

        /// <summary>
        /// Returns the lot size for a new entry; it first marks equity at price, so 目前報價 is set
        /// before the formula below.
        /// </summary>
        protected decimal 計算口數(decimal price)
        {
            decimal unitSize = Global.unitSize;
            更新資金淨值(price);
            if (部位管理 == enum部位管理.固定口數) return 固定口數;
            if (目前報價 == 0) return 1;
            // Equity times leverage over one lot's value, floored, e.g. 1000 × 10 / (20000 × 0.01)
            // = 50 if unitSize were 0.01.
            return (int)Math.Floor(資金淨值 * 槓桿倍數 / (目前報價 * unitSize));
        }

        /// <summary>
        /// Recomputes equity as cash plus net lots at the current price; 0 keeps the last price.
        /// </summary>
        public void 更新資金淨值(decimal value = 0)
        {
            decimal unitSize = Global.unitSize;
            if (value != 0) 目前報價 = value;
            _資金淨值 = 現金部位 + 總口數 * 目前報價 * unitSize;
        }

        /// <summary>
        /// Inverse of 更新資金淨值: fixes equity and back-solves cash so that the two stay consistent.
        /// </summary>
        private void 設定資金淨值(decimal value)
        {
            decimal unitSize = Global.unitSize;
            _資金淨值 = value;
            現金部位 = _資金淨值 - 總口數 * 目前報價 * unitSize;
        }

        /// <summary>
        /// Each of "stg", "items" and "trades" is optional; a missing key leaves that part of the
        /// state as it was.
        /// </summary>
        public void LoadDocument(DocumentSnapshot doc)
        {
            Dictionary<string, object> data = doc.ToDictionary();
            if (data.ContainsKey("stg"))
                ClsUtil.LoadDocumentObject(this, data["stg"] as Dictionary<string, object>);
            if (data.ContainsKey("items"))
                LoadListStgItem(data["items"] as List<object>);
            if (data.ContainsKey("trades"))
                LoadListTradeRecord(data["trades"] as List<object>);
        }

        /// <summary>
        /// Rebuilds listStgItem from stored maps, dropping old stopped items and renumbering the
        /// rest from 1.
        /// </summary>
        private void LoadListStgItem(List<object> items)
        {
            // Keeps at least 7 days even if the setting is lower.
            int keepDays = Math.Max(7, Global.setting.keepDays);
            DateTime limit = DateTime.Now.AddDays(-keepDays);
            Type tp = Type.GetType("calbeTia.StgItem" + 策略);
            listStgItem.Clear();
            foreach (Dictionary<string, object> item in items)
            {
                StgItemBase sti = Activator.CreateInstance(tp) as StgItemBase;
                // Catches a stored type that does not derive from StgItemBase.
                if (sti == null)
                {
                    Global.AddInfo($"Failed to create type {tp}");
                    continue;
                }
                ClsUtil.LoadDocumentObject(sti, item);
                try
                {
                    if (!string.IsNullOrEmpty(sti.啟動時間))
                    {
                        // Only items that are not running, are in 停止 state and started before the
                        // limit are dropped; items without 啟動時間 are always kept.
                        if (!sti.啟動 && sti.狀態 == enum狀態.停止 && DateTime.Parse(sti.啟動時間) < limit)
                            continue;
                    }
                    sti.xStg = this;
                    // Renumbers in load order, so gaps left by dropped items close.
                    sti.編號 = listStgItem.Count + 1;
                    listStgItem.Add(sti);
                }
                catch (Exception ex)
                {
                    Global.AddInfo("LoadListStgItem: Unkown datetime format " + sti.啟動時間 + ", Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Rebuilds listTrade, dropping trades older than the keep window and renumbering the rest.
        /// </summary>
        private void LoadListTradeRecord(List<object> trades)
        {
            int keepDays = Math.Max(7, Global.setting.keepDays);
            DateTime limit = DateTime.Now.AddDays(-keepDays);
            listTrade.Clear();
            foreach (Dictionary<string, object> item in trades)
            {
                ClsTradeRecord tr = new ClsTradeRecord();
                ClsUtil.LoadDocumentObject(tr, item);
                try
                {
                    // A time that cannot be parsed throws, so that record is logged and skipped.
                    if (DateTime.Parse(tr.時間) < limit)
                        continue;
                    tr.編號 = listTrade.Count + 1;
                    listTrade.Add(tr);
                }
                catch (Exception ex)
                {
                    Global.AddInfo("LoadListTradeRecord: Unkown datetime format " + tr.時間 + ", Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes only 啟動時間 under "stg" to this worker's StgPool document.
        /// </summary>
        public async Task StoreTime()
        {
            Dictionary<string, object> stg = new Dictionary<string, object>
            {
                { "啟動時間", 啟動時間 },
            };
            var data = new Dictionary<string, object>
            {
                { "stg", stg },
            };
            FirestoreDb db = Global.firestore.db;
            string docId = Global.auth.workerId;
            DocumentReference doc = db.Collection("StgPool").Document(docId);
            await Global.firestore.StoreToDb(doc, data, 5);
        }

        /// <summary>
        /// Writes the strategy summary, every item and every trade to this worker's StgPool
        /// document, then tells the monitor to update.
        /// </summary>
        public async Task StoreItemsAndTrades()
        {
            // Decimal values are cast to double before storing.
            Dictionary<string, object> stg = new Dictionary<string, object>
            {
                { "啟動時間", 啟動時間 },
                { "資金淨值", (double)資金淨值 },
                { "目前報價", (double)目前報價 },
                { "現金部位", (double)現金部位 },
            };
            List<object> items = new List<object>();
            foreach (StgItemBase sti in listStgItem)
                items.Add(sti.getDbObject());
            List<object> trades = new List<object>();
            foreach (ClsTradeRecord tr in listTrade)
                trades.Add(tr.getDbObject());
            var data = new Dictionary<string, object>
            {
                { "stg", stg },
                { "items", items },
                { "trades", trades },
            };
            FirestoreDb db = Global.firestore.db;
            string docId = Global.auth.workerId;
            DocumentReference doc = db.Collection("StgPool").Document(docId);
            await Global.firestore.StoreToDb(doc, data, 5);
            await Global.monitor.SendStatus("update", null);
        }

        /// <summary>
        /// Converts HHMM to minutes since midnight, e.g. 930 becomes 570.
        /// </summary>
        public void AddRequiredTick(int ts)
        {
            int time = (ts / 100) * 60 + ts % 100;
            requiredTicks.Add(time);
        }

        /// <summary>
        /// Gatekeeper for every incoming quote: it drops quotes before system readiness, those
        /// whose Server equals Global.manualQuote, those outside 開始時間 to 結束時間, and repeats inside
        /// one interval.
        /// </summary>
        public void DoQuote(QuoteEntry qe)
        {
            LatestQuotePrice = qe.price;
            if (!Global.systemReady) return;
            if (Server == Global.manualQuote) return;
            // 開始時間 and 結束時間 are HHMM; both ends of the window are inclusive.
            int beginTime = (開始時間 / 100) * 60 + 開始時間 % 100;
            int endTime = (結束時間 / 100) * 60 + 結束時間 % 100;
            int time = qe.timestamp.Hour * 60 + qe.timestamp.Minute;
            if (time < beginTime || time > endTime) return;
            // Interval index counted from the window start, e.g. with 報價間隔 60 and offset 0,
            // 10:05:30 gives (36300 + 30) / 60 = 605, so later quotes in that minute are skipped.
            int tick = (time * 60 + qe.timestamp.Second - 報價偏移 - beginTime * 60) / 報價間隔;
            // A required minute bypasses the interval check once; otherwise a repeated interval
            // returns here.
            DateTime xt = qe.timestamp - TimeSpan.FromSeconds((double)requiredOffset);
            int dtime = xt.Hour * 60 + xt.Minute;
            if (requiredTicks.Contains(dtime) && _lastRequired != dtime)
            {
                _lastRequired = dtime;
            }
            else if (_lastTick == tick) return;
            _lastTick = tick;

            // Dividing by one keeps the value; decimal division picks the smallest scale, so
            // trailing zeros drop before logging.
            qe.price /= 1.00000000m;
            Global.AddInfo($"({qe.timestamp:yyyy/MM/dd HH:mm:ss}) {qe.symbol}={qe.price}");
            try
            {
                // Blocks until the strategy's async handler finishes; its exceptions are logged
                // and not rethrown.
                ExecQuote(qe).Wait();
            }
            catch (Exception ex)
            {
                Global.AddInfo("ExecQuote exception: " + ex.Message);
            }
        }
        /// <summary>
        /// Prefixes the message with the item number.
        /// </summary>
        public static void AddStgInfo(StgItemBase sti, string msg)
        {
            Global.AddInfo($"[{sti.編號}] {msg}");
        }

        /// <summary>
        /// Subclasses return true to have a take-profit limit order placed after each entry.
        /// </summary>
        public virtual bool IsLimitEnabled()
        {
            return false;
        }

        /// <summary>
        /// Base strategy ignores order updates; subclasses that place limit orders handle them.
        /// </summary>
        public virtual void ApplyOrderUpdate(long orderId, string state, decimal price, decimal partial_filled)
        {
        }
    }
}
