using System;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Command id plus text payload, serialized as JSON over the backup pipe.
    /// </summary>
    public class PipeMessage
    {
        public PipeMessage() { }
        public PipeMessage(UInt32 commandId, String payload)
        {
            CommandId = commandId;
            Payload = payload;
        }

        public UInt32 CommandId { get; set; }

        public String Payload { get; set; }

    }
}
