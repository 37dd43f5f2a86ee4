using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace calbeTia.Tests
{
    /// <summary>
    /// Putting every test in the "worker" collection stops xUnit from running them in parallel,
    /// which the static Global state they all change requires.
    /// </summary>
    [Collection("worker")]
    public class WorkerTests
    {
        /// <summary>
        /// The fixture is injected by xUnit and shared by every test in the collection, so its
        /// loaded worker and output buffers carry over between tests.
        /// </summary>
        private readonly WorkerFixture _w;

        public WorkerTests(WorkerFixture w)
        {
            _w = w;
        }

        [Fact]
        public async Task LoadWorkerData_ReadsSettingAccountAndStrategy_DropsOldRecords()
        {
            // unitSize may be left out
            File.WriteAllText("Firestore/galroza-server/Config/Setting.json", """{"leverage":5}""");
            // This first setting has no unitSize or keepDays, and loading it must still succeed
            // and read leverage.
            await Global.firestore.LoadSettingData();
            Assert.Equal(5, Global.setting.leverage);
            File.WriteAllText("Firestore/galroza-server/Config/Setting.json", """{"unitSize":{"BTC":0.01,"ETH":0.1,"BNB":1},"leverage":10,"keepDays":3}""");
            // Dates use the same "yyyy/MM/dd HH:mm:ss" form the stored records use, so age
            // filtering parses them.
            string old = DateTime.Now.AddDays(-8).ToString("yyyy/MM/dd HH:mm:ss");
            string kept = DateTime.Now.AddDays(-5).ToString("yyyy/MM/dd HH:mm:ss");  // keepDays is at least 7
            int mark = _w.Output.Mark;
            // Three items: a stopped one 8 days old, a stopped one 5 days old, and a running one 8
            // days old. With a retention of at least 7 days, only the first is dropped, because
            // the running item stays whatever its age.
            StgBDS stg = await _w.Load("\"報價間隔\":30,\"BD線畫線日\":\"星期三\",\"部位管理\":\"資金淨值\"",
                $$"""[{"啟動":false,"狀態":"停止","啟動時間":"{{old}}","基準價":1},{"啟動":false,"狀態":"停止","啟動時間":"{{kept}}","基準價":2},{"啟動":true,"狀態":"作多","部位":1,"啟動時間":"{{old}}","基準價":3}]""",
                $$"""[{"時間":"{{old}}","動作":"BUY"},{"時間":"{{kept}}","動作":"SELL"}]""");

            Assert.Equal(30, stg.報價間隔);
            Assert.Equal(enum日周期.星期三, stg.BD線畫線日);
            Assert.Equal(enum部位管理.資金淨值, stg.部位管理);
            Assert.Equal(new decimal[] { 2, 3 }, stg.listStgItem.Select(i => ((StgItemBDS)i).基準價));
            Assert.Equal(new[] { 1, 2 }, stg.listStgItem.Select(i => i.編號));
            Assert.Equal(enum狀態.作多, stg.listStgItem[1].狀態);
            // Only the 5-day-old SELL trade survives. The 8-day-old BUY falls outside the
            // retention window.
            Assert.Equal("SELL", Assert.Single(stg.listTrade).動作);
            // The unit size is picked from the per-coin map, here the ETH entry of 0.1.
            Assert.Equal(0.1m, Global.unitSize);
            Assert.Equal("demo@example.com", Global.account.email);
            // The API key is logged masked, with only its ends shown.
            Assert.Contains("APIKey: demoKe**********456789", _w.Output.Since(mark));
        }

        [Fact]
        public async Task Start_SetsRestartTimeAndRequiredTick_ListsParameters()
        {
            int mark = _w.Output.Mark;
            StgBDS stg = await _w.Load("\"重啟時間\":2305,\"BD線開盤時間\":930,\"多進場\":\"2%\"");
            // Restart time 2305 becomes 23:05 with 10 seconds added.
            Assert.Equal(new TimeSpan(23, 5, 10), Global.restartTime);
            // Open time 930 becomes a required tick at minute 570 of the day (9 × 60 + 30).
            Assert.Equal(new[] { 9 * 60 + 30 }, stg.requiredTicks);
            Assert.Contains("  多進場 = 2%", _w.Output.Since(mark));
        }

        [Fact]
        public async Task Store_MergesIntoStgPool_AndLoadsBack()
        {
            StgBDS stg = await _w.Load("\"報價間隔\":30,\"BD線畫線日\":\"每日\",\"BD線開盤時間\":1000");
            // StoreTime must merge into the existing "stg" section: the start time changes, but
            // 報價間隔 from the load stays 30.
            stg.啟動時間 = "2026/12/01 08:00:00";
            await stg.StoreTime();
            JObject doc = JObject.Parse(File.ReadAllText(WorkerFixture.Doc));
            Assert.Equal("2026/12/01 08:00:00", (string)doc["stg"]["啟動時間"]);
            Assert.Equal(30, (int)doc["stg"]["報價間隔"]);

            int mark = Standins.PubSub.Out.Mark;
            // With open time 1000, a quote at 10:00 and one at 10:30 make the item go long at base
            // price 2000 and send an "update" message for worker 7.
            await stg.ExecQuote(WorkerFixture.Quote(2000, DateTime.Today.AddHours(10)));
            await stg.ExecQuote(WorkerFixture.Quote(2020, DateTime.Today.AddHours(10.5)));
            Assert.Contains("\"action\":\"update\"", await Standins.PubSub.Out.WaitFor("{\"id\":\"7\",\"server\":\"test\"", mark));

            // Reloading from the stored document builds a new strategy object, so the assertions
            // below prove that items, trades and cash were persisted.
            await Global.firestore.LoadWorkerData("7");
            StgBDS again = (StgBDS)Global.workStrategy;
            Assert.NotSame(stg, again);
            StgItemBDS sti = (StgItemBDS)Assert.Single(again.listStgItem);
            Assert.Equal(enum狀態.作多, sti.狀態);
            Assert.Equal(2000m, sti.基準價);
            Assert.Equal("多進", Assert.Single(again.listTrade).狀態);
            Assert.Equal(798m, again.現金部位);
            Assert.Equal(30, again.報價間隔);

            // a store that fails on every attempt reaches the caller, and no update is sent
            File.Delete(WorkerFixture.Doc);
            // A directory at the document's path makes every write attempt fail.
            Directory.CreateDirectory(WorkerFixture.Doc);
            mark = Standins.PubSub.Out.Mark;
            try
            {
                await Assert.ThrowsAnyAsync<Exception>(() => again.StoreItemsAndTrades());
                Assert.DoesNotContain("{\"id\":\"7\"", Standins.PubSub.Out.Since(mark));
            }
            finally
            {
                // The directory is removed so later tests can write the document file again.
                Directory.Delete(WorkerFixture.Doc);
            }
        }

        [Theory]
        [InlineData("ftx", "ETH-PERP is registered.", "ETH-PERP")]
        [InlineData("ftx_binance", "Binance ETHUSDT is registered.", "ETHUSDT")]
        public async Task Login_TradesReachStrategy_LatestQuoteWritten(string broker, string registered, string symbol)
        {
            StgBDS stg = await _w.Load("\"報價間隔\":1");
            // The broker decides the registration message and the symbol form that is logged:
            // ETH-PERP or ETHUSDT.
            Global.account.Broker = broker;
            int mark = _w.Output.Mark;
            await Global.agent.DoLogin(Global.account);
            try
            {
                Assert.Contains("Balances:", await _w.Output.WaitFor(registered, mark));
                await Standins.Trade("ETH", 1990.5m);
                await _w.Output.WaitFor($") {symbol}=1990.5", mark);
                Assert.Equal(1990.5m, stg.LatestQuotePrice);
                // The quote file is written asynchronously, so it is polled until the price
                // appears.
                await WorkerFixture.Until(() => WorkerFixture.QuoteFile().Contains("\"price\":1990.5"));
            }
            finally
            {
                await Global.agent.DoLogout();
                // Global.account is shared, so the default broker is restored for later tests.
                Global.account.Broker = "ftx";
            }
        }

        [Fact]
        public async Task Commands_FromServer_HaveTheirEffect()
        {
            StgBDS stg = await _w.Load("\"模式\":\"實單\",\"Server\":\"MANUAL_QUOTE\"");
            await Global.agent.DoLogin(Global.account);
            await Global.channel.Listen();
            try
            {
                await Standins.Trade("ETH", 2000);
                Proc server = Standins.PubSub;
                int mark = server.Out.Mark;
                server.Type("query all");
                Assert.Contains("\"status\":\"running\"", await server.Out.WaitFor("{\"id\":\"7\",\"server\":\"test\"", mark));

                server.Type("quote 2100");
                await WorkerFixture.Until(() => WorkerFixture.QuoteFile().Contains("\"price\":2100"));

                int ex = Standins.Exchange.Out.Mark;
                // BUY 2 with unit size 0.1 becomes a 0.2 market buy, filled at the last traded
                // price of 2000.
                server.Type("order worker-7 BUY 2");
                await Standins.Exchange.Out.WaitFor("ETH-PERP buy 0.2 market @2000 closed", ex);
                ClsTradeRecord tr = Assert.Single(stg.listTrade);
                Assert.Equal("手動下單", tr.狀態);
                await WorkerFixture.Until(() => !string.IsNullOrEmpty(tr.OrderId));

                // None of these may add a trade: another worker's id, the action HOLD, a quantity
                // of 0. None may be reported as unknown either, since only "hello" produces that
                // message.
                foreach (string cmd in new[] { "order worker-8 BUY 1", "order worker-7 HOLD 1", "order worker-7 BUY 0", "stop worker-8", "start", "logReq" })
                    server.Type(cmd);
                stg.模式 = "模擬單";
                stg.Server = "";
                server.Type("order worker-7 SELL 1");
                server.Type("quote 2200");
                mark = _w.Output.Mark;
                server.Type("hello");
                await _w.Output.WaitFor("Unknown command: hello", mark);
                // The pause gives any late effect of the ignored commands time to show before the
                // negative assertions.
                await Task.Delay(1000);
                Assert.Single(stg.listTrade);
                Assert.DoesNotContain("2200", WorkerFixture.QuoteFile());
                Assert.Single(Regex.Matches(_w.Output.Since(mark), "Unknown command"));
            }
            finally
            {
                await Global.agent.DoLogout();
            }
        }

        [Fact]
        public async Task RealOrders_SplitByFlowControl_IdsKept_OpenLimitOrderCancelled()
        {
            // A fixed 3 lots, sent 1 lot at a time, become three 0.1 market buys whose order ids
            // end up comma-joined on one trade record.
            StgBDS stg = await _w.Load("\"模式\":\"實單\",\"固定口數\":3,\"下單流控\":\"分散下單\",\"每次下單口數\":1,\"下單頻率\":1,\"BD線畫線日\":\"每日\",\"BD線開盤時間\":1000");
            await Global.agent.DoLogin(Global.account);
            try
            {
                await Standins.Trade("ETH", 2000);
                int ex = Standins.Exchange.Out.Mark;
                // each quote is handled to its end before DoQuote returns, orders included
                stg.DoQuote(WorkerFixture.Quote(2000, DateTime.Today.AddHours(10)));
                stg.DoQuote(WorkerFixture.Quote(2020, DateTime.Today.AddHours(10.5)));
                Assert.Equal(3, Regex.Matches(Standins.Exchange.Out.Since(ex), "ETH-PERP buy 0.1 market").Count);
                Assert.Equal(3, Assert.Single(stg.listTrade).OrderId.Split(',').Length);

                StgItemBase sti = stg.listStgItem[0];
                // The open limit sell of -0.3 at 2100 is tied to the item, so stopping the item
                // must cancel it.
                string id = await Global.agent.DoLimitOrder(new ClsOrder { coin = "ETH", qty = -0.3m, price = 2100 });
                sti.orderId = long.Parse(id);
                await stg.StopStgItem(sti, DateTime.Now);
                await Standins.Exchange.Out.WaitFor("cancel " + id, ex);

                // a failed cancel reaches the caller, and the order id is kept
                int mark = _w.Output.Mark;
                // The second stop targets the order that is already cancelled, so the cancel
                // fails.
                sti.orderId = long.Parse(id);
                await Assert.ThrowsAsync<Exception>(() => stg.StopStgItem(sti, DateTime.Now));
                Assert.Equal(long.Parse(id), sti.orderId);
                Assert.Contains("DoCancelOrder exception: Order already closed", _w.Output.Since(mark));
            }
            finally
            {
                await Global.agent.DoLogout();
            }
        }

        [Fact]
        public async Task Timer_ReconnectsAfterSilence_RestartsDaily()
        {
            await _w.Load("\"報價間隔\":1");
            await Global.agent.DoLogin(Global.account);
            try
            {
                int mark = _w.Output.Mark;
                int server = Standins.PubSub.Out.Mark;
                // Twenty timeout ticks with no trades push the silence past the 100-second
                // threshold, which forces a logout and reconnect.
                for (int i = 0; i < 20; i++)
                    await Global.agent.IncTimeout();
                string text = await _w.Output.WaitFor("Reconnected.", mark);
                Assert.Contains("Over 100 seconds ...", text);
                Assert.Contains("LOGOUT successfully.", text);
                await Standins.PubSub.Out.WaitFor("msg [worker-7] test Reconnected.", server);

                mark = _w.Output.Mark;
                // Setting the restart time to now makes the next tick perform the daily restart
                // and login.
                Global.restartTime = DateTime.Now.TimeOfDay;
                await Global.agent.IncTimeout();
                text = await _w.Output.WaitFor("LOGIN successfully.", mark);
                Assert.Contains("RESTART and login again...", text);
                Assert.Contains("策略 BDS:", text);

                // the timer loops of the two logins before have ended: only one counts the silence
                await Task.Delay(5200);
                await Standins.Trade("ETH", 2000);
                await Task.Delay(10500);
                mark = _w.Output.Mark;
                for (int i = 0; i < 15; i++)
                    await Global.agent.IncTimeout();
                Assert.DoesNotContain("Over 100 seconds", _w.Output.Since(mark));
            }
            finally
            {
                await Global.agent.DoLogout();
            }
        }
    }
}
