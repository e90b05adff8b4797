/*
 * Integration tests that work in a fresh temporary directory. It holds a local series record for
 * id 7, a grabber script that creates a file named grabbed, and settings pointing at in and out,
 * and the static constructor starts the shared service once. The tests poll the file system and
 * port 8888 until results appear, then check the enhanced XML, the web pages, the series list, a
 * forced grab and scheduler changes, all through the same Settings.Instance.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using XmltvEnhancer.Scheduler;
using Xunit;

namespace XmltvEnhancer.Tests
{
    // One class, as the jobs share Settings.Instance, the service and port 8888.
    public class JobTests
    {
        /// <summary>
        /// Shared tail: a matched show whose sub-title has no episode, which is reported as missed,
        /// and an unmatched show, which passes through untouched.
        /// </summary>
        private const string Rest = "<programme><title>Show</title><sub-title>Unknown</sub-title></programme><programme><title>Other</title></programme></tv>";
        private const string Listing = "<tv><programme><title>Show</title><sub-title>PILOT</sub-title><desc>old</desc><episode-num>x</episode-num></programme>" + Rest;
        /// <summary>
        /// The old episode-num is removed and desc is replaced. Season 1 episode 2 gives 0.1. and
        /// S01E02, and the icon joins the banner root with 1.jpg. PILOT matches Pilot because the
        /// name comparison ignores case.
        /// </summary>
        private const string Enhanced = "<tv><programme><title>Show</title><sub-title>PILOT</sub-title><desc>Overview</desc><episode-num system=\"xmltv_ns\">0.1.</episode-num>"
            + "<episode-num system=\"onscreen\">S01E02</episode-num><icon src=\"http://thetvdb.com/banners/1.jpg\" /></programme>" + Rest;
        private static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://localhost:8888/") };

        static JobTests()
        {
            var home = Path.Combine(Path.GetTempPath(), "xe-" + Guid.NewGuid());
            foreach (var dir in new[] { "tvdb/7", "in", "in2", "out" })
                Directory.CreateDirectory(Path.Combine(home, dir));
            // Set before Settings.Instance is first read, so settings.xml, the tvdb folder and the
            // relative source and destination paths all resolve inside this directory.
            Directory.SetCurrentDirectory(home);
            File.WriteAllText("tvdb/7/en.xml", "<Data><Episode><EpisodeName>Pilot</EpisodeName><SeasonNumber>1</SeasonNumber><EpisodeNumber>2</EpisodeNumber>"
                + "<Overview>Overview</Overview><filename>1.jpg</filename></Episode></Data>");
            File.WriteAllText("grab.sh", "#!/bin/sh\ntouch grabbed\n");
            // SetUnixFileMode is not supported on Windows; here it makes the script executable.
            File.SetUnixFileMode("grab.sh", UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var settings = Settings.Instance;
            settings.SourceDir = "in";
            settings.DestinationDir = "out";
            settings.XmltvGrabberPath = "./grab.sh";
            settings.AddSeason = settings.AddXmltvNs = settings.AddDescriptions = settings.AddPictures = settings.RemoveExistingEpisode = true;
            settings.SeriesList.Add(new SimpleMatcher("show", 7));
            // Started after the settings are filled in, because Start points the watcher at
            // SourceDir and schedules from the current cron settings.
            EnhancerService.Instance.Start();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails after 150 tries, about 15 seconds.
            for (var i = 0; !condition(); i++)
            {
                Assert.True(i < 150, "timed out");
                Thread.Sleep(100);
            }
        }

        private static string Send(string path, string form = null, bool ajax = false)
        {
            var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, path);
            if (form != null)
                request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            if (ajax)
                request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            return Client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        // Writes the listing into SourceDir and returns what the watcher wrote into DestinationDir.
        private static string WriteIntoSourceDir()
        {
            var output = Path.Combine(Settings.Instance.DestinationDir, "watched.xml");
            File.Delete(output);
            File.WriteAllText(Path.Combine(Settings.Instance.SourceDir, "watched.xml"), Listing);
            string text = null;
            // Waits for the closing tag, since the file can exist before the enhancer has finished
            // writing it.
            WaitFor(() => File.Exists(output) && (text = File.ReadAllText(output)).EndsWith("</tv>"));
            // Reparsed without formatting, so the comparison ignores the whitespace the save
            // added.
            return XElement.Parse(text).ToString(SaveOptions.DisableFormatting);
        }

        [Fact]
        public void Enhance_AddsEpisodeDataToListedShowsAndReportsMissedOnes()
        {
            File.WriteAllText("listing.xml", Listing);
            var enhancer = new XmltvEnhancer();
            enhancer.Enhance("listing.xml", "enhanced.xml");

            Assert.Equal(Enhanced, XElement.Load("enhanced.xml").ToString(SaveOptions.DisableFormatting));
            Assert.Equal(new[] { "Show - Unknown" }, enhancer.MissedShows);
        }

        [Fact]
        public void Service_WatchesSourceDirAndServesStatusSettingsSeriesListGrabAndLog()
        {
            Assert.Equal(Enhanced, WriteIntoSourceDir());
            // The status page lists MissedShows once the watcher has processed the listing.
            WaitFor(() => Send("/").Contains("Show - Unknown"));
            Assert.Matches("<pre>\\d{4}-\\d\\d-\\d\\d ", Send("/"));

            // DestinationDir=missing names no existing folder; the later checks expect
            // DestinationDir to stay out while SourceDir becomes in2.
            Send("/settings", "SourceDir=in2&DestinationDir=missing&AddSeason=true&AddXmltvNs=true&AddDescriptions=true"
                + "&AddPictures=true&RemoveExistingEpisode=true&XmltvGrabberPath=./grab.sh");
            Assert.Contains("value=\"in2\"", Send("/settings"));
            Assert.Contains("\"DestinationDir\":\"out\"", Send("/settings", null, true));
            Assert.Contains("<SourceDir>in2</SourceDir>", File.ReadAllText("settings.xml"));
            Assert.Equal(Enhanced, WriteIntoSourceDir());

            Assert.Contains("<td>Extra</td>", Send("/serieslist/create", "Name=Extra&TvdbId=8"));
            // Index 1 is the entry just created; the Ajax request gets the whole list back as
            // JSON, with that entry renamed.
            Assert.Equal("[{\"Name\":\"show\",\"TvdbId\":7},{\"Name\":\"Renamed\",\"TvdbId\":9}]", Send("/serieslist/update/1", "Name=Renamed&TvdbId=9", true));
            Assert.Contains("/serieslist/update/1\"", Send("/serieslist/update/1"));
            // Only two entries remain, so index 2 is out of range and gives 404.
            Assert.Equal(HttpStatusCode.NotFound, Client.GetAsync("/serieslist/delete/2").Result.StatusCode);
            Assert.Equal("[{\"Name\":\"show\",\"TvdbId\":7}]", Send("/serieslist/delete/1", null, true));
            Assert.DoesNotContain("Renamed", File.ReadAllText("settings.xml"));

            File.Delete("grabbed");
            var grab = Client.GetAsync("/forcegrab").Result;
            // The forced grab answers with a redirect that HttpClient follows to the log page.
            Assert.Equal("/log", grab.RequestMessage.RequestUri.AbsolutePath);
            Assert.Contains("Xmltv Enhancer started", grab.Content.ReadAsStringAsync().Result);
            WaitFor(() => File.Exists("grabbed"));
        }

        [Fact]
        public void Scheduler_BadCronTurnsCronOffAndCronTurnedOnLaterRunsTheGrabber()
        {
            var settings = Settings.Instance;
            settings.CronIsActive = true;
            // Its only firing time lies in the past, and the test expects Schedule to switch
            // CronIsActive off for it.
            settings.CronExpression = "0 0 20 1 1 ? 2020";
            new MyScheduler().Schedule();
            Assert.False(settings.CronIsActive);

            File.Delete("grabbed");
            settings.CronIsActive = true;
            // Fires every second, so the grabber should create the file well within the polling
            // timeout.
            settings.CronExpression = "* * * * * ?";
            settings.OnSettingsChanged();
            WaitFor(() => File.Exists("grabbed"));
            // Switched off again so the every-second trigger stops running the grabber during the
            // other tests.
            settings.CronIsActive = false;
            settings.OnSettingsChanged();
        }
    }
}
