// Stand-in for TvdbLib and TheTVDB's web service: reads the series records from a local folder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TvdbLib.Data;

namespace TvdbLib.Data
{
    public class TvdbSeries
    {
        public List<TvdbEpisode> Episodes { get; set; }
    }

    public class TvdbEpisode
    {
        public string EpisodeName { get; set; }
        public int SeasonNumber { get; set; }
        public int EpisodeNumber { get; set; }
        public string Overview { get; set; }
        public string BannerPath { get; set; }
    }
}

namespace TvdbLib
{
    public class TvdbHandler
    {
        private readonly string _folder;

        /// <summary>
        /// Takes the folder of local records, where TvdbLib's handler constructor takes an API key
        /// for the web service.
        /// </summary>
        public TvdbHandler(string folder)
        {
            _folder = folder;
        }

        public TvdbSeries GetSeries(int seriesId, string language)
        {
            var file = Path.Combine(_folder, seriesId.ToString(), language + ".xml");
            if (!File.Exists(file))
                return null;
            var episodes = XDocument.Load(file).Root.Elements("Episode").Select(e => new TvdbEpisode
            {
                EpisodeName = (string) e.Element("EpisodeName"),
                SeasonNumber = (int) e.Element("SeasonNumber"),
                EpisodeNumber = (int) e.Element("EpisodeNumber"),
                Overview = (string) e.Element("Overview"),
                BannerPath = (string) e.Element("filename")
            });
            return new TvdbSeries { Episodes = episodes.ToList() };
        }
    }
}
