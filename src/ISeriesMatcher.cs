/*
 * Pairs a series name and id with a test of listing titles.
 */
namespace XmltvEnhancer
{
    public interface ISeriesMatcher
    {
        string Name { get; set; }
        int TvdbId { get; set; }
        bool Match(string name);
    }
}
