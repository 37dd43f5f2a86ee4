/*
 * Connects to FTX for account data and order placement, with quotes taken from either the FTX
 * websocket or Binance USD futures aggregated trades. The constructor picks the quote source once:
 * with Binance, only a BinanceSocketClient is created; otherwise only the FTX websocket, which
 * also delivers order events. DoLogin subscribes to the feed for Global.tradeCoin and logs
 * balances and positions, retrying the whole sequence several times before exiting the process.
 * Quote and order callbacks feed the strategy through the base class lock. Market and limit orders
 * always go to the "<coin>-PERP" FTX market and retry only on rate-limit errors.
 */
using Binance.Net.Clients;
using Binance.Net.Objects.Models.Spot.Socket;
using CryptoExchange.Net.Sockets;
using FtxApi;
using FtxApi.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.Json;

namespace calbeTia
{
    public class ClsBrokerFtx : ClsBroker
    {
        private Client _client;
        private FtxRestApi _api;
        /// <summary>
        /// Fixed for the life of the broker; subscribe, keep-alive and unsubscribe all branch on
        /// it.
        /// </summary>
        private bool _useBinance;
        private FtxWebSocketApi _wsApi = null;
        private BinanceSocketClient _socketClient = null;
        /// <summary>
        /// Set by any ticker callback or "subscribed" message. The subscribe loop polls it to know
        /// registration succeeded, and keep-alive pings only while it is true.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Shared with DoLoginKern, which uses it to word its retry message.
        /// </summary>
        private int _retried = 0;

        public ClsBrokerFtx(ClsAgent agent, ClsAccount account, bool use_binance) : base(agent, account)
        {
            _client = new Client(account.APIKey, account.Secret);
            _api = new FtxRestApi(_client);
            _useBinance = use_binance;
            if (_useBinance)
            {
                _socketClient = new BinanceSocketClient();
            }
            else
            {
                _wsApi = new FtxWebSocketApi("wss://ftx.com/ws/");
            }
        }
        public void AddServerInfo(string msg)
        {
            Global.AddInfo(msg);
        }

        public override async Task<bool> DoLogin()
        {
            bool succ = false;

            _retried = 0;
            // At most 5 attempts. Every attempt after the first waits a random 15 to 20 seconds,
            // so the worst case is about 60 to 80 seconds of waiting plus the attempts themselves.
            while (!succ && _retried < 5)
            {
                if (_retried > 0)
                {
                    double waitSec = new Random().NextDouble() * 5 + 15;
                    AddServerInfo("Wait " + waitSec.ToString("0.000") + " seconds to retry login again.");
                    await Task.Delay((int)(1000 * waitSec));
                }
                succ = await DoLoginKern();
                if (!succ) _retried++;
            }

            if (!succ)
            {
                Global.AddInfo("Failed to login for 5 times. Exit it.");
                // Failing all attempts ends the process rather than returning false. The return
                // false below is only reached if ProgramExit itself returns.
                Program.ProgramExit(-1);
            }
            return succ;
        }

        private async Task<bool> DoLoginKern()
        {
            if (_retried > 0)
            {
                String xtimes = "second";
                // _retried counts failures so far, so the wording names the coming attempt: 1
                // gives "second", 2 gives "third", and 3 gives "4th".
                switch (_retried)
                {
                    case 1: xtimes = "second"; break;
                    case 2: xtimes = "third"; break;
                    default:
                        xtimes = $"{_retried+1}th"; // 第幾次
                        break;
                }
                AddServerInfo("Retry login for " + xtimes + " time.");
            }

            try
            {
                // A subscribe failure throws into the catch below and counts as a failed login
                // attempt.
                await DoSubscribeProducts();

                // PrintFtxInfo catches its own errors, so an account query failure never fails the
                // login.
                await PrintFtxInfo();

                AddServerInfo("LOGIN successfully.");
            }
            catch (Exception ex)
            {
                AddServerInfo("LOGIN failed. Exception: " + ex.Message);
                return false;
            }
            return true;
        }

        public override async Task DoLogout()
        {
            // Only the quote and order streams are torn down. ClsAgent discards this broker after
            // logout, so a new login builds a fresh one.
            await DoUnsubscribeProducts();
            AddServerInfo("LOGOUT successfully.");
        }

