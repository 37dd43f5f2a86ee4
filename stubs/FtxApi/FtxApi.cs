// Stand-in for the FtxApi client library (not served by NuGet here): only the members ftxWorker calls.
// REST and websocket as FTX's API names them; FTX_URL (such as http://localhost:8090) replaces https://ftx.com.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FtxApi.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FtxApi.Enums
{
    public enum SideType { Buy, Sell }
    public enum OrderType { Market, Limit }
}

namespace FtxApi
{
    public class Client
    {
        public string ApiKey { get; }
        public string ApiSecret { get; }

        public Client(string apiKey, string apiSecret)
        {
            ApiKey = apiKey;
            ApiSecret = apiSecret;
        }

        internal static string Url(string ftxUrl)
        {
            string url = Environment.GetEnvironmentVariable("FTX_URL");
            if (string.IsNullOrEmpty(url))
                return ftxUrl;
            Uri ftx = new Uri(ftxUrl);
            UriBuilder local = new UriBuilder(url) { Path = ftx.AbsolutePath };
            if (ftx.Scheme == "wss")
                local.Scheme = "ws";
            return local.Uri.ToString();
        }
    }

    public class FtxBalance
    {
        public string coin { get; set; }
        public decimal total { get; set; }
    }

    public class FtxPosition
    {
        public string future { get; set; }
        public string side { get; set; }
        public decimal size { get; set; }
    }

    public class FtxOrder
    {
        public long id { get; set; }
    }

    public class FtxOrderEvt
    {
        public long id { get; set; }
        public string market { get; set; }
        public string type { get; set; }
        public string side { get; set; }
        public decimal? price { get; set; }
        public decimal size { get; set; }
        public string status { get; set; }
        public decimal filledSize { get; set; }
        public decimal remainingSize { get; set; }
        public decimal? avgFillPrice { get; set; }
    }

    public class FtxTicker
    {
        public string Instrument { get; set; }
        public DateTime Time { get; set; }
        public decimal LastPrice { get; set; }
    }

    public class FtxRestApi
    {
        private readonly Client _client;
        private readonly HttpClient _http = new HttpClient();
        private readonly string _url = Client.Url("https://ftx.com/");

        public FtxRestApi(Client client)
        {
            _client = client;
        }

        public async Task<T> GetBalancesAsync<T>()
        {
            return (await CallAsync(HttpMethod.Get, "/api/wallet/balances", null)).ToObject<T>();
        }

        public async Task<T> GetPositionsAsync<T>()
        {
            return (await CallAsync(HttpMethod.Get, "/api/positions", null)).ToObject<T>();
        }

        public async Task<T> PlaceOrderAsync<T>(string instrument, SideType side, decimal price, OrderType orderType, decimal amount, bool reduceOnly = false, bool ioc = false)
        {
            var body = new
            {
                market = instrument,
                side = side.ToString().ToLower(),
                price = orderType == OrderType.Market ? (decimal?)null : price,
                type = orderType.ToString().ToLower(),
                size = amount,
                reduceOnly,
                ioc
            };
            return (await CallAsync(HttpMethod.Post, "/api/orders", JsonConvert.SerializeObject(body))).ToObject<T>();
        }

        public async Task<object> CancelOrderAsync(string id)
        {
            return await CallAsync(HttpMethod.Delete, "/api/orders/" + id, null);
        }

        // Signed as FTX asks: HMAC-SHA256 of timestamp + method + path + body.
        private async Task<JToken> CallAsync(HttpMethod method, string path, string body)
        {
            string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            using HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_client.ApiSecret ?? ""));
            byte[] sign = hmac.ComputeHash(Encoding.UTF8.GetBytes(ts + method.Method + path + body));

            HttpRequestMessage request = new HttpRequestMessage(method, new Uri(new Uri(_url), path));
            request.Headers.Add("FTX-KEY", _client.ApiKey);
            request.Headers.Add("FTX-TS", ts);
            request.Headers.Add("FTX-SIGN", Convert.ToHexString(sign).ToLower());
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await _http.SendAsync(request);
            JObject json = JObject.Parse(await response.Content.ReadAsStringAsync());
            if (!(bool)json["success"])
                throw new Exception((string)json["error"]);
            return json["result"];
        }
    }

    public static class FtxWebSockerRequestGenerator
    {
        public static string GetSubscribeRequest(string channel, string instrument)
        {
            return JsonConvert.SerializeObject(new { op = "subscribe", channel, market = instrument });
        }

        public static string GetPingRequest()
        {
            return "{\"op\":\"ping\"}";
        }
    }

    public class FtxWebSocketApi
    {
        private readonly string _url;
        private readonly object _sendLock = new object();
        private ClientWebSocket _ws;

        public Action OnWebSocketConnect { get; set; }

        public FtxWebSocketApi(string url)
        {
            _url = Client.Url(url);
        }

        public async Task Connect(Action<FtxTicker> tickerHandler, Action<FtxOrderEvt> orderHandler, Action<string> defaultHandler)
        {
            ClientWebSocket ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri(_url), CancellationToken.None);
            _ws = ws;
            OnWebSocketConnect?.Invoke();
            _ = Task.Run(() => Stubs.WebSocketText.Receive(ws, msg => Dispatch(msg, tickerHandler, orderHandler, defaultHandler)));
        }

        public void SendCommand(string command)
        {
            lock (_sendLock)
            {
                _ws.SendAsync(Encoding.UTF8.GetBytes(command), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public async Task Stop()
        {
            ClientWebSocket ws = _ws;
            _ws = null;
            if (ws != null && ws.State == WebSocketState.Open)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        private static void Dispatch(string msg, Action<FtxTicker> tickerHandler, Action<FtxOrderEvt> orderHandler, Action<string> defaultHandler)
        {
            JObject json = JObject.Parse(msg);
            string type = (string)json["type"];
            string channel = (string)json["channel"];
            if (type == "pong")
            {
                tickerHandler?.Invoke(null);
            }
            else if (type == "update" && channel == "trades")
            {
                foreach (JToken trade in json["data"])
                {
                    tickerHandler?.Invoke(new FtxTicker
                    {
                        Instrument = (string)json["market"],
                        Time = DateTimeOffset.Parse((string)trade["time"]).UtcDateTime,
                        LastPrice = (decimal)trade["price"]
                    });
                }
            }
            else if (type == "update" && channel == "orders")
            {
                orderHandler?.Invoke(json["data"].ToObject<FtxOrderEvt>());
            }
            else
            {
                defaultHandler?.Invoke(msg);
            }
        }
    }
}
