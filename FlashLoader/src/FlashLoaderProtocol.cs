using System;
using System.Threading;

namespace FlashLoader
{
    /// <summary>
    /// Event arguments used when Log event occured in FlashLoader.
    /// </summary>
    public class LogEventArgs
    {
        private string log;
        private int detector;
        /// <summary>
        /// LogEventArgs constructor.
        /// </summary>
        /// <param name="log">Log message.</param>
        /// <param name="detector">Detector address.</param>
        public LogEventArgs(string log, int detector)
        {
            this.detector = detector;
            this.log = log;
        }
        /// <summary>
        /// Log message.
        /// </summary>
        public string Log
        {
            get
            {
                return log;
            }
        }
        /// <summary>
        /// Detector address.
        /// </summary>
        public int Detector
        {
            get
            {
                return detector;
            }
        }
    }

    /// <summary>
    /// FlashLoader protocol frame.
    /// </summary>
    public class FlashLoaderFrame : Frame
    {
        /// <summary>
        /// Function to count checksum.
        /// </summary>
        /// <returns>Byte array that contains 2 bytes of checksum.</returns>
        protected override byte[] GetChecksum()
        {
            // The checksum covers the command byte, the payload length byte and the payload bytes,
            // in that order; the address is not included, so one frame body gives the same CRC for
            // any detector.
            ushort crcCode;
            Crc.CRCSession crcSession = crc.GetSession();
            crcSession.PutByte(command);
            crcSession.PutByte(payloadSize);
            // Only the first payloadSize bytes are hashed; any bytes past that count in the
            // payload buffer do not affect the checksum.
            for (int i = 0; i < payloadSize; ++i)
                crcSession.PutByte(payload[i]);
            // Done appends two zero bytes before returning, so the receiver must use the same
            // augmented form to match.
            crcCode = crcSession.Done();
            // The 16-bit CRC is returned high byte first, e.g. 0x1A2B becomes { 0x1A, 0x2B }.
            return new byte[]{ (byte)(crcCode >> 8), (byte)crcCode };
        }

        /// <summary>
        /// FlashLoader protocol frame constructor.
        /// </summary>
        /// <param name="address">Destination address.</param>
        /// <param name="command">Command.</param>
        public FlashLoaderFrame(byte address, byte command)
            : base(address, command)
        {
        }

        /// <summary>
        /// FlashLoader protocol frame constructor.
        /// </summary>
        /// <param name="raw">Raw data of another frame.</param>
        /// <param name="length">Raw data length.</param>
        public FlashLoaderFrame(byte[] raw, int length)
            : base(raw, length)
        {
        }

        /// <summary>
        /// Crc used to count checksums of the message.
        /// </summary>
        protected static Crc crc = new Crc();

        /// <summary>
        /// Flash loader broadcast address.
        /// Message will be processed by all the detectors.
        /// </summary>
        public static byte ADR_BROADCAST = 0x00;
		/// <summary>
		/// Command to check FlashLoader presence.
		/// </summary>
		public static byte CMD_CHECKFLD = 0x01;
		/// <summary>
		/// Command to erase one page of memory.
		/// </summary>
		public static byte CMD_ERASE = 0x02;
		/// <summary>
		/// Command to send data to one page of memory.
		/// </summary>
		public static byte CMD_SENDDATA = 0x03;
		/// <summary>
		/// Command to check for missing packets.
		/// </summary>
		public static byte CMD_CHECKFRAMES = 0x04;
		/// <summary>
		/// Command to run program in EEPROM.
		/// </summary>
		public static byte CMD_RUNPROGRAM = 0x05;
        /// <summary>
        /// Command used to display wait controll while loading.
        /// </summary>
        public static byte CMD_WAIT = 0x06;
        /// <summary>
        /// Command to stop watchdog timer.
        /// </summary>
        public static byte CMD_STOPWATCHDOG = 0x07;
    }

    /// <summary>
    /// Event arguments used when Finished event occured in FlashLoader.
    /// </summary>
    public class FinishedEventArgs:EventArgs
    {
        /// <summary>
        /// All detectors were properly loaded.
        /// </summary>
        public const int STATUS_OK         = 0;
        /// <summary>
        /// There was none detector found.
        /// </summary>
        public const int STATUS_NODETFOUND = 1;

