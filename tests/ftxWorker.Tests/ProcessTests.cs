using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Newtonsoft.Json.Linq;
using Xunit;

namespace calbeTia.Tests
{
    // Paths that end in Program.ProgramExit or Global.Error exit the process: the built worker runs as a child.
    public class ProcessTests
    {
        // A run folder whose StgPool/<id> is the sample's StgPool/1, with one change to the sample account.
        internal static string Folder(string id, string account = null, string changed = null)
        {
            string folder = Paths.NewRunFolder();
            string docs = Path.Combine(folder, "Firestore/galroza-server/");
            // The sample's StgPool/1 overwrites any existing StgPool/<id>.
            File.Copy(docs + "StgPool/1.json", docs + $"StgPool/{id}.json", true);
            if (account != null)
                File.WriteAllText(docs + "Account/demo.json", File.ReadAllText(docs + "Account/demo.json").Replace(account, changed));
            return folder;
        }

        [Fact]
        public async Task Start_WithoutTwoArguments_PrintsUsageAndExitsMinusOne()
        {
            using Proc worker = new Proc("ftxWorker", "1");
            // An exit code of -1 is seen as 255 on Unix.
            Assert.Equal(255, await worker.WaitExit());
            Assert.Contains("ftxWorker.exe workerId serverId", worker.Out.Since());
        }

        [Fact]
        public async Task Start_LogsIds_ThenMissingStgPoolStopsWorker()
        {
            // log4net places a relative file beside the program
            string logFile = Path.Combine(Path.GetDirectoryName(Paths.Program("ftxWorker")), "Log/calbeTia-9.log");
            File.Delete(logFile);
            // The mark is taken before the worker starts, so only this run's Pub/Sub messages
            // count.
            int mark = Standins.PubSub.Out.Mark;
            using Proc worker = new Proc("ftxWorker", "9 server9", Paths.NewRunFolder());
            Assert.Equal(255, await worker.WaitExit());
            Assert.Contains("Cannot find stgid 9 in DB StgPool.", worker.Out.Since());
            string log = File.ReadAllText(logFile);
            Assert.Contains("serverId: server9", log);
            Assert.Contains("workerId: 9", log);
            // A stop status is published even when the worker fails to start.
            Assert.Contains("\"id\":\"9\",\"server\":\"server9\",", await Standins.PubSub.Out.WaitFor("\"status\":\"stop\"", mark));
        }

        [Fact]
        public async Task Login_WithoutApiKey_StopsWorker()
        {
            // Removing the key text from the sample account leaves the login without an API key.
            string folder = Folder("3", "demoKey-0123456789");
            // the log keeps errors only: the fatal error is in it
            File.WriteAllText(Path.Combine(folder, "log4net.xml"), File.ReadAllText(Path.Combine(folder, "log4net.xml")).Replace("INFO", "ERROR"));
            string logFile = Path.Combine(Path.GetDirectoryName(Paths.Program("ftxWorker")), "Log/calbeTia-3.log");
            File.Delete(logFile);
            using Proc worker = new Proc("ftxWorker", "3 server3", folder);
            Assert.Equal(255, await worker.WaitExit());
            Assert.Contains("API Key must be set first.", worker.Out.Since());
            Assert.Contains("API Key must be set first.", File.ReadAllText(logFile));
        }

        [Fact]
        public async Task Listen_PubSubUnreachable_LogsOutAndFails()
        {
            using Proc worker = new Proc("ftxWorker", "2 server2", Folder("2"), "PUBSUB_EMULATOR_HOST", $"localhost:{Standins.FreePort()}");
            Assert.NotEqual(0, await worker.WaitExit(40));
            Assert.Contains("LOGOUT successfully.", worker.Out.Since());
            Assert.DoesNotContain("Listen to clientQ-worker-2", worker.Out.Since());
        }

