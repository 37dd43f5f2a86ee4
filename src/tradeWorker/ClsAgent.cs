/*
 * Owns the worker's single broker connection and keeps it healthy. DoLogin builds a ClsBrokerFtx
 * from the account and keeps it only if the broker's own login succeeds, then starts a 5-second
 * timer loop. DoLogout stops that timer and drops the broker, so IsLogin just reports whether a
 * broker is held. Each tick advances the broker's timeoutCount, which quote handling resets, and
 * every 60th tick sends a keep-alive. A stalled feed, or reaching the daily restart time, forces a
 * logout followed by a fresh login. Order calls go to the broker, and an empty id means nothing
 * was sent.
 */
using System;
using System.Threading.Tasks;

namespace calbeTia
{
    public class ClsAgent
    {
        protected ClsBroker _broker = null;
        private object? _localTimer;
        private int aliveCount = 0;
        static bool _duringRestart = false;

        public ClsAgent()
        {
            _broker = null;
        }
        public bool IsLogin { get { return _broker != null; } }

        /// <summary>
        /// Does nothing when already logged in, so calling it twice never opens a second broker.
        /// Both API Key and Secret must be non-empty before anything is created.
        /// </summary>
        public async Task DoLogin(ClsAccount account)
        {
            if (_broker != null) return;
            if (string.IsNullOrEmpty(account.APIKey) || string.IsNullOrEmpty(account.Secret))
            {
                Global.Error("API Key must be set first.");
                return;
            }

            // The third argument picks Binance for quotes only when Broker is exactly
            // "ftx_binance"; any other value uses the FTX websocket.
            _broker = new ClsBrokerFtx(this, account, account.Broker == "ftx_binance");

            bool login = await _broker.DoLogin();
            if (!login)
            {
                // Dropping the failed broker keeps IsLogin false and leaves a later DoLogin free
                // to try again.
                _broker = null;
                return;
            }

            // Not awaited, because StartTimer loops until stopped.
            _ = Global.agent.StartTimer();
        }
        public async Task DoLogout()
        {
            if (_broker == null) return;
            // The timer is stopped before the broker logs out, so no tick can run IncTimeout
            // against a broker that is being torn down.
            Global.agent.StopTimer();
            await _broker.DoLogout();
            _broker = null;
        }
        public async Task DoKeepAlive()
        {
            _broker?.DoKeepAlive();
            await Task.Delay(0);
        }
        /// <summary>
        /// Each start creates a fresh token object in _localTimer. A loop runs only while
        /// _localTimer still holds its own token, so StopTimer (which sets null) ends it after the
        /// current tick. A StartTimer made after a stop then runs its own loop without the old one
        /// continuing. A call made while a timer is already running returns at once.
        /// </summary>
        public async Task StartTimer()
        {
            if (_localTimer == null)
            {
                Global.AddInfo("Start watching timer.");
                object timer = _localTimer = new object();

                try {
                    while (_localTimer == timer)
                    {
                        await Task.Delay(5000);
                        await DoTimerTick();
                    }
                } catch (Exception ex) {
                    Global.AddInfo("Timer exception: " + ex.Message);
                }
            }
        }
        public void StopTimer()
        {
            if (_localTimer != null)
            {
                Global.AddInfo("Stop watching timer.");
                _localTimer = null;
            }
        }
        private async Task DoTimerTick()
        {
            await IncTimeout();
            // With 5-second ticks, the counter wraps to 0 on every 60th tick, giving a keep-alive
            // about every 300 seconds.
            aliveCount = (aliveCount + 1) % 60;
            if (aliveCount == 0)
            {
                await DoKeepAlive();
            }
        }

        public async Task IncTimeout()
        {
            if (_broker == null) return;
            try {
                // Compares times of day only, so the restart fires once per day. It fires when the
                // current time is within 6 seconds either side of Global.restartTime.
                double diff = (DateTime.Now.TimeOfDay - Global.restartTime).TotalSeconds;
                if (Math.Abs(diff) < 6)
                {
                    if (!_duringRestart)
                    {
                        // The 12-second window always holds at least two 5-second ticks. This
                        // static flag lets only the first of them restart, and the else branch
                        // clears it once the window has passed.
                        _duringRestart = true;
                        Global.AddInfo("RESTART and login again...");
                        await DoLogout();
                        await Task.Delay(2000);
                        Global.workStrategy.Start();
                        await DoLogin(Global.account);
                    }
                }
                else
                {
                    _duringRestart = false;
                    // The broker resets this count to 0 on every quote, so it measures consecutive
                    // ticks with no quote.
                    _broker.timeoutCount++;
                    int qt = _broker.timeoutCount;
                    // Twenty quiet ticks of 5 seconds each means about 100 seconds with no quote.
                    // The message then reads "Over 100 seconds ...", and the count restarts before
                    // the reconnect.
                    if (qt >= 20)
                    {
                        _broker.timeoutCount = 0;
                        String msg = $"Over {qt*5} seconds ...";
                        Global.AddInfo(msg);
                        await Global.monitor.SendMessage(msg);
                        await ClsUtil.TeleString(msg);
                        await DoLogout();
                        await Task.Delay(2000);
                        await DoLogin(Global.account);
                        // DoLogin leaves _broker null when login fails, so this reports the
                        // outcome of the reconnect.
                        msg = (_broker != null)? "Reconnected.": "Failed to connect.";
                        Global.AddInfo(msg);
                        await Global.monitor.SendMessage(msg);
                        await ClsUtil.TeleString(msg);
                    }
                }
            } catch (Exception ex) {
                Global.AddInfo("IncTimeout exception: " + ex.Message);
            }
        }
        
        public async Task<string> DoMarketOrder(ClsOrder order)
        {
            string orderId = "";
            // A zero quantity or a missing broker returns "" without calling the broker, so
            // callers must treat an empty id as "no order placed".
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoMarketOrder(order);
            }
            return orderId;
        }
        public async Task<string> DoLimitOrder(ClsOrder order)
        {
            string orderId = "";
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoLimitOrder(order);
            }
            return orderId;
        }

        public async Task DoCancelOrder(string symbol, string orderId)
        {
            // An empty id is skipped, which makes it harmless to pass the "" returned by a failed
            // order.
            if (!string.IsNullOrEmpty(orderId) && _broker != null)
            {
                await _broker.DoCancelOrder(symbol, orderId);
            }
        }

        // 交易回報
        public async Task DoSaveTradeRecord(string fileName)
        {
            if (_broker != null) await _broker.DoSaveTradeRecord(fileName);
        }

        public bool IsTradeCoin(string coin)
        {
            return Global.tradeCoin == coin;
        }
        public bool IsWorkSymbol(string symbol)
        {
            // 交易幣別=TradeCoin，支援報價幣別=BaseCoin
            // 產品名稱=交易幣別+支援報價幣別(如BTCUSDT)
            int n = symbol.Length;
            // The symbol must be at least 4 characters long. For example, "BTCUSDT" with BaseCoin
            // "USDT" has n=7: its last four characters match, and "BTC" is then checked against
            // Global.tradeCoin.
            if (symbol.Substring(n-4) != Global.account.BaseCoin)
                return false;

            return IsTradeCoin(symbol.Substring(0, n-4));
        }
    }
}
