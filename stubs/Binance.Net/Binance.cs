// Stand-in for Binance.Net and CryptoExchange.Net (not served by NuGet here): only the members ftxWorker calls,
// the USD-futures aggregated-trade websocket stream. BINANCE_URL (such as ws://localhost:8090) replaces wss://fstream.binance.com.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Binance.Net.Objects.Models.Spot.Socket;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Sockets;

namespace CryptoExchange.Net.Objects
{
    public class Error
    {
        public string Message { get; }

        public Error(string message)
        {
            Message = message;
        }
    }

    public class CallResult
    {
        public Error Error { get; }
        public bool Success => Error == null;

        public CallResult(Error error)
        {
            Error = error;
        }
    }
}

namespace CryptoExchange.Net.Sockets
{
    public class DataEvent<T>
    {
        public T Data { get; }

        public DataEvent(T data)
        {
            Data = data;
        }
    }
}

namespace Binance.Net.Objects.Models.Spot.Socket
{
    public class BinanceStreamAggregatedTrade
    {
        public string Symbol { get; set; }
        public decimal Price { get; set; }
        public DateTime TradeTime { get; set; }
    }
}

namespace Binance.Net.Clients
{
    public class BinanceSocketClient : IDisposable
    {
        public UsdFuturesStreams UsdFuturesStreams { get; } = new UsdFuturesStreams();

        public async Task UnsubscribeAllAsync()
        {
            await UsdFuturesStreams.CloseAllAsync();
        }

        public void Dispose()
        {
            UsdFuturesStreams.CloseAllAsync().Wait();
        }
    }

    public class UsdFuturesStreams
    {
        private readonly List<ClientWebSocket> _sockets = new List<ClientWebSocket>();

        /// <summary>
        /// Unlike Binance.Net, which returns a CallResult carrying an UpdateSubscription, this
        /// gives a bare CallResult, and a failed connect becomes an Error holding only the
        /// exception message.
        /// </summary>
        public async Task<CallResult> SubscribeToAggregatedTradeUpdatesAsync(string symbol, Action<DataEvent<BinanceStreamAggregatedTrade>> onMessage)
        {
            string url = Environment.GetEnvironmentVariable("BINANCE_URL");
            if (string.IsNullOrEmpty(url))
                url = "wss://fstream.binance.com";
            ClientWebSocket ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(new Uri($"{url.TrimEnd('/')}/ws/{symbol.ToLower()}@aggTrade"), CancellationToken.None);
            }
            catch (Exception ex)
            {
                return new CallResult(new Error(ex.Message));
            }
            lock (_sockets)
                _sockets.Add(ws);
            _ = Task.Run(() => Stubs.WebSocketText.Receive(ws, msg => Dispatch(msg, onMessage)));
            return new CallResult(null);
        }

        internal async Task CloseAllAsync()
        {
            List<ClientWebSocket> sockets;
            lock (_sockets)
            {
                sockets = new List<ClientWebSocket>(_sockets);
                _sockets.Clear();
            }
            foreach (ClientWebSocket ws in sockets)
            {
                if (ws.State == WebSocketState.Open)
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }

        // {"e":"aggTrade","s":"BTCUSDT","p":"0.001","q":"100","T":123456785,...}
        private static void Dispatch(string msg, Action<DataEvent<BinanceStreamAggregatedTrade>> onMessage)
        {
            using JsonDocument json = JsonDocument.Parse(msg);
            JsonElement e = json.RootElement;
            // Only symbol, price and trade time are filled, while Binance.Net's trade object also
            // carries quantity, trade ids and the buyer-is-maker flag.
            onMessage(new DataEvent<BinanceStreamAggregatedTrade>(new BinanceStreamAggregatedTrade
            {
                Symbol = e.GetProperty("s").GetString(),
                Price = decimal.Parse(e.GetProperty("p").GetString(), CultureInfo.InvariantCulture),
                TradeTime = DateTimeOffset.FromUnixTimeMilliseconds(e.GetProperty("T").GetInt64()).UtcDateTime
            }));
        }
    }
}