        [Fact]
        public async Task ReadyWorker_StoresStartTime_KeepsAlive_ThenStopCommandStopsIt()
        {
            string folder = Paths.NewRunFolder();
            int mark = Standins.PubSub.Out.Mark;
            using Proc worker = new Proc("ftxWorker", "1 server1", folder);
            // The version is expected to carry the dll's write date as yy.MM.dd.
            string built = File.GetLastWriteTime(Paths.Program("ftxWorker")).ToString("yy.MM.dd");
            await worker.Out.WaitFor("version: v" + built, 0, 40);
            Assert.Contains("\"status\":\"running\"", await Standins.PubSub.Out.WaitFor("\"id\":\"1\",\"server\":\"server1\"", mark));
            JObject doc = JObject.Parse(File.ReadAllText(Path.Combine(folder, "Firestore/galroza-server/StgPool/1.json")));
            Assert.StartsWith(DateTime.Now.ToString("yyyy/MM/dd"), (string)doc["stg"]["啟動時間"]);
            Assert.Equal("BDS", (string)doc["stg"]["策略"]);
            // after 60 s without a send, running again; the FTX ping is answered
            await worker.Out.WaitFor("Send notify.", 0, 80);
            Assert.Contains("pong", worker.Out.Since());

            mark = Standins.PubSub.Out.Mark;
            Standins.PubSub.Type("stop worker-1");
            Assert.Equal(0, await worker.WaitExit());
            Assert.Contains("LOGOUT successfully.", worker.Out.Since());
            Assert.Contains("\"id\":\"1\",\"server\":\"server1\"", await Standins.PubSub.Out.WaitFor("\"status\":\"stop\"", mark));
            // the subscription was removed: it can be made again
            SubscriberServiceApiClient client = await new SubscriberServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            SubscriptionName name = new SubscriptionName("galroza-server", "clientQ-worker-1");
            // Creating the subscription succeeds only if the worker removed it. It is deleted
            // again so later runs can repeat this.
            await client.CreateSubscriptionAsync(name, TopicName.FromProjectTopic("galroza-server", "clientQ"), null, 10);
            await client.DeleteSubscriptionAsync(name);
        }

        [Fact]
        public async Task CtrlC_BeforeReady_DropsCommandsAndStops()
        {
            using Proc worker = new Proc("ftxWorker", "5 server5", Folder("5"));
            await worker.Out.WaitFor("Listen to clientQ-worker-5", 0, 30);
            // The worker is listening but not ready yet, so this command must be dropped.
            Standins.PubSub.Type("query worker");
            await worker.Out.WaitFor("Drop query worker");
            // This sends SIGINT, which .NET raises as the Ctrl-C event. It needs the Unix kill
            // command.
            Process.Start("kill", $"-INT {worker.Id}").WaitForExit();
            await worker.WaitExit();
            Assert.Contains("Ctrl-C is pressed.", worker.Out.Since());
            Assert.Contains("Stop Worker.", worker.Out.Since());
        }
    }

    public class LoginRetryTests
    {
        [Fact]
        public async Task Login_FailingFiveTimes_StopsWorker()
        {
            // The broker becomes ftx_binance and Binance points at a dead port, so every login
            // fails. The 150 s allow all five retries.
            string folder = ProcessTests.Folder("4", "\"ftx\"", "\"ftx_binance\"");
            using Proc worker = new Proc("ftxWorker", "4 server4", folder, "BINANCE_URL", $"ws://localhost:{Standins.FreePort()}");
            Assert.Equal(255, await worker.WaitExit(150));
            Assert.Contains("Retry login for 5th time.", worker.Out.Since());
            Assert.Contains("Failed to login for 5 times. Exit it.", worker.Out.Since());
        }
    }

    public class RegisterTests
    {
        // An FTX websocket that never confirms a subscription: it reads what the worker sends and answers only its close.
        private static async Task Silent(HttpListener listener)
        {
            while (listener.IsListening)
            {
                // Each connection gets its own task, so a retried login can connect again.
                WebSocket ws = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                _ = Task.Run(async () =>
                {
                    // Subscribe requests are read and discarded, never answered.
                    while ((await ws.ReceiveAsync(new byte[4096], CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                });
            }
        }

        [Fact]
        public async Task Login_SubscriptionNeverConfirmed_FailsAndIsRetried()
        {
            int port = Standins.FreePort();
            using HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            _ = Silent(listener);
            using Proc worker = new Proc("ftxWorker", "6 server6", ProcessTests.Folder("6"), "FTX_URL", $"http://localhost:{port}");
            await worker.Out.WaitFor("LOGIN failed. Exception: failed to register BTC-PERP.", 0, 150);
            // The register retries reach 30 before the login itself is reported failed.
            Assert.Contains("Retry to register BTC-PERP, retry=30", worker.Out.Since());
            Assert.DoesNotContain("LOGIN successfully.", worker.Out.Since());
        }
    }
}
