using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace calbeTia.Tests
{
    [Collection("worker")]
    public class StgBDSTests
    {
        /// <summary>
        /// A Wednesday, matching the 星期三 drawing day used below.
        /// </summary>
        private static readonly DateTime Wednesday = new DateTime(2026, 12, 9);
        /// <summary>
        /// This draws a base line every day at 10:00, so the first quote of Quotes draws one. The
        /// trailing comma lets more settings follow.
        /// </summary>
        private const string Daily = "\"BD線畫線日\":\"每日\",\"BD線開盤時間\":1000,";
        private readonly WorkerFixture _w;

        public StgBDSTests(WorkerFixture w)
        {
            _w = w;
        }

        // One quote a minute from the opening time (10:00) of the day.
        private static async Task Quotes(StgBDS stg, DateTime day, params decimal[] prices)
        {
            // ExecQuote is called directly and awaited, so DoQuote's time filter is skipped and
            // quotes are handled in order.
            for (int i = 0; i < prices.Length; i++)
                await stg.ExecQuote(WorkerFixture.Quote(prices[i], day.AddHours(10).AddMinutes(i)));
        }

        private static string[] Trades(StgBDS stg)
        {
            return stg.listTrade.Select(t => $"{t.動作} {t.口數} {t.狀態}").ToArray();
        }

        [Fact]
        public async Task Quotes_DrawEveryNMinutes_EnterLong_AndStore()
        {
            StgBDS stg = await _w.Load("\"報價間隔\":1,\"BD線畫線日\":\"每n分\",\"BD線每n分\":5,\"多進場\":\"1%\"");
            // With a 5-minute period, minute 4 draws nothing and minute 5 draws. DoQuote is not
            // awaited, hence Until.
            stg.DoQuote(WorkerFixture.Quote(2000, Wednesday.AddHours(10).AddMinutes(4)));
            await Task.Delay(300);
            Assert.Empty(stg.listStgItem);
            stg.DoQuote(WorkerFixture.Quote(2000, Wednesday.AddHours(10).AddMinutes(5)));
            await WorkerFixture.Until(() => stg.listStgItem.Count == 1);
            // 2020 is 1% above the base of 2000, which triggers the long entry.
            stg.DoQuote(WorkerFixture.Quote(2020, Wednesday.AddHours(10).AddMinutes(5.5)));
            await WorkerFixture.Until(() => stg.listTrade.Count == 1);

            JObject doc = JObject.Parse(System.IO.File.ReadAllText(WorkerFixture.Doc));
            Assert.Equal("作多", (string)doc["items"][0]["狀態"]);
            Assert.Equal(2000m, (decimal)doc["items"][0]["基準價"]);
            Assert.Equal("BUY", (string)doc["trades"][0]["動作"]);
            Assert.Equal(2020m, (decimal)doc["trades"][0]["價格"]);
        }

        [Fact]
        public async Task DoQuote_OnlyInTimeWindow_OncePerInterval_AndAtTheRequiredTick()
        {
            // The cases run in order on one strategy, so whether a time passes depends on the
            // quotes accepted before it.
            StgBDS stg = await _w.Load("\"開始時間\":900,\"結束時間\":1700,\"報價間隔\":60,\"報價偏移\":10,\"BD線開盤時間\":1030,\"BD線畫線偏移\":5");
            var cases = new (string time, bool passes)[]
            {
                ("08:59:59", false), ("09:00:10", true), ("09:00:59", false), ("09:01:09", false), ("09:01:10", true),
                ("10:30:01", true), ("10:30:06", true), ("10:30:07", false), ("17:00:30", true), ("17:01:00", false),
            };
            foreach (var (time, passes) in cases)
            {
                int mark = _w.Output.Mark;
                stg.DoQuote(WorkerFixture.Quote(2000, Wednesday.Add(TimeSpan.Parse(time))));
                Assert.True(passes == _w.Output.Since(mark).Contains($"(2026/12/09 {time}) ETHUSDT=2000"), time);
            }
            // With the manual quote server, market quotes are never printed.
            stg.Server = Global.manualQuote;
            int manual = _w.Output.Mark;
            stg.DoQuote(WorkerFixture.Quote(2000, Wednesday.AddHours(12)));
            Assert.DoesNotContain("ETHUSDT=2000", _w.Output.Since(manual));
            // This lets accepted quotes finish before the next test reloads the strategy.
            await Task.Delay(500);
        }

        [Fact]
        public async Task Drawing_AtOpeningOnTheDrawingDay_NotNearAnExistingBase()
        {
            StgBDS stg = await _w.Load("\"BD線畫線日\":\"星期三\",\"BD線開盤時間\":1000,\"BD線濾網點\":10,\"多進場\":\"50%\",\"空進場\":\"50%\"");
            // Tuesday is not the drawing day, and 09:59 on Wednesday is before opening.
            await Quotes(stg, Wednesday.AddDays(-1), 2000);
            stg.Start();
            await stg.ExecQuote(WorkerFixture.Quote(2000, Wednesday.AddMinutes(599)));
            await Quotes(stg, Wednesday, 2000);
            stg.Start();
            // 2009 is within the 10-point filter of 2000, so nothing is drawn.
            await Quotes(stg, Wednesday, 2009);
            stg.BD線畫線日 = enum日周期.星期日;
            stg.Start();
            // Four days after Wednesday is Sunday.
            await Quotes(stg, Wednesday.AddDays(4), 2100);
            stg.BD線畫線日 = enum日周期.每日;
            stg.Start();
            await Quotes(stg, Wednesday.AddDays(-1), 2200);
            Assert.Equal(new decimal[] { 2000, 2100, 2200 }, stg.listStgItem.Select(i => ((StgItemBDS)i).基準價));
        }

        [Fact]
        public async Task ShortEntry_StopLoss_StopsAfterMaximumCount()
        {
            StgBDS stg = await _w.Load(Daily + "\"停損比\":\"5%\",\"最多停損次數\":2,\"直接停利比\":\"50%\",\"啟動移停比\":\"50%\"");
            // The second stop loss reaches 最多停損次數 2, which stops the item.
            await Quotes(stg, Wednesday, 2000, 1985, 1980, 2079, 1975);
            Assert.Equal(new[] { "SELL 1 空進", "BUY 1 空停損", "BUY 1 多進", "SELL 1 多停損" }, Trades(stg));
            StgItemBDS sti = (StgItemBDS)Assert.Single(stg.listStgItem);
            Assert.Equal(2, sti.停損次數);
            Assert.Equal(enum狀態.停止, sti.狀態);
            Assert.False(sti.啟動);
        }

        [Fact]
        public async Task TrailingStop_StartsAtItsRatio_ExitsOnPullback()
        {
            StgBDS stg = await _w.Load(Daily + "\"啟動移停比\":\"5%\",\"移停拉回比\":\"2%\",\"停損比\":\"50%\",\"直接停利比\":\"50%\"");
            // Entry is at 2020. 2120 is still under 5% above it, so 極值 stays 0.
            await Quotes(stg, Wednesday, 2000, 2020, 2120);
            StgItemBDS sti = (StgItemBDS)stg.listStgItem[0];
            Assert.Equal(0, sti.極值);
            // 2121 is 2020 × 1.05 and starts the trail. The extreme then becomes 2200.
            await Quotes(stg, Wednesday.AddMinutes(3), 2121, 2200, 2157);
            Assert.Equal(2200, sti.極值);
            // A 2% pullback from 2200 is 2156. 2157 stays in and 2156 exits.
            await Quotes(stg, Wednesday.AddMinutes(6), 2156);
            Assert.Equal(new[] { "BUY 1 多進", "SELL 1 多移停" }, Trades(stg));
            Assert.Equal(enum狀態.停止, sti.狀態);
        }

        [Fact]
        public async Task DirectTakeProfit_LongAndShort()
        {
            StgBDS stg = await _w.Load(Daily + "\"直接停利比\":\"3%\",\"停損比\":\"50%\",\"啟動移停比\":\"50%\"");
            // 2020 × 1.03 = 2080.6, so 2080 holds and 2081 takes profit.
            await Quotes(stg, Wednesday, 2000, 2020, 2080, 2081);
            stg.Start();
            await Quotes(stg, Wednesday.AddDays(1), 3000, 2970, 2882, 2881);
            Assert.Equal(new[] { "BUY 1 多進", "SELL 1 多直停", "SELL 1 空進", "BUY 1 空直停" }, Trades(stg));
            Assert.All(stg.listStgItem, sti => Assert.Equal(enum狀態.停止, sti.狀態));
        }

        [Fact]
        public async Task TotalPositionCap_StopsTheSubStrategyThatWouldPassIt()
        {
            StgBDS stg = await _w.Load(Daily + "\"全部進場口數\":1,\"直接停利比\":\"80%\",\"停損比\":\"50%\",\"啟動移停比\":\"50%\"");
            await Quotes(stg, Wednesday, 2000, 2020);
            stg.Start();
            int mark = _w.Output.Mark;
            // A second long at 3030 would make 2 lots against a cap of 1.
            await Quotes(stg, Wednesday.AddDays(1), 3000, 3030);
            Assert.Contains("[2] 策略口數已達1口", _w.Output.Since(mark));
            Assert.Equal(new[] { 1, 0 }, stg.listStgItem.Select(i => i.部位));
            Assert.Equal(enum狀態.停止, stg.listStgItem[1].狀態);
        }

        [Fact]
        public async Task LotSize_FixedOrByEquityTimesLeverage_EquityAfterRoundTrip()
        {
            StgBDS stg = await _w.Load(Daily + "\"固定口數\":2,\"資金淨值\":1000,\"直接停利比\":\"3%\"");
            await Quotes(stg, Wednesday, 2000, 2020);
            // Two lots of 0.1 ETH at 2020 cost 404: 1000 − 404 = 596.
            Assert.Equal(596m, stg.現金部位);
            Assert.Equal(1000m, stg.資金淨值);
            await Quotes(stg, Wednesday.AddMinutes(2), 2081);
            Assert.Equal(new[] { "BUY 2 多進", "SELL 2 多直停" }, Trades(stg));
            // Selling 2 × 0.1 at 2081 returns 416.2: 596 + 416.2 = 1012.2.
            Assert.Equal(1012.2m, stg.現金部位);
            Assert.Equal(1012.2m, stg.資金淨值);

            stg = await _w.Load(Daily + "\"部位管理\":\"資金淨值\",\"資金淨值\":1000,\"槓桿倍數\":10");
            await Quotes(stg, Wednesday, 2000, 2020);
            // 1000 × 10 / (0.1 × 2020) = 49.5, which gives 49 lots.
            Assert.Equal(new[] { "BUY 49 多進" }, Trades(stg));
        }
    }
}
