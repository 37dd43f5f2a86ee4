// Test helpers: the built programs, their consoles, the stand-ins started once for the run, the in-process worker.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace calbeTia.Tests
{
    public static class Paths
    {
        // tests/ftxWorker.Tests/bin/<Configuration>/net10.0/
        private static readonly DirectoryInfo Bin = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// Five levels up from bin/&lt;Configuration&gt;/net10.0/ is the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Bin.FullName, "../../../../.."));

        public static string Program(string name)
        {
            string project = name == "ftxWorker" ? "src" : Path.Combine("stubs", name);
            return Path.Combine(Root, project, "bin", Bin.Parent.Name, Bin.Name, name + ".dll");
        }

        // A copy of run/ (log4net.xml and the sample Firestore documents) to start a worker in.
        public static string NewRunFolder()
        {
            _ = Standins.Exchange;
            string folder = Directory.CreateTempSubdirectory("ftxWorker-").FullName;
            string run = Path.Combine(Root, "run");
            foreach (string file in Directory.GetFiles(run, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(run, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }
    }

    public class Capture : TextWriter
    {
        private readonly StringBuilder _text = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// Process output events arrive on other threads while a test reads, so every access locks.
        /// </summary>
        public override void Write(char value) { lock (_text) _text.Append(value); }
        public override void Write(string value) { lock (_text) _text.Append(value); }

        public int Mark { get { lock (_text) return _text.Length; } }

        public string Since(int mark = 0)
        {
            // The text only grows, so a mark taken earlier from Mark is never past the end.
            lock (_text) return _text.ToString(mark, _text.Length - mark);
        }

        public async Task<string> WaitFor(string text, int mark = 0, int seconds = 20)
        {
            // This polls every 100 ms, so 20 seconds is 200 checks. On timeout the assert fails
            // and shows the text. The return value is all text since the mark, not just up to the
            // match.
            for (int i = 0; i < seconds * 10 && !Since(mark).Contains(text); i++)
                await Task.Delay(100).ConfigureAwait(false);
            Assert.Contains(text, Since(mark));
            return Since(mark);
        }
    }

    public class Proc : IDisposable
    {
        private readonly Process _p;
        public readonly Capture Out = new Capture();

        public Proc(string name, string args, string folder = null, string env = null, string value = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", $"\"{Paths.Program(name)}\" {args}")
            {
                WorkingDirectory = folder ?? Paths.Root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (env != null)
                psi.Environment[env] = value;
            _p = new Process { StartInfo = psi };
            // A null Data marks the end of the stream, not an empty line.
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) Out.WriteLine(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) Out.WriteLine(e.Data); };
            _p.Start();
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public int Id => _p.Id;

        public void Type(string line)
        {
            _p.StandardInput.WriteLine(line);
            _p.StandardInput.Flush();
        }

        public async Task<int> WaitExit(int seconds = 20)
        {
            // WaitAsync throws TimeoutException after the limit and leaves the process running
            // until Dispose kills it.
            await _p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
            return _p.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) also ends any children of the process.
            if (!_p.HasExited)
                _p.Kill(true);
        }
    }

    // The Pub/Sub and exchange stand-ins, started once on free ports; the environment points the worker at them.
    public static class Standins
    {
        /// <summary>
        /// Field initializers run in order, before the static constructor body, so FTX_URL is set
        /// when that body reads it.
        /// </summary>
        public static readonly Proc PubSub = Start("PubSubServer", "PUBSUB_EMULATOR_HOST", "localhost:{0}");
        public static readonly Proc Exchange = Start("ExchangeServer", "FTX_URL", "http://localhost:{0}");

        static Standins()
        {
            Environment.SetEnvironmentVariable("BINANCE_URL", Environment.GetEnvironmentVariable("FTX_URL").Replace("http", "ws"));
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose. The port is released at Stop, so it is free but not
            // reserved.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static Proc Start(string name, string variable, string format)
        {
            int port = FreePort();
            Proc p = new Proc(name, port.ToString());
            p.Out.WaitFor("stand-in on").Wait();
            Environment.SetEnvironmentVariable(variable, string.Format(format, port));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => p.Dispose();
            return p;
        }

        public static async Task<string> Trade(string coin, decimal price)
        {
            int mark = Exchange.Out.Mark;
            Exchange.Type($"{coin} {price}");
            // Trades are not confirmed: this waits a fixed 300 ms and returns whatever the
            // exchange printed.
            await Task.Delay(300).ConfigureAwait(false);
            return Exchange.Out.Since(mark);
        }
    }

    // The worker of this test process: workerId 7 in a copy of run/, trading ETH.
    public class WorkerFixture
    {
        public readonly Capture Output = new Capture();

        public WorkerFixture()
        {
            // The current directory of the whole test process changes. The worker reads Firestore/
            // and Quotes/ relative to it.
            Directory.SetCurrentDirectory(Paths.NewRunFolder());
            Console.SetOut(Output);
            Global.auth.SetIds("7", "test");
            Global.firestore.Initialize();
        }

        public const string Doc = "Firestore/galroza-server/StgPool/7.json";

        public async Task<StgBDS> Load(string stg, string items = "[]", string trades = "[]")
        {
            // With $$, single braces are literal JSON. stg follows a comma inside the stg object,
            // so it must be one or more members without a trailing comma.
            File.WriteAllText(Doc, $$"""{"account":"demo","stg":{"策略":"BDS","交易貨幣":"ETH",{{stg}}},"items":{{items}},"trades":{{trades}}}""");
            await Global.firestore.LoadWorkerData("7");
            Global.workStrategy.Start();
            Global.systemReady = true;
            return (StgBDS)Global.workStrategy;
        }

        public static QuoteEntry Quote(decimal price, DateTime time)
        {
            return new QuoteEntry { symbol = "ETHUSDT", price = price, timestamp = time };
        }

        public static async Task Until(Func<bool> done)
        {
            // This allows up to 100 checks, 100 ms apart, about 10 seconds.
            for (int i = 0; i < 100 && !done(); i++)
                await Task.Delay(100).ConfigureAwait(false);
            Assert.True(done());
        }

        public static string QuoteFile()
        {
            try
            {
                // A missing file also raises an IOException subclass. Returning "" keeps Until
                // polling.
                return File.ReadAllText("Quotes/Worker-7.quote");
            }
            catch (IOException)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Tests in this collection share one WorkerFixture, and xUnit runs them one at a time.
    /// </summary>
    [CollectionDefinition("worker")]
    public class WorkerCollection : ICollectionFixture<WorkerFixture>
    {
    }
}