        public override void DoKeepAlive()
        {
            // Only the FTX websocket gets a ping, and only once it has connected. The Binance
            // stream needs no keep-alive here.
            if (_useBinance)
            {
                // 啥事都不用做
            }
            else
            {
                // 送心跳給 FTX
                if (_wsApi != null && _connected)
                {
                    _wsApi.SendCommand(FtxWebSockerRequestGenerator.GetPingRequest());
                    Global.AddInfo("ping");
                }
            }
        }

        #region FTX Broker's API
        private async Task PrintFtxInfo()
        {
            Global.AddInfo("FTX: ");
            try
            {
                var balances = await _api.GetBalancesAsync<IEnumerable<FtxBalance>>();
                Global.AddInfo("  Balances: ");
                foreach (var balance in balances)
                {
                    AddServerInfo($"    {balance.coin} = {balance.total}");
                }

                Global.AddInfo("  Positions: ");
                var positions = await _api.GetPositionsAsync<IEnumerable<FtxPosition>>();
                foreach (var position in positions)
                {
                    AddServerInfo($"    {position.future} = ({position.side}) {position.size}");
                }
            }
            catch (Exception ex)
            {
                Global.AddInfo("PrintFtxInfo failed. Exception: " + ex.Message);
            }
        }

        public async Task<IEnumerable<FtxBalance>> apiBalance()
        {
            try
            {
                return await _api.GetBalancesAsync<IEnumerable<FtxBalance>>();
            }
            catch (Exception ex)
            {
                Global.AddInfo("API GetAccountBalance failed. Exception: " + ex.Message);
                throw;
            }
        }

        public async Task<IEnumerable<FtxPosition>> apiAccountPosition()
        {
            try
            {
                return await _api.GetPositionsAsync<IEnumerable<FtxPosition>>();
            }
            catch (Exception ex)
            {
                Global.AddInfo("API GetAccountPositions failed. Exception: " + ex.Message);
                throw;
            }
        }
        #endregion FTX Broker's API

        #region UpdateSubscription Data
        /// <summary>
        /// Binance aggregated trades give symbol, trade time and price directly, so each one
        /// becomes one quote.
        /// </summary>
        private void AggregateTradeHandler(DataEvent<BinanceStreamAggregatedTrade> data)
        {
            QuoteEntry qe = new QuoteEntry();
            qe.symbol = data.Data.Symbol;
            qe.timestamp = data.Data.TradeTime;
            qe.price = data.Data.Price;

            執行報價(qe);
        }

        private void tickerHandler(FtxTicker ticker)
        {
            // Any callback, including a pong, proves the socket is alive. That is why the flag is
            // set before the readiness check.
            _connected = true;
            if (!Global.systemReady) return;
            // A null ticker is how the pong reply to DoKeepAlive's ping arrives here.
            if (ticker == null)
            {
                Global.AddInfo("pong");
            }
            else
            {
                QuoteEntry qe = new QuoteEntry();
                qe.symbol = ticker.Instrument;
                // FTX time is converted to UTC, so quotes from both sources carry comparable
                // timestamps.
                qe.timestamp = ticker.Time.ToUniversalTime();
                qe.price = (decimal)ticker.LastPrice;

                執行報價(qe);
            }
        }

        private void orderHandler(FtxOrderEvt order)
        {
            // Only limit order updates reach the strategy, and the initial "new" acknowledgement
            // is skipped. Market order fills are not reported through this path.
            if (order.type != "limit")
                return;
            if (order.status == "new")
                return;
            long oid = order.id;
            String status = order.status;
            Global.AddInfo("=== " + status + " ===");
            Global.AddInfo("  type = " + order.type);
            Global.AddInfo($"  orderId = {oid}");
            // A closed order that filled less than its size is dropped without telling the
            // strategy.
            if (status == "closed" && order.filledSize < order.size)
            {
                return;
            }
            lock (_lock執行報價)
            {
                try
                {
                    // A missing average fill price is reported as 0.
                    decimal filledPrice = order.avgFillPrice ?? 0;
                    decimal filledSize = order.filledSize;
                    Global.AddInfo("  bs = " + order.side);
                    Global.AddInfo($"  price = {order.price}");
                    Global.AddInfo($"  origQty = {order.size}");
                    Global.AddInfo($"  filledPrice = {filledPrice}");
                    Global.AddInfo($"  filledQty = {filledSize}");
                    Global.AddInfo("  symbol = " + order.market);
                    Global.AddInfo($"  orderId = {order.id}");
                    Global.AddInfo($"  remainingSize = {order.remainingSize}");
                    // Any status that is not "closed" and got past the filters above is reported
                    // as a partial fill.
                    String stat = (status == "closed") ? "FILLED" : "PARTIALLY_FILLED";
                    // Runs under the same lock as quote handling, so the strategy never applies a
                    // fill in the middle of processing a quote.
                    Global.workStrategy.ApplyOrderUpdate(oid, stat, filledPrice, filledSize);
                }
                catch (Exception ex)
                {
                    Global.AddInfo("OrderUpdateHandler exception: " + ex.Message);
                }
            }
        }

