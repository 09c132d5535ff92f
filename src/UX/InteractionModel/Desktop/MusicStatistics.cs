using JalvaRia.SyncDrive.Domain.DataModel;

namespace UX.InteractionModel.Desktop
{
    /// <summary>
    /// How much of the music the user chose has reached the cloud.
    /// </summary>
    public class MusicStatistics
    {
        public MusicStatistics(IDBProvider db)
        {
            long uploaded, total, uploadedBytes, totalBytes;
            db.GetMusicFiles(out uploaded, out total, out uploadedBytes, out totalBytes);
            Stats = string.Format("{0} of {1} tracks uploaded ({2} of {3})", uploaded, total,
                DataModelUtilities.FormatSize(uploadedBytes), DataModelUtilities.FormatSize(totalBytes));
        }

        public string Stats { get; private set; }
    }
}