        private int status;
        /// <summary>
        /// Status of Finished event.
        /// It can be STATUS_OK or STATUS_NODETFOUND.
        /// </summary>
        public int Status
        {
            get
            {
                return status;
            }
        }
        /// <summary>
        /// FinishedEventArgs constructor.
        /// </summary>
        /// <param name="status">
        /// Status of Finished event.
        /// It can be STATUS_OK or STATUS_NODETFOUND.
        /// </param>
        public FinishedEventArgs(int status)
        {
            this.status = status;
        }
    }

    /// <summary>
    /// Counts CRC codes.
    /// </summary>
    public class Crc
    {
        private ushort[] table;
        /// <summary>
        /// Changing this key changes every table entry and so every checksum, and frames will no
        /// longer match the detectors.
        /// </summary>
        private ushort key = 0x8003;

        /// <summary>
        /// Builds table used to count crc codes.
        /// </summary>
        public Crc()
        {
            // One entry per possible byte value, so PutByte can index the table with any byte
            // without a range check.
            table = new ushort[256];
            for (ushort i = 0; i < 256; ++i)
            {
                // Each entry is the byte placed in the high half of a 16-bit register and shifted
                // through eight rounds of polynomial division.
                ushort code = (ushort)(i << 8);
                for(int j = 0; j < 8; ++j)
                {
                    // The top bit is tested before the shift because the shift drops it; when it
                    // was set, the key is XORed in.
                    bool msb = ((code & 0x8000)!= 0);
                    code <<= 1;
                    if(msb)
                        code ^= key;
                }
                table[i] = code;
            }
        }

        /// <summary>
        /// Gets data from table.
        /// </summary>
        public ushort this[byte index]
        {
            get
            {
                return table[index];
            }
        }

        /// <summary>
        /// Creates new instance of CRC algorithm object.
        /// </summary>
        /// <returns>CRC session.</returns>
        public CRCSession GetSession()
        {
            return new CRCSession(this);
        }

        /// <summary>
        /// 2 helpful methos to count new crc code. Recreate algorithm.
        /// </summary>
        public class CRCSession
        {
			/// <summary>
			/// Selected table.
			/// </summary>
            private Crc crc;
			/// <summary>
			/// Crc value.
			/// </summary>
            private ushort crcCode;
			/// <summary>
			/// Create new CRCSession instance.
			/// </summary>
			/// <param name="crc">Table in which algorithm operates.</param>
            public CRCSession(Crc crc)
            {
                this.crc = crc;
                // A session always starts from zero, so each frame needs its own session from
                // GetSession.
                this.crcCode = 0;
            }
            /// <summary>
            /// Add one byte to CRC session.
            /// </summary>
            /// <param name="b">New byte in CRC session.</param>
            public void PutByte(byte b)
            {
                // The top byte of the running code, mixed with the new byte, selects the table
                // entry; the low byte moves up and the old top byte is discarded.
                byte index = (byte)(crcCode >> 8);
                index ^= b;
                crcCode = (ushort)((crcCode << 8) ^ crc[index]);
            }
            /// <summary>
            /// Finalization of crc code.
            /// </summary>
            /// <returns>Crc code.</returns>
            public ushort Done()
            {
                // Two zero bytes flush the last 16 bits of input through the register; calling
                // Done again on the same session would feed two more zeros and give a different
                // value.
                this.PutByte(0);
                this.PutByte(0);
                return crcCode;
            }
        }
    }

    /// <summary>
    /// Provides functions to send FlashLoader messages frames to Port.
    /// </summary>
    public class FlashLoaderProtocol
    {
        /// <summary>
        /// Port on which messages will be sended.
        /// </summary>
        private Port m_port;
        /// <summary>
        /// Wait command frame.
        /// </summary>
        private FlashLoaderFrame waitFrame = new FlashLoaderFrame(FlashLoaderFrame.ADR_BROADCAST, FlashLoaderFrame.CMD_WAIT);

        /// <summary>
        /// FlashLoaderProtocol constructor.
        /// </summary>
        /// <param name="port">Port object to work with.</param>
        public FlashLoaderProtocol(Port port)
        {
            m_port = port;
        }

        /// <summary>
        /// Sends frame to detectors.
        /// </summary>
        /// <param name="frame">Frame to send.</param>
        public void SendFrame(Frame frame)
        {
            m_port.SendFrame(frame);
        }