        private void defaultHandler(string msg)
        {
            Global.AddInfo(msg);
            // Any server message containing "subscribed" counts as a successful registration.
            if (msg.Contains("subscribed"))
                _connected = true;
        }
        #endregion UpdateSubscription

        private async Task DoSubscribeProducts()
        {
            if (_useBinance)
            {
                await DoSubscribeBinanceProducts();
            }
            else
            {
                await DoSubscribeFTXProducts();
            }
        }

        private async Task DoSubscribeFTXProducts()
        {
            String coin = Global.tradeCoin;
            // FTX perpetual market name, e.g. "BTC-PERP" when tradeCoin is "BTC".
            String ins = $"{coin}-PERP";
            _connected = false;
            int retry = 0;
            int wait;
            // Up to 30 connection attempts. Each one waits up to 30 × 100 ms = 3 seconds for
            // _connected, so the worst case is roughly 90 seconds plus connect and stop time.
            while (!_connected && retry<30)
            {
                // Reassigned before every connect, so each new socket sends its own "trades"
                // subscription for the market as soon as it opens.
                _wsApi.OnWebSocketConnect = () =>
                {
                    AddServerInfo($"Register {ins}.");
                    _wsApi.SendCommand(FtxWebSockerRequestGenerator.GetSubscribeRequest("trades", ins));
                };
                await _wsApi.Connect(tickerHandler, orderHandler, defaultHandler);
                wait = 0;
                while (!_connected && wait < 30)
                {
                    await Task.Delay(100);
                    wait ++;
                }
                if (!_connected)
                {
                    retry++;
                    Global.AddInfo($"Retry to register {ins}, retry={retry}");
                    // The socket is stopped before the next attempt, so each retry starts from a
                    // fresh connection.
                    await _wsApi.Stop();
                    await Task.Delay(100);
                    _connected = false;
                }
            }
            if (_connected)
            {
                AddServerInfo($"{ins} is registered.");
            }
            else
            {
                // The exception makes DoLoginKern count the attempt as failed.
                throw new Exception($"failed to register {ins}.");
            }
        }

        public void ValidateInfo(bool succ, CryptoExchange.Net.Objects.Error err)
        {
            if (!succ)
            {
                StackTrace stackTrace = new StackTrace();
                // Frame 1 is the method that called ValidateInfo. Its name is put into the message
                // so the failing call can be identified in the log.
                StackFrame stackFrame = stackTrace.GetFrame(1);
                MethodBase method = stackFrame.GetMethod();

                String errmsg = (err == null) ? "" : err.Message;
                throw new Exception($"{method} Exception: {errmsg}");
            }
        }
        private async Task DoSubscribeBinanceProducts()
        {
            AddServerInfo("BaseCoin = " + Global.account.BaseCoin);
            // The Binance futures symbol is always tradeCoin plus "USDT", e.g. "BTCUSDT", whatever
            // BaseCoin holds. BaseCoin is only logged.
            string symbol = Global.tradeCoin + "USDT";
            var info = await _socketClient.UsdFuturesStreams.SubscribeToAggregatedTradeUpdatesAsync(symbol, AggregateTradeHandler);
            // A failed subscription throws here, which DoLoginKern treats as a failed login
            // attempt.
            ValidateInfo(info.Success, info.Error);
            AddServerInfo($"Binance {symbol} is registered.");
        }

