/*
 * Runs the enhancer as a long-lived service. Start opens the web host on localhost port 8888,
 * schedules the grabber and watches the source folder, so each created or changed XML listing is
 * enhanced into the destination folder under the same file name. A settings change reschedules the
 * grabber and points the watcher at the current SourceDir again. Everything reads the shared
 * Settings.Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nancy.Hosting.Self;
using NLog;
using XmltvEnhancer.Scheduler;

namespace XmltvEnhancer
{
    public class EnhancerService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static readonly EnhancerService Instance = new EnhancerService();

        private readonly NancyHost _host = new NancyHost(new Uri("http://localhost:8888/"));
        private readonly XmltvEnhancer _enhancer = new XmltvEnhancer();
        private readonly FileSystemWatcher _watcher = new FileSystemWatcher { Filter = "*.xml" };
        private MyScheduler _scheduler;

        public List<string> MissedShows
        {
            get { return _enhancer.MissedShows; }
        }

        public void Start()
        {
            _host.Start();
            _scheduler = new MyScheduler();
            _scheduler.Schedule();
            // Subscribed only after the scheduler exists, because OnSettingsChanged calls
            // Reschedule on it.
            Settings.Instance.SettingsChanged += OnSettingsChanged;
            _watcher.Created += OnListing;
            _watcher.Changed += OnListing;
            Watch();
            Logger.Info("Xmltv Enhancer started");
        }

        public void Stop()
        {
            _host.Stop();
            _watcher.EnableRaisingEvents = false;
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            _scheduler.Reschedule();
            Watch();
        }

        // Follows the current SourceDir.
        private void Watch()
        {
            _watcher.EnableRaisingEvents = false;
            // A missing SourceDir leaves the watcher disabled until a later settings change names
            // a folder that exists.
            if (!Directory.Exists(Settings.Instance.SourceDir))
                return;
            _watcher.Path = Settings.Instance.SourceDir;
            _watcher.EnableRaisingEvents = true;
        }

        private void OnListing(object sender, FileSystemEventArgs e)
        {
            try
            {
                // The output keeps the input's file name but goes into DestinationDir. Any
                // failure, including a DestinationDir that does not exist, is only logged, so the
                // watcher goes on handling later files.
                _enhancer.Enhance(e.FullPath, Path.Combine(Settings.Instance.DestinationDir, e.Name));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to enhance {0}", e.FullPath);
            }
        }
    }
}
