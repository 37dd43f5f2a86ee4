/*
 * Entry point of the worker, taking a worker id and a server id. In order, it sets credentials,
 * loads worker data from Firestore, starts the strategy, logs in, starts listening for commands
 * and enters the monitor's endless loop. Ctrl-C, a stop command, Global.Error and exceptions
 * caught in Main all end through ProgramExit; a bad argument count exits at once.
 */
using System;
using System.Threading.Tasks;

namespace calbeTia
{
    public class Program
    {
        #region Main and relative functions
        static void Usage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("  ftxWorker.exe workerId serverId");
            System.Environment.Exit(-1);
        }

        public static async Task Main(string[] args)
        {
            try
            {
                Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);
                // Any other argument count prints usage and exits with -1 before anything is
                // initialized.
                if (args.Length != 2)
                    Usage();

                // --- Firebase initialization
                Global.auth.GoogleCredential();
                Global.auth.SetIds(args[0], args[1]);
                    
                Global.firestore.Initialize();
                await Global.firestore.LoadWorkerData(Global.auth.workerId);
                // workStrategy is dereferenced here, so if loading leaves it null the exception
                // ends in the catch below.
                Global.workStrategy.啟動時間 = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                Global.workStrategy.Start();

                // --- login
                await Global.agent.DoLogin(Global.account);

                // --- 上線接收指令
                await Global.channel.Listen();

                // --- 正式進入無窮回圈
                await Global.monitor.loopForever();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
                // ProgramExit returns after only scheduling the exit, so Main must not return and
                // end the process first.
                ProgramExit(-1);
                await Task.Delay(System.Threading.Timeout.Infinite);  // DelayExit ends the process
            }
        }
        #endregion

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Global.AddInfo("Ctrl-C is pressed.");
            // e.Cancel stays false, so the runtime ends the process once this handler returns; the
            // blocking shutdown calls in ProgramExit finish before that.
            ProgramExit(0);
        }

        public static void ProgramExit(int code)
        {
            // Each step is waited on synchronously, so logout, the stop notice and subscription
            // removal complete in this order before the exit is scheduled.
            Global.agent.DoLogout().Wait();
            Global.monitor.SendStatus("notify", "stop").Wait();
            if (!Global.KEEP_CHANNEL)
                Global.channel.RemoveSubscription().Wait();
            Global.AddInfo("Stop Worker.");

            // Fire-and-forget: the caller keeps running for about one second until
            // Environment.Exit.
            _ = DelayExit(code);
        }

        public static async Task DelayExit(int code)
        {
            await Task.Delay(1000);
            Environment.Exit(code);
        }
    }
}
