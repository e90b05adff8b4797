/*
 * Holds the program's settings as one lazily loaded instance. XmlSerializer reads it from
 * settings.xml in the current directory, and defaults are used when that file is absent. Callers
 * change the properties, call Save to write them back, and call OnSettingsChanged to let
 * subscribers such as the service react; nothing here does either of these on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace XmltvEnhancer
{
    public class Settings
    {
        private const string FileName = "settings.xml";
        private static Settings _instance;

        public static Settings Instance
        {
            get
            {
                if (_instance == null)
                    _instance = Load();
                return _instance;
            }
        }

        public event EventHandler SettingsChanged;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor, and any property absent from
        /// the file keeps the default set here.
        /// </summary>
        public Settings()
        {
            Language = "en";
            SeriesList = new List<SimpleMatcher>();
        }

        public string SourceDir { get; set; }
        public string DestinationDir { get; set; }
        public string Language { get; set; }
        public bool AddSeason { get; set; }
        public bool AddXmltvNs { get; set; }
        public bool AddDescriptions { get; set; }
        public bool AddPictures { get; set; }
        public bool RemoveExistingEpisode { get; set; }
        public string CronExpression { get; set; }
        public bool CronIsActive { get; set; }
        public string XmltvGrabberPath { get; set; }
        public List<SimpleMatcher> SeriesList { get; set; }

        private static Settings Load()
        {
            // The relative file name resolves against the current directory, so the working
            // directory decides which settings file is read and written.
            if (!File.Exists(FileName))
                return new Settings();
            using (var stream = File.OpenRead(FileName))
            {
                return (Settings) new XmlSerializer(typeof(Settings)).Deserialize(stream);
            }
        }

        public void Save()
        {
            using (var stream = File.Create(FileName))
            {
                new XmlSerializer(typeof(Settings)).Serialize(stream, this);
            }
        }

        public void OnSettingsChanged()
        {
            if (SettingsChanged != null)
                SettingsChanged(this, EventArgs.Empty);
        }
    }
}
