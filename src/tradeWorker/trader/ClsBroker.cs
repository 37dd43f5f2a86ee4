/*
 * Base broker that every quote feed reports into. The virtual login, order and record methods
 * default to doing nothing and returning an empty order id. 執行報價 resets the timeoutCount watched
 * by ClsAgent and passes each quote to the working strategy under _lock執行報價, the same lock
 * subclasses use when applying order updates.
 */
using Binance.Net.Objects.Models.Spot.Socket;
using CryptoExchange.Net.Sockets;
using FtxApi;
using FtxApi.Enums;
using System;
using System.Threading.Tasks;

namespace calbeTia
{
    public class ClsBroker
    {
        protected ClsAgent _agent;
        protected ClsAccount _account;
        /// <summary>
        /// Incremented by ClsAgent every 5-second tick and reset to 0 by each quote; 20 in a row
        /// triggers a reconnect.
        /// </summary>
        public int timeoutCount;
        protected object _lock執行報價 = new object();

        public ClsBroker(ClsAgent agent, ClsAccount account)
        {
            _agent = agent;
            _account = account;
            timeoutCount = 0;
        }

        public virtual async Task<bool> DoLogin()
        {
            await Task.Delay(0);
            return true;
        }
        public virtual async Task DoLogout()
        {
            await Task.Delay(0);
        }
        public virtual void DoKeepAlive()
        {
        }
        public virtual void 執行報價(QuoteEntry qe)
        {
            // Reset before taking the lock, so a quote counts as activity even while the strategy
            // is still busy with an earlier one.
            timeoutCount = 0;
            // Serializes strategy work, so quotes arriving on several socket threads, and order
            // updates, never run the strategy at the same time.
            lock (_lock執行報價)
            {
                Global.workStrategy?.DoQuote(qe);
            }
        }

        public virtual async Task<string> DoMarketOrder(ClsOrder order)
        {
            await Task.Delay(0);
            return "";
        }

        public virtual async Task<string> DoLimitOrder(ClsOrder order)
        {
            await Task.Delay(0);
            return "";
        }

        public virtual async Task DoCancelOrder(string symbol, string orderId)
        {
            await Task.Delay(0);
        }

        public virtual async Task DoRawMarketOrder(string symbol, decimal size)
        {
            // 直接下單
            await Task.Delay(0);
        }

        public virtual async Task DoSaveTradeRecord(string fileName)
        {
            await Task.Delay(0);
        }
    }
}
