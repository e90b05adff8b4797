/*
 * Decides whether a programme title belongs to a series by a case-insensitive substring test
 * against a stored name, and carries a TvdbId for that series.
 */
using System;
using System.Linq;

namespace XmltvEnhancer
{
    public class SimpleMatcher : ISeriesMatcher
    {
        public SimpleMatcher(string name, int id)
            : this(name)
        {
            TvdbId = id;
        }

        public SimpleMatcher(string name)
        {
            Name = name;
        }

        public SimpleMatcher()
        {
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        private int _id;
        public int TvdbId
        {
            get { return _id; }
            set { _id = value; }
        }

        public bool Match(string name)
        {
            // Both sides are lower-cased, so Name "lost" matches "LOST - Pilot".
            return name.ToLower().Contains(this.Name.ToLower());
        }
    } 
}
