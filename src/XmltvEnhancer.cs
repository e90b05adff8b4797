/*
 * Rewrites an XMLTV listing. For each programme whose title a configured matcher accepts, it looks
 * up the series by id and language and finds the episode whose name equals the sub-title, ignoring
 * case. That episode supplies the episode numbers, description and picture, each as the settings
 * allow. Programmes with no matching episode are recorded in MissedShows, and the whole document
 * is saved to the output path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TvdbLib;

namespace XmltvEnhancer
{
    public class XmltvEnhancer
    {
        private const string BannerRoot = "http://thetvdb.com/banners/";
        private readonly TvdbHandler _tvdb = new TvdbHandler("tvdb");

        public readonly List<string> MissedShows = new List<string>();

        public void Enhance(string input, string output)
        {
            // Cleared on every call, so MissedShows covers only the most recent listing.
            MissedShows.Clear();
            var settings = Settings.Instance;
            var document = XDocument.Load(input);
            foreach (var programme in document.Root.Elements("programme"))
            {
                var title = (string) programme.Element("title");
                // The first matcher in SeriesList order that accepts the title wins.
                var matcher = settings.SeriesList.FirstOrDefault(m => m.Match(title));
                if (matcher == null)
                    continue;
                var subTitle = (string) programme.Element("sub-title");
                var series = _tvdb.GetSeries(matcher.TvdbId, settings.Language);
                var episode = series == null ? null : series.Episodes.FirstOrDefault(e => string.Equals(e.EpisodeName, subTitle, StringComparison.OrdinalIgnoreCase));
                if (episode == null)
                {
                    MissedShows.Add(string.Format("{0} - {1}", title, subTitle));
                    continue;
                }
                if (settings.RemoveExistingEpisode)
                    programme.Elements("episode-num").Remove();
                if (settings.AddXmltvNs)
                    programme.Add(new XElement("episode-num", new XAttribute("system", "xmltv_ns"), string.Format("{0}.{1}.", episode.SeasonNumber - 1, episode.EpisodeNumber - 1)));
                if (settings.AddSeason)
                    programme.Add(new XElement("episode-num", new XAttribute("system", "onscreen"), string.Format("S{0:00}E{1:00}", episode.SeasonNumber, episode.EpisodeNumber)));
                if (settings.AddDescriptions)
                    programme.SetElementValue("desc", episode.Overview);
                if (settings.AddPictures)
                    programme.Add(new XElement("icon", new XAttribute("src", BannerRoot + episode.BannerPath)));
            }
            document.Save(output);
        }
    }
}
