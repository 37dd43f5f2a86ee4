/*
 * Runs the worker's heartbeat loop and command handling over Google Cloud Pub/Sub. loopForever
 * announces readiness and flips Global.systemReady, then publishes a running status at least once
 * a minute, while RunCommand parses text commands and dispatches them to the stop, query, manual
 * quote and manual order handlers. Every status goes through Send, which stamps _lastSend,
 * serializes the payload to JSON and publishes it through one lazily built publisher. SendAlive
 * reads that stamp to decide whether a heartbeat is due. Quote packages are written to a local
 * file instead of being published.
 */
using System;
using System.Threading.Tasks;
using System.IO;

using Google.Api.Gax;
using Google.Cloud.PubSub.V1;

using Newtonsoft.Json;

using PubMessage = Google.Cloud.PubSub.V1.PubsubMessage;

namespace calbeTia
{
    public class ClsMonitor
    {
        /// <summary>
        /// Built on the first SendString call and reused afterwards; later calls compute a topic
        /// name that is then not used.
        /// </summary>
        private PublisherClient _publisher = null;
        /// <summary>
        /// Set only by Send; SendMessage publishes through SendString and leaves it untouched.
        /// </summary>
        private DateTime _lastSend;

        public async Task loopForever()
        {
            // Main starts the command listener before this runs, so commands arriving during these
            // 15 seconds find systemReady false and RunCommand drops them.
            await Task.Delay(15000);
            Global.AddInfo("-----------------------------------------------");
            Global.AddInfo("ftxWorker-" + Global.auth.workerId + " is ready. Press Ctrl-C to break.");
            Global.AddInfo("version: " + Global.GetVersion());
            Global.AddInfo("-----------------------------------------------");
            Global.systemReady = true;
            await Global.workStrategy.StoreTime();
            await SendRunning();
            // Only for this broker does the loop also run the agent keep-alive and a forced
            // garbage collection.
            bool brokerFtx = Global.account.Broker == "ftx";
            if (brokerFtx)
            {
                int _cntKeepAlive = 0;

                while (true)
                {
                    // Counts 1 through 13, then wraps to 0, so the keep-alive runs on every 14th
                    // pass: 14 × 3003 ms is about 42 s, plus the time the awaited calls take.
                    _cntKeepAlive = (_cntKeepAlive + 1) % 14;
                    if (_cntKeepAlive == 0) {
                        await Global.agent.DoKeepAlive();
                        CollectGarbage();
                    }
                    // Publishes only when 60 s have passed since the last Send, so with the
                    // 3-second pause a quiet worker reports about every 60–63 s.
                    await SendAlive();
                    await Task.Delay(3003);
                }
            }
            else
            {
                while (true)
                {
                    // Same heartbeat as above, without keep-alive or garbage collection.
                    await SendAlive();
                    await Task.Delay(3003);
                }
            }
        }

        private void CollectGarbage()
        {
            GC.Collect();
        }

