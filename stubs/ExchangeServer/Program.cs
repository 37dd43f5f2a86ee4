// Stand-in for the FTX and Binance exchanges: one HTTP and websocket server on localhost
// (port: first argument, default 8090; set FTX_URL=http://localhost:<port> and BINANCE_URL=ws://localhost:<port>).
// Each typed line "<COIN> <price>" is a trade now: sent to FTX trade subscribers of <COIN>-PERP
// and to Binance <coin>usdt@aggTrade streams. FTX REST fills market orders at the last trade of
// their market and keeps positions and balances; limit orders rest until cancelled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port));
var app = builder.Build();
app.UseWebSockets();

Exchange ex = new Exchange();
app.MapGet("/api/wallet/balances", () => Exchange.Ok(ex.Balances()));
app.MapGet("/api/positions", () => Exchange.Ok(ex.Positions()));
app.MapPost("/api/orders", async (HttpRequest req) => ex.PlaceOrder(await JsonNode.ParseAsync(req.Body)));
app.MapDelete("/api/orders/{id}", (long id) => ex.CancelOrder(id));
app.Map("/ws/{stream?}", async (HttpContext ctx, string stream) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();
    Peer peer = new Peer { Ws = await ctx.WebSockets.AcceptWebSocketAsync(), Stream = stream?.ToLower() };
    await ex.Serve(peer);
    return Results.Empty;
});
await app.StartAsync();
Console.WriteLine($"Exchange stand-in on localhost:{port}");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2 && decimal.TryParse(words[1], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price))
        await ex.Trade(words[0].ToUpper(), price);
    else if (words.Length > 0)
        Console.WriteLine("Usage: <COIN> <price>");
}
await app.WaitForShutdownAsync();

class Peer
{
    public WebSocket Ws;
    public string Stream;                           // Binance stream name; null for FTX
    public HashSet<string> Markets = new();         // FTX subscribed markets
    public SemaphoreSlim SendLock = new(1);

    public async Task Send(object msg)
    {
        await SendLock.WaitAsync();
        try
        {
            await Ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception)
        {
        }
        finally
        {
            SendLock.Release();
        }
    }
}

class Exchange
{
    private readonly object _lock = new();
    private readonly List<Peer> _peers = new();
    private readonly Dictionary<string, decimal> _last = new();
    private readonly Dictionary<string, decimal> _positions = new();
    private readonly Dictionary<long, JsonObject> _openOrders = new();
    private decimal _usd;
    private long _nextId;

    public static IResult Ok(object result) => Results.Json(new { success = true, result });
    public static IResult Fail(int code, string error) => Results.Json(new { success = false, error }, statusCode: code);

    public object Balances()
    {
        // Only a USD total is reported, whereas FTX's balance entries also carried free and
        // usdValue amounts.
        lock (_lock)
            return new[] { new { coin = "USD", total = _usd } };
    }

    public object Positions()
    {
        // Positions carry only future, side and size, without the netSize or entry price that FTX
        // reported.
        lock (_lock)
            return _positions.Select(p => new { future = p.Key, side = p.Value < 0 ? "sell" : "buy", size = Math.Abs(p.Value) }).ToList();
    }

    public IResult PlaceOrder(JsonNode body)
    {
        string market = (string)body["market"];
        string side = (string)body["side"];
        string type = (string)body["type"];
        decimal size = (decimal)body["size"];
        lock (_lock)
        {
            long id = ++_nextId;
            JsonObject order = new JsonObject { ["id"] = id, ["market"] = market, ["side"] = side, ["type"] = type, ["size"] = size };
            if (type == "limit")
            {
                order["price"] = (decimal)body["price"];
                order["status"] = "open";
                _openOrders[id] = order;
            }
            else
            {
                if (!_last.TryGetValue(market, out decimal price))
                    return Fail(400, "No trade yet for " + market);
                decimal signed = side == "buy" ? size : -size;
                _positions[market] = _positions.GetValueOrDefault(market) + signed;
                // Market fills move USD by size times last price with no fee, unlike FTX, which
                // charged trading fees.
                _usd -= signed * price;
                order["price"] = price;
                order["status"] = "closed";
            }
            Console.WriteLine($"order {id} {market} {side} {size} {type} @{order["price"]} {order["status"]}");
            return Ok(order);
        }
    }

    public IResult CancelOrder(long id)
    {
        lock (_lock)
        {
            if (!_openOrders.Remove(id))
                return Fail(404, "Order already closed");
        }
        Console.WriteLine($"cancel {id}");
        return Ok("Order queued for cancellation");
    }

    public async Task Trade(string coin, decimal price)
    {
        string market = coin + "-PERP";
        string stream = coin.ToLower() + "usdt@aggtrade";
        DateTimeOffset now = DateTimeOffset.UtcNow;
        long id;
        List<Peer> binance, ftx;
        lock (_lock)
        {
            _last[market] = price;
            id = ++_nextId;
            binance = _peers.Where(p => p.Stream == stream).ToList();
            ftx = _peers.Where(p => p.Stream == null && p.Markets.Contains(market)).ToList();
        }
        // Aggregated trades here carry a fixed quantity of 1 and no first and last trade ids (f,
        // l), both of which Binance sends.
        foreach (Peer p in binance)
            await p.Send(new { e = "aggTrade", E = now.ToUnixTimeMilliseconds(), s = coin + "USDT", a = id, p = price.ToString(CultureInfo.InvariantCulture), q = "1", T = now.ToUnixTimeMilliseconds(), m = false });
        foreach (Peer p in ftx)
            await p.Send(new { channel = "trades", market, type = "update", data = new[] { new { id, price, size = 1, side = "buy", liquidation = false, time = now.ToString("o") } } });
    }

    public async Task Serve(Peer peer)
    {
        lock (_lock)
            _peers.Add(peer);
        byte[] buffer = new byte[4096];
        try
        {
            while (peer.Ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await peer.Ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await peer.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                if (peer.Stream != null)
                    continue;
                JsonNode op = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count));
                switch ((string)op["op"])
                {
                    case "ping":
                        await peer.Send(new { type = "pong" });
                        break;
                    case "subscribe":
                        lock (_lock)
                            peer.Markets.Add((string)op["market"]);
                        await peer.Send(new { type = "subscribed", channel = (string)op["channel"], market = (string)op["market"] });
                        break;
                    default:
                        await peer.Send(new { type = "error", code = 400, msg = "Invalid op" });
                        break;
                }
            }
        }
        catch (WebSocketException)
        {
        }
        lock (_lock)
            _peers.Remove(peer);
    }
}
