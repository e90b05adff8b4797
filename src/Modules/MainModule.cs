/*
 * Serves the application's web pages through Nancy routes: a dashboard of missed shows and recent
 * log lines, a page that starts the external grabber program, the full in-memory log, and a
 * settings page that reads and updates configuration. Every route reads or writes shared static
 * state: the Settings.Instance and EnhancerService.Instance singletons, the "memorylog" NLog
 * memory target and one grabber Process handle. A settings update binds the posted form, copies
 * the accepted fields onto the singleton, saves it and then raises its change notification.
 */
using NLog;
using NLog.Targets;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Responses;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace XmltvEnhancer.Modules
{
    public class MainModule : NancyModule
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Requires the NLog configuration to define a MemoryTarget named "memorylog"; the
        /// dashboard and log routes read its Logs.
        /// </summary>
        private static MemoryTarget _memorylogger = LogManager.Configuration.FindTargetByName("memorylog") as MemoryTarget;
        /// <summary>
        /// Shared by all requests, so the "/forcegrab" route can tell whether a grabber it started
        /// is still running.
        /// </summary>
        private static Process _process;

        public MainModule()
        {
            this.Get["/"] = parameters =>
            {
                dynamic model = new System.Dynamic.ExpandoObject();
                model.MissedShows = EnhancerService.Instance.MissedShows;
                // Keeps only the newest ten entries, e.g. with 25 entries it skips 15 and takes
                // the last 10; with 4 it skips none.
                model.Log = _memorylogger.Logs.Skip(Math.Max(0, _memorylogger.Logs.Count() - 10)).Take(10);
                return View["index", model];
            };
            this.Get["/forcegrab"] = x =>
            {
                try
                {
                    var startInfo = new ProcessStartInfo(Settings.Instance.XmltvGrabberPath) { CreateNoWindow = true };
                    // A second grab is refused while the previously started process has not
                    // exited.
                    if (_process != null && !_process.HasExited)
                    {
                        Logger.Info("Already grabbing...");
                        return Response.AsRedirect("/log", RedirectResponse.RedirectType.SeeOther);
                    }
                    Logger.Info("Start Process {0}", Settings.Instance.XmltvGrabberPath);
                    // Process.Start returns once the program is launched, so the request does not
                    // wait for the grab to finish.
                    _process = Process.Start(startInfo);
                    Logger.Info("EndProcess");
                }
                catch (Exception ex)
                {
                    Logger.WarnException("Failed to Start manual grab", ex);
                }
                // A 303 See Other makes the browser follow up with a GET of the log page, whether
                // or not the start succeeded.
                return Response.AsRedirect("/log", RedirectResponse.RedirectType.SeeOther);
            };
            this.Get["/log"] = x =>
            {
                return View["log", _memorylogger.Logs];
            };

            this.Get["/settings"] = p =>
            {
                // Script requests get a JSON object of the settings fields; normal page loads get
                // the rendered view.
                if (Request.IsAjaxRequest())
                {
                    object model = CreateSettingsModel();
                    return Response.AsJson(model);
                }
                else
                {
                    return View["settings", Settings.Instance];
                }
            };

            this.Post["/settings"] = p =>
            {
                Settings settings = this.Bind<Settings>();

                // A directory is replaced only when it is non-blank and exists; otherwise the
                // stored value is kept.
                if (IsValidDirectory(settings.SourceDir))
                    Settings.Instance.SourceDir = settings.SourceDir;
                if (IsValidDirectory(settings.DestinationDir))
                    Settings.Instance.DestinationDir = settings.DestinationDir;
                Settings.Instance.Language = settings.Language;
                Settings.Instance.AddSeason = settings.AddSeason;
                Settings.Instance.AddXmltvNs = settings.AddXmltvNs;
                Settings.Instance.AddDescriptions = settings.AddDescriptions;
                Settings.Instance.AddPictures = settings.AddPictures;
                Settings.Instance.RemoveExistingEpisode = settings.RemoveExistingEpisode;

                Settings.Instance.CronExpression = settings.CronExpression;
                Settings.Instance.CronIsActive = settings.CronIsActive;

                Settings.Instance.XmltvGrabberPath = settings.XmltvGrabberPath;
                // Saves first, then notifies listeners of the change.
                Settings.Instance.Save();
                Settings.Instance.OnSettingsChanged();

                if (Request.IsAjaxRequest())
                {
                    object model = CreateSettingsModel();
                    return Response.AsJson(model);
                }
                else
                {
                    return View["settings", Settings.Instance];
                }
            };
        }

        /// <summary>
        /// Copies eleven settings fields into an ExpandoObject so the JSON reply contains just
        /// these fields.
        /// </summary>
        private static dynamic CreateSettingsModel()
        {
            dynamic model = new System.Dynamic.ExpandoObject();
            model.SourceDir = Settings.Instance.SourceDir;
            model.DestinationDir = Settings.Instance.DestinationDir;
            model.Language = Settings.Instance.Language;
            model.AddSeason = Settings.Instance.AddSeason;
            model.AddXmltvNs = Settings.Instance.AddXmltvNs;
            model.AddDescriptions = Settings.Instance.AddDescriptions;
            model.AddPictures = Settings.Instance.AddPictures;
            model.RemoveExistingEpisode = Settings.Instance.RemoveExistingEpisode;
            model.XmltvGrabberPath = Settings.Instance.XmltvGrabberPath;
            model.CronExpression = Settings.Instance.CronExpression;
            model.CronIsActive = Settings.Instance.CronIsActive;
            return model;
        }
        private static bool IsValidDirectory(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
                return false;
            // Relative paths are resolved against the process's current directory before the
            // existence check.
            var path = Path.GetFullPath(dir);
            return Directory.Exists(path);
        }

    }
}
