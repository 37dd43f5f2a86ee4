/*
 * Process-wide state shared by the worker classes: fixed Pub/Sub names, the loaded strategy,
 * single instances of the account, agent, auth, channel, Firestore, monitor and settings objects,
 * and the logging and fatal-error helpers. Derived trading values read the current strategy on
 * each access, so they change once a strategy is loaded.
 */
using System;
using log4net;

namespace calbeTia
{   
    public class Global
    {
        /// <summary>
        /// While false, ProgramExit removes the channel subscription on shutdown.
        /// </summary>
        public const bool KEEP_CHANNEL = false;

        public const string agentId = "srUqzcKq";

        public const string projectId = "your-project-id";

        public const string topicServer = "serverQ";
        public const string topicClient = "clientQ";

        public static string subscriptionId = "";

        public static StgBase workStrategy = null;

        /// <summary>
        /// Unit size of the current trade coin from settings; an unsupported coin triggers
        /// Global.Error and shutdown.
        /// </summary>
        public static decimal unitSize
        {
            get
            {
                return setting.GetUnit(tradeCoin);
            }
        }

        public static decimal tradePrecision
        {
            // Price step: 0.1 for BTC, and 0.01 for any other coin or when no strategy is loaded.
            get
            {   if (workStrategy != null && workStrategy.交易貨幣 == "BTC")
                    return  0.1M;
                else
                    return  0.01M;
            }
        }

        public static string tradeCoin
        {
            get
            {
                // Falls back to "ETH" until a strategy is loaded.
                return workStrategy?.交易貨幣 ?? "ETH";
            }
        }

        public static string baseCoin
        {
            get
            {
                return account.BaseCoin ?? "USDT";
            }
        }

        public static readonly ClsAccount account = new ClsAccount();
        public static readonly ClsAgent agent = new ClsAgent();
        public static readonly ClsAuth auth = new ClsAuth();
        public static readonly ClsChannel channel = new ClsChannel();
        public static readonly ClsFirestore firestore = new ClsFirestore();
        public static readonly ClsMonitor monitor = new ClsMonitor();
        public static readonly ClsSetting setting = new ClsSetting();

        /// <summary>
        /// Set by ClsMonitor.loopForever; RunCommand drops commands while it is false.
        /// </summary>
        public static bool systemReady = false;
        public static bool limitOrderEnabled = false;

        public static TimeSpan restartTime = new TimeSpan(23, 35, 10);

        public const string manualQuote = "MANUAL_QUOTE";

        public static ILog Log = null;

        #region 工具函式
        internal static string GetVersion()
        {
            Version v = typeof(Program).Assembly.GetName().Version;
            // Build counts days from the year-2000 epoch and Revision is zero-padded to five
            // digits, giving v{yy.MM.dd}.{revision}; for example, revision 42 shows as 00042.
            DateTime t = new DateTime(2000, 1, 1).Add(new TimeSpan(TimeSpan.TicksPerDay * v.Build));
            return string.Format("v{0:yy.MM.dd}.{1:00000}", t, v.Revision);
        }

        public static void AddInfo(string msg)
        {
            // The worker id is right-aligned to three characters, for example "[worker-  7]"; the
            // log file gets the message without this prefix.
            Console.WriteLine("[worker-{0,3}] {1:HH:mm:ss} {2}", auth.workerId, DateTime.Now, msg);

            if (Log != null)
                Log.Info(msg);
        }

        public static void Error(string fmt, params object[] args)
        {
            // fmt is a composite format string, so literal braces in it must be escaped or
            // String.Format throws.
            string cmsg = String.Format(fmt, args);

            Console.WriteLine("Error: " + cmsg);

            if (Log != null)
                Log.Error(cmsg);

            // Every error is fatal: the worker logs out, reports stop and exits after a one-second
            // delay.
            Program.ProgramExit(-1);
        }

        internal static void Assert(bool flag, string msg)
        {
            if (!flag)
                Error(msg);
        }
        #endregion
    }
}
