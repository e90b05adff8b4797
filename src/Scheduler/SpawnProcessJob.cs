/*
 * A Quartz job that starts the configured grabber program with no window and returns at once,
 * without waiting for it to exit. A failure to start is logged instead of being passed back to the
 * scheduler.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NLog;
using Quartz;

namespace XmltvEnhancer.Scheduler
{
    public class SpawnProcessJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Start Process {0}", Settings.Instance.XmltvGrabberPath);
                Process.Start(new ProcessStartInfo(Settings.Instance.XmltvGrabberPath) { CreateNoWindow = true });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to start scheduled grab");
            }
            return Task.FromResult(0);
        }
    }
}
