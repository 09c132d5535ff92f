using System;
using System.IO;
using System.Text;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging.PipeLogging
{
    /// <summary>
    /// Implements the pipe-logging event
    /// </summary>
    public class CPipeLogEvent
    {
        /// <summary>
        /// The component field is 10 characters. The struct reserves one extra char for a
        /// terminator.
        /// </summary>
        public const int COMPONENT_LENGTH = 10;
        public const int TRACE_TEXT_LENGTH = 2000;

        /// <summary>
        /// Defines the standard unmanaged buffer used for logging output
        /// </summary>
        public struct StEvent
        {
            public int ID;
            /// <summary>
            /// fixed char fields are UTF-16, so the 11 chars here take 22 bytes.
            /// </summary>
            unsafe public fixed char szComponent[CPipeLogEvent.COMPONENT_LENGTH + 1];
            public int iSeverity;
            public SystemTime Time;
            unsafe public fixed char szText[TRACE_TEXT_LENGTH + 1];
        };

        /// <summary>
        /// Defines the standard OS/Windows date/time container
        /// </summary>
        public struct SystemTime
        {
            public UInt16 wYear;
            public UInt16 wMonth;
            public UInt16 wDayOfWeek;
            public UInt16 wDay;
            public UInt16 wHour;
            public UInt16 wMinute;
            public UInt16 wSecond;
            public UInt16 wMilliseconds;
        }

        // Object data
        protected int _ID;
        protected string _sComponent;
        protected Severity _eSeverity;
        protected DateTime _oTime;
        protected string _sText;
        protected byte[] _Buffer;

        // Constructor
        /// <summary>
        /// Creates a log event stamped with the current time.
        /// </summary>
        /// <param name="iID">The ID of the log entry</param>
        /// <param name="sComponent">The component recording the log entry</param>
        /// <param name="eSeverity">The Severity of the log entry</param>
        /// <param name="sText">The log messages</param>
        public CPipeLogEvent(int iID, string sComponent, Severity eSeverity, string sText)
        {
            _ID = iID;
            _sComponent = sComponent;
            _eSeverity = eSeverity;
            _sText = sText;
            _oTime = DateTime.Now;
        }

        // Properties
        /// <summary>
        /// Property wrapper for the event ID
        /// </summary>
        public int ID
        {
            get
            {
                return _ID;
            }
        }
        /// <summary>
        /// Property wrapper for the component
        /// </summary>
        public string Component
        {
            get
            {
                return _sComponent;
            }
        }
        /// <summary>
        /// Property wrapper for the serverity of the log message
        /// </summary>
        public Severity Severity
        {
            get
            {
                return _eSeverity;
            }
        }
        /// <summary>
        /// Property wrapper for the date/time stamp of the log entry
        /// </summary>
        public DateTime Time
        {
            get
            {
                return _oTime;
            }
        }
        /// <summary>
        /// Property wrapper for the loggeed text
        /// </summary>
        public string Text
        {
            get
            {
                return _sText;
            }
        }
        /// <summary>
        /// Accessor for the byte buffer laid out as the unmanaged event
        /// </summary>
        public unsafe byte[] Buffer
        {
            get
            {
                if (_Buffer == null)
                {
                    // Create the log event buffer of the correct (unmanaged) size
                    _Buffer = new byte[sizeof(StEvent)];

                    // Create a memory stream around the buffer
                    MemoryStream oMemory = new MemoryStream(_Buffer);

                    // Create a BinaryWriter around the memory stream to generate the buffer layout
                    BinaryWriter oWriter = new BinaryWriter(oMemory, Encoding.Unicode);
                    oWriter.Write(_ID);
                    // The component is written from offset 4, cut to its 10 chars, so the slot's
                    // last char stays zero as a terminator.
                    oWriter.Write(_sComponent.Substring(0, Math.Min(_sComponent.Length, COMPONENT_LENGTH)).ToCharArray());
                    // Offset 28 is where iSeverity lies: ID (4) plus 22 component bytes is 26,
                    // padded up to 4-byte alignment.
                    oWriter.Seek(28, SeekOrigin.Begin);
                    oWriter.Write((int)_eSeverity);
                    // The eight 16-bit values match the SystemTime layout. They are written as
                    // Int16, which gives the same bytes as UInt16 for these ranges.
                    oWriter.Write((Int16)_oTime.Year);
                    oWriter.Write((Int16)_oTime.Month);
                    oWriter.Write((Int16)_oTime.DayOfWeek);
                    oWriter.Write((Int16)_oTime.Day);
                    oWriter.Write((Int16)_oTime.Hour);
                    oWriter.Write((Int16)_oTime.Minute);
                    oWriter.Write((Int16)_oTime.Second);
                    oWriter.Write((Int16)_oTime.Millisecond);
                    // Text is cut to 1000 chars (2000 bytes), so the rest of the 2001-char slot
                    // stays zero and acts as a terminator.
                    if (_sText.Length > (TRACE_TEXT_LENGTH/2))
                    {
                        oWriter.Write(_sText.Substring(0, (TRACE_TEXT_LENGTH/2)).ToCharArray());
                    }
                    else
                    {
                        oWriter.Write(_sText.ToCharArray());
                    }
                }

                // The buffer is built once and cached, so the event time reflects creation, not
                // send.
                return _Buffer;
            }
        }
    }
}