        /// <summary>
        /// Sends frame and grab reply frame.
        /// </summary>
        /// <param name="frame">Frame to send.</param>
        /// <returns>Response frame.</returns>
        public Frame SendRecvFrame(Frame frame)
        {
            return m_port.SendRecvFrame(frame);
        }

        /// <summary>
        /// Sends RESET frame with selected address.
        /// </summary>
        /// <param name="address">Detector address to set.</param>
        public void Init(byte address)
        {
            // The numeric command here belongs to the ElmevoFrame protocol, not to the
            // FlashLoader command set.
            Frame frame = new ElmevoFrame(address, 175);
            SendFrame(frame);
            // The 300 ms pause gives the detector time to act on the reset before the next frame
            // is sent.
            Thread.Sleep(300);
        }

        /// <summary>
        /// Sends CheckFlashLoader frame.
        /// Frame is sent with the address of connected detector.
        /// </summary>
        /// <param name="address">Detector address.</param>
        /// <returns>FlashLoader frame response.</returns>
       public FlashLoaderFrame CheckFlashLoader(byte address)
        {
            FlashLoaderFrame frame = new FlashLoaderFrame(address, 
                                                          FlashLoaderFrame.CMD_CHECKFLD);
            // The cast throws InvalidCastException if the port returns a reply that is not a
            // FlashLoaderFrame.
            return (FlashLoaderFrame)SendRecvFrame(frame);
        }

        /// <summary>
        /// Erases selected pages in EEPROM.
        /// </summary>
        /// <param name="address">Detector address.</param>
        /// <param name="from">Start page.</param>
        /// <param name="to">End page.</param>
        public void EraseFlash(byte address, byte from, byte to)
        {
            FlashLoaderFrame frame = new FlashLoaderFrame(address, 
                                                          FlashLoaderFrame.CMD_ERASE);
            // With from and to both zero the frame carries no page numbers; otherwise each page
            // from from to to inclusive is listed, one byte per page.
            if (from != 0 || to != 0)
            {
                // The counter is an int so the loop still ends when to is 255; with a byte counter
                // it would wrap to 0 and never stop. If from is greater than to, no pages are
                // added.
                for (int i = from; i <= to; ++i)
                    frame.AddData((byte)i);
            }
            SendFrame(frame);
        }

        /// <summary>
        /// Sends CheckMissingPackets frame to get BITMAP_ACK frame response.
        /// Frame is sent with the address of connected detector.
        /// </summary>
        /// <param name="address">Detector address.</param>
        /// <param name="packets">Number of last VALID packets - 2 bytes int frame</param>
        /// <returns>FlashLoader frame response.</returns>
        public FlashLoaderFrame CheckMissingPackets(byte address, ushort packets)
        {
            FlashLoaderFrame frame = new FlashLoaderFrame(address, 
                                                          FlashLoaderFrame.CMD_CHECKFRAMES);
            // The packet count is added through the ushort overload of AddData, so it takes two
            // bytes of payload.
            frame.AddData(packets);
            // As in CheckFlashLoader, the reply must be a FlashLoaderFrame or the cast throws.
            return (FlashLoaderFrame)SendRecvFrame(frame);
        }

        /// <summary>
        /// Sends RunProgram frame.
        /// Frame is sent with the address of connected detector.
        /// </summary>
        /// <param name="address">Detector address.</param>
        public void RunProgram(byte address)
        {
            FlashLoaderFrame frame = new FlashLoaderFrame(address, 
                                                          FlashLoaderFrame.CMD_RUNPROGRAM);
            SendFrame(frame);
        }

        /// <summary>
        /// Sends Wait frame to display displaying wait controll.
        /// </summary>
        /// <param name="address">Detector address.</param>
        public void Wait(byte address)
        {
            SendFrame(new FlashLoaderFrame(address, FlashLoaderFrame.CMD_WAIT));
        }

        /// <summary>
        /// Sends FlashLoaderFrame to stop watchdog timer.
        /// </summary>
        /// <param name="address">Detector address.</param>
        public void StopWatchdog(byte address)
        {
            FlashLoaderFrame frame = new FlashLoaderFrame(address, 
                                                          FlashLoaderFrame.CMD_STOPWATCHDOG);
            SendFrame(frame);
        }
    }
}