        public async Task SendString(string msg)
        {
            TopicName topicName = TopicName.FromProjectTopic(Global.projectId, Global.topicServer);

            if (_publisher == null)
                _publisher = await new PublisherClientBuilder { TopicName = topicName, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();

            await _publisher.PublishAsync(msg);
        }

        public async Task Send<T>(string cmd, T data)
        {
            // Stamped before publishing, so a publish that throws still postpones the next
            // heartbeat.
            _lastSend = DateTime.Now;
            string msg = JsonConvert.SerializeObject(data);

            // The wire format is the command word, one space, then the JSON; for example, cmd
            // "worker" yields "worker {"id":...}".
            await SendString(cmd + " " + msg);
        }

        public async Task SendRunning()
        {
            await SendStatus("notify", "running");
        }

        public async Task SendQuoteToDisk<T>(string cmd, T data)
        {
            // The path is relative to the working directory, with one file per worker id.
            string qfile = "Quotes/Worker-" + Global.auth.workerId + ".quote";
            string msg = JsonConvert.SerializeObject(data);

            if (!Directory.Exists("Quotes"))
                Directory.CreateDirectory("Quotes");

            // FileMode.Create truncates the file, so it only ever holds the latest package as one
            // JSON line; cmd is not written.
            using (FileStream stream = new FileStream(qfile, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(stream))
                {
                    await sw.WriteLineAsync(msg);
                }
            }
        }

        public async Task SendStatus(string action, string status)
        {
            // timestamp is local time to the millisecond; capital falls back to 0 when no strategy
            // is loaded.
            ClsPackage pkg = new ClsPackage
            {
                id = Global.auth.workerId,
                server = Global.auth.serverId,
                action = action,
                status = status,
                timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                capital = (Global.workStrategy?.資金淨值 ?? 0)
            };

            await Send<ClsPackage>("worker", pkg);
        }


        private async Task SendAlive()
        {
            if (DateTime.Now > _lastSend + TimeSpan.FromSeconds(60))
            {
                await SendRunning();
                Global.AddInfo("Send notify.");
            }
        }

        public async Task SendQuote(QuoteEntry qe)
        {
            ClsPackage pkg = new ClsPackage
            {
                id = Global.auth.workerId,
                server = Global.auth.serverId,
                action = "quote",
                status = "running",
                capital = (Global.workStrategy?.資金淨值 ?? 0),
                qe = qe,
                timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")
            };
            // Quotes go only to the disk file, not to Pub/Sub, and do not move _lastSend.
            await SendQuoteToDisk<ClsPackage>("worker", pkg);
        }

        public async Task SendMessage(string info)
        {
            // Produces, for example, "msg [worker-7] srv1 some text"; it is sent as plain text,
            // not JSON.
            string msg = "msg";
            msg += $" [worker-{Global.auth.workerId}]";
            msg += $" {Global.auth.serverId} ";
            msg += info;
            await SendString(msg);
        }

        public async Task RunCommand(string cmdline)
        {
            try
            {
                if (!Global.systemReady)
                {
                    Global.AddInfo("Drop " + cmdline);
                    return;
                }

                // Splits at the first space only: "order worker-3 BUY 2" gives "order" and
                // "worker-3 BUY 2". A bare word leaves no cmd[1], and for handlers that read it
                // the IndexOutOfRangeException is logged by the catch below.
                string[] cmd = cmdline.Split(' ', 2);

                switch (cmd[0])
                {
                    case "stop":
                        CmdStop(cmd[1]);
                        break;
                    case "query":
                        await CmdQuery(cmd[1]);
                        break;
                    case "quote":
                        await CmdQuote(cmd[1]);
                        break;
                    case "order":
                        await CmdOrder(cmd[1]);
                        break;
                    // Accepted and ignored.
                    case "start":
                    case "logReq":
                        break;
                    default:
                        Global.AddInfo("Unknown command: " + cmdline);
                        break;
                }
            }
            catch (Exception ex)
            {
                Global.AddInfo("RunCommand " + cmdline + " failed. Exception: " + ex.Message);
            }
        }

        private void CmdStop(string workerId)
        {
            workerId = workerId.Trim();
            if (!workerId.StartsWith("worker-"))
                return;
            // Strips the seven characters of "worker-", so "worker-12" is compared as "12" with
            // this worker's id; stop commands for other workers are ignored.
            string id = workerId.Substring(7);
            if (id != Global.auth.workerId)
                return;
            Global.AddInfo("Receive stop command.");
            Program.ProgramExit(0);
        }

        private async Task CmdQuery(string param)
        {
            // Any other target gets no reply.
            if (param == "worker" || param == "all")
            {
                await SendRunning();
            }
        }

        private async Task CmdQuote(string sp)
        {
            StgBase stg = Global.workStrategy;

            if (stg == null)
                return;
            // Manual prices are accepted only by a strategy whose Server equals the manualQuote
            // constant.
            if (stg.Server != Global.manualQuote)
                return;

            // decimal.Parse uses the current culture and throws on bad text; RunCommand logs the
            // exception.
            decimal price = decimal.Parse(sp);

            QuoteEntry qe = new QuoteEntry();
            // For example, 交易貨幣 "ETH" gives the symbol "ETHUSDT".
            qe.symbol = stg.交易貨幣 + "USDT";
            qe.price = price;
            qe.timestamp = DateTime.Now.AddHours(-8);
            await stg.ExecQuote(qe);
        }

        private async Task CmdOrder(string sp)
        {
            StgBase stg = Global.workStrategy;

            if (stg == null)
                return;

            // Splits on any whitespace and requires exactly three tokens: worker id, BUY or SELL,
            // and a whole number of lots.
            string[] cmds = sp.Split();

            if (cmds.Length != 3)
                return;

            string workerId = cmds[0];
            string bs = cmds[1];
            // Parsed before the worker check, so a malformed amount throws (and is logged) even
            // when the order targets another worker.
            int amount = int.Parse(cmds[2]);

            if (!workerId.StartsWith("worker-"))
                return;

            string id = workerId.Substring(7);
            if (id != Global.auth.workerId)
                return;
            if (bs != "BUY" && bs != "SELL")
                return;
            if (amount <= 0)
                return;
            // Manual orders are placed only when the strategy's 模式 is "實單".
            if (stg.模式 != "實單")
                return;

            decimal unitSize = Global.unitSize;

            ClsTradeRecord tr = new ClsTradeRecord();
            // Numbering continues from the list length; for example, 4 existing records give 5.
            tr.編號 = stg.listTrade.Count + 1;
            tr.模式 = stg.模式;
            tr.子策略 = 1;
            tr.時間 = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = bs;
            tr.口數 = amount;
            tr.幣別 = stg.交易貨幣;
            tr.基礎貨幣 = stg.基礎貨幣;
            // Lots times the coin's unit size from settings; for example, 3 lots at a unit of 0.1
            // gives 0.3.
            tr.數量 = unitSize * tr.口數;
            tr.價格 = stg.LatestQuotePrice;
            tr.狀態 = "手動下單";
            tr.OrderId = "";
            tr.AddInfo();
            // The record is logged and appended before the order call, so it stays in listTrade
            // even if that call throws.
            stg.listTrade.Add(tr);

            await stg.DoFtxOrder(tr);
        }
    }
}
