using System.Collections.Generic;

namespace JalvaRia.Common
{
    /// <summary>
    /// Receives the progress of a chunked upload and keeps the chunks already sent, so that an
    /// interrupted upload can resume.
    /// </summary>
    public interface IAsyncCallBack
    {
        List<IIoOperationEntity> Operations { get; }
        void Progress(long progress, long size);
        void Persist(long size, string token, string checksum);
        void ClearIoOperations();
    }
}
