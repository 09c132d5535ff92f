using System;
using System.Text;
using System.Web.Script.Serialization;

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

        /// <summary>
        /// The message as the pipe carries it: JSON in UTF-16 little-endian, without a byte-order
        /// mark.
        /// </summary>
        public byte[] ToPipeBytes()
        {
            return new UnicodeEncoding().GetBytes(new JavaScriptSerializer().Serialize(this));
        }

    }
}
