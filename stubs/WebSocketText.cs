// Shared by the FtxApi and Binance.Net stand-ins (linked into both): hands on each text message of a websocket until it closes.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    internal static class WebSocketText
    {
        public static async Task Receive(ClientWebSocket ws, Action<string> onMessage)
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    StringBuilder sb = new StringBuilder();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                        sb.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close)
                        break;
                    onMessage(sb.ToString());
                }
            }
            catch (WebSocketException)
            {
            }
        }
    }
}
