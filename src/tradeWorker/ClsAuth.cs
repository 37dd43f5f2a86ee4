/*
 * Prepares process identity and logging for one worker. GoogleCredential points the Google client
 * libraries at a key file in the application directory. SetIds records the worker and server ids,
 * a fresh UUID and the process id, then redirects the log4net file appender to a per-worker log
 * before assigning Global.Log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Google.Cloud.Firestore;
using Google.Cloud.PubSub.V1;
using Google.Protobuf.WellKnownTypes;
using log4net;
using log4net.Appender;

namespace calbeTia
{
    public class ClsAuth
    {
        public string? workerId { get; set; }
        public string? serverId { get; set; }
        public String? UUID { get; set; }
        public int processId { get; set; }

        /// <summary>
        /// Google Cloud clients read GOOGLE_APPLICATION_CREDENTIALS when they are built, so this
        /// must run before Firestore or Pub/Sub clients are created.
        /// </summary>
        public void GoogleCredential()
        {
            String path = AppDomain.CurrentDomain.BaseDirectory + "galroza-server.json";
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", path);
        }
        public void SetIds(String workerId, String serverId)
        {
            this.serverId = serverId;
            this.workerId = workerId;
            UUID = System.Guid.NewGuid().ToString();
            processId = Process.GetCurrentProcess().Id;

            string logfile = "Log/calbeTia-"+ workerId +".log";

            log4net.Config.XmlConfigurator.Configure(new FileInfo("log4net.xml"));
            // Assumes the first appender configured in log4net.xml is a RollingFileAppender;
            // otherwise the cast throws. ActivateOptions is needed for the new File path, e.g.
            // "Log/calbeTia-w1.log" for workerId "w1", to take effect.
            RollingFileAppender appender = (RollingFileAppender)log4net.LogManager.GetRepository().GetAppenders()[0];
            appender.File = logfile;
            appender.ActivateOptions();

            Global.Log = log4net.LogManager.GetLogger("");
            Global.AddInfo("Start log " + logfile);

            Global.AddInfo("serverId: " + serverId);
            Global.AddInfo("workerId: " + workerId);
            Global.AddInfo("UUID: " + UUID);
            Global.AddInfo($"ProcessId: {processId}");
        }
    }
}