        private async Task DoUnsubscribeProducts()
        {
            if (_useBinance)
            {
                int retry = 0;
                // Up to 5 attempts, with 1001 ms between the first four failures. On success the
                // client is disposed and set to null, which ends the loop. After the fifth failure
                // the loop breaks and the client is left in place.
                while (_socketClient != null)
                {
                    try
                    {
                        await _socketClient.UnsubscribeAllAsync();
                        _socketClient.Dispose();
                        _socketClient = null;
                        AddServerInfo("All symbols are unregistered.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        retry++;
                        String errmsg = "DoUnsubscribeProducts exeception: " + ex.Message;
                        if (retry < 5)
                        {
                            errmsg += $" -- retry ${retry}";
                            AddServerInfo(errmsg);
                            _ = Global.monitor.SendMessage(errmsg);
                            await Task.Delay(1001);
                        }
                        else
                        {
                            AddServerInfo(errmsg);
                            _ = Global.monitor.SendMessage(errmsg);
                            _ = ClsUtil.TeleString(errmsg);
                            break;
                        }
                    }
                }
            }
            else
            {
                try
                {
                    // Cleared before stopping, so keep-alive stops pinging even if Stop throws.
                    // Errors here are only logged and logout still completes.
                    _connected = false;
                    await _wsApi.Stop();
                    AddServerInfo("All symbols are unregistered.");
                }
                catch (Exception ex)
                {
                    AddServerInfo("DoUnsubscribeProducts exeception: " + ex.Message);
                }
            }
        }

        public override async Task<string> DoMarketOrder(ClsOrder order)
        {
            // The sign of qty picks the side and its absolute value is the size. For example, -0.5
            // sends a 0.5 sell, and 0 sends nothing.
            if (order.qty == 0) return "";
            string symbol = $"{order.coin}-PERP";
            SideType bs = (0 < order.qty) ? SideType.Buy : SideType.Sell;
            decimal qty = Math.Abs(order.qty);
            try
            {
                int retried = 0;
                while (true)
                {
                    try
                    {
                        // The price argument is 0 for a market order.
                        var orderinfo = await _api.PlaceOrderAsync<FtxOrder>(symbol, bs, 0, OrderType.Market, qty, false, false);
                        AddServerInfo($"Order status: {orderinfo.id}");
                        return orderinfo.id.ToString();
                    }
                    catch (Exception ex) 
                    {
                        // Only errors whose message contains "per 200ms" are retried, every 200 ms
                        // and at most 49 times, giving 50 attempts in all. Any other error, or
                        // running out of retries, reaches the outer catch.
                        if (ex.Message.Contains("per 200ms"))
                        {
                            // retry again
                            retried++;
                            if (retried < 50)
                            {
                                await Global.monitor.SendMessage($"DoMarketOrder retry {retried}. {ex.Message}");
                                await Task.Delay(200);
                                continue;
                            }
                        }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                String errmsg = "DoMarketOrder exception: " + ex.Message;
                AddServerInfo(errmsg);
                _ = Global.monitor.SendMessage(errmsg);
                _ = ClsUtil.TeleString(errmsg);
                // Failures are reported to the monitor and chat, and the caller receives ""
                // instead of an exception, the same result as a skipped order.
                return "";
            }
        }

        public override async Task<string> DoLimitOrder(ClsOrder order)
        {
            if (order.qty == 0) return "";
            string symbol = $"{order.coin}-PERP";
            SideType bs = (0 < order.qty) ? SideType.Buy : SideType.Sell;
            decimal qty = Math.Abs(order.qty);
            try
            {
                int retried = 0;
                while (true)
                {
                    try
                    {                    
                        var orderinfo = await _api.PlaceOrderAsync<FtxOrder>(symbol, bs, order.price, OrderType.Limit, qty, false, false);
                        return orderinfo.id.ToString();
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("per 200ms"))
                        {
                            // retry again
                            retried++;
                            // Limit orders allow at most 14 retries, giving 15 attempts, before
                            // giving up. Otherwise the retry and reporting follow DoMarketOrder.
                            if (retried < 15)
                            {
                                await Global.monitor.SendMessage($"DoLimitOrder retry {retried}. {ex.Message}");
                                await Task.Delay(200);
                                continue;
                            }
                        }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                String errmsg = "DoLimitOrder exception: " + ex.Message;
                AddServerInfo(errmsg);
                _ = Global.monitor.SendMessage(errmsg);
                _ = ClsUtil.TeleString(errmsg);
                return "";
            }
        }
        public override async Task DoCancelOrder(string symbol, string orderId)
        {
            try
            {
                // FTX cancels by order id alone; the symbol argument is not used.
                await _api.CancelOrderAsync(orderId);
            }
            catch (Exception ex)
            {
                String errmsg = "DoCancelOrder exception: " + ex.Message;
                AddServerInfo(errmsg);
                // Unlike placing an order, a cancel failure is rethrown, so the caller of
                // ClsAgent.DoCancelOrder sees the exception.
                throw;
            }
        }
    }
}
