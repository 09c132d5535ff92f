using System.IO;

namespace JalvaRia.Common.Media
{
    /// <summary>
    /// A music track: where it comes from (source and its id there), its tags, its file on disk
    /// and the database file row (ParentFile) it is uploaded as.
    /// </summary>
    public interface ITrack
    {
        long Id { get; }
        long Parent { get; }
        string Source { get; }
        string SourceId { get; }
        string Name { get; }
        string Artist { get; }
        string Album { get; }
        bool Selected { get; }
        FileInfo File { get; set; }
        FileEntity ParentFile { get; set; }
    }
}
