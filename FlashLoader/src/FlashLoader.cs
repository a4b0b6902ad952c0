/*
 * Runs a flash-programming session over a serial port on a worker thread, and defines the telegram
 * format it uses. FlashLoader splits a memory image into numbered broadcast frames, sends init and
 * stop-watchdog broadcasts, and probes each address in a range to find detectors. It then
 * broadcasts wait frames until the caller's thread has chosen detectors, erases flash and repeats
 * rounds. Each round sends every frame whose bit in m_packets is clear, then asks each chosen
 * detector which packets it lacks and clears those bits. Outcomes reach the caller only through
 * events raised on the worker thread, and the run ends by broadcasting run-program and closing the
 * port. Frame holds the byte layout and checksum check, and ElmevoFrame adds a one-byte additive
 * checksum; native imports and error codes are declared next to them.
 */
namespace FlashLoader
{
    using System;
    using System.Collections;
    using System.Threading;

    /// <summary>
    /// Progress data for one sent frame: its index in the frame list, the start offset decoded from
    /// its payload, its payload length, its 1-based position in the current round and the number of
    /// frames sent in that round.
    /// </summary>
    public class PacketSentEventArgs : EventArgs
    {
        private int packet;
        private int start;
        private int size;
        private int packetinround;
        private int packetsinround;

        public PacketSentEventArgs(int packet, int start, int size, int packetinround, int packetsinround)
        {
            this.packet = packet;
            this.start = start;
            this.size = size;
            this.packetinround = packetinround;
            this.packetsinround = packetsinround;
        }

        public int Packet
        {
            get
            {
                return this.packet;
            }
        }
        public int Start
        {
            get
            {
                return this.start;
            }
        }
        public int Size
        {
            get
            {
                return this.size;
            }
        }
        public int PacketInRound
        {
            get
            {
                return this.packetinround;
            }
        }
        public int PacketsInRound
        {
            get
            {
                return this.packetsinround;
            }
        }
    }

    /// <summary>
    /// Native entry points and return codes of the communication library. The FlashLoader class in
    /// this file talks through Port and FlashLoaderProtocol and calls none of them itself.
    /// </summary>
    public class ELMEVOCommDLL
    {
        /// <summary>
        /// The Out attribute makes the marshaler copy native writes back into buf, so the caller
        /// must supply an array of at least len bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern void AC_NET_GetMem([System.Runtime.InteropServices.Out] byte[] buf, uint adr, uint len);

        // port handling dll entry points

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern void AC_EnumPorts(out uint ports, out uint inuse);

        /// <summary>
        /// recvBuf is copied back after the call, and both buffer lengths are passed separately, so
        /// each array must be at least as long as its stated length.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int AC_sendrecv(
            int portHandle,
            byte[] sendBuf,
            int sendBufLen,
            [System.Runtime.InteropServices.OutAttribute()] byte[] recvBuf,
            int recvBufLen,
            int sendTimeout,
            int recvTimeout);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int AC_send(
            int portHandle,
            byte[] sendBuf,
            int sendBufLen,
            int sendTimeout);

        /// <summary>
        /// portHandle is passed by reference and receives the handle that the other port calls
        /// take.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int AC_OpenPort(
            ref int portHandle,
            int portNumber,
            int inbuf,
            int outbuf,
            int baudRate,
            int rts,
            int parity);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int AC_ClosePort(int portHandle);

        /// <summary>
        /// PortStatistics is a class with sequential layout, so it is passed as a pointer, and Out
        /// copies the native field values back into the object.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int AC_GetLineStatus(
            int portHandle,
            [System.Runtime.InteropServices.Out] PortStatistics portStat);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern string AC_ErrorStr(int errorcode);

        // error codes

        public const int ELMEVO_ERR_GENERAL = -1;
        /// <summary>
        /// All codes are negative, grouped by range: port and memory, communication faults from -20
        /// to -25, and IEC telegram faults from -40 to -43.
        /// </summary>
        public const int ELMEVO_ERR_PORT = -4;
        public const int ELMEVO_ERR_MEM = -10;
        public const int ELMEVO_ERR_COMM = -20;
        public const int ELMEVO_ERR_CHKSUM = -21;
        public const int ELMEVO_ERR_PARITY = -22;
        public const int ELMEVO_ERR_SENDTIMEOUT = -23;
        public const int ELMEVO_ERR_RECVTIMEOUT = -24;
        public const int ELMEVO_ERR_TELEGRAM = -25;
        public const int ELMEVO_ERR_IEC_LEN = -40;
        public const int ELMEVO_ERR_IEC_LB = -41;
        public const int ELMEVO_ERR_IEC_STOP = -42;
        public const int ELMEVO_ERR_IEC_TG = -43;


        /// <summary>
        /// Native code calls the delegate later, so the caller must keep a managed reference to it
        /// until A1W_StopListen; a marshaled function pointer does not keep the delegate alive.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int A1W_Listen(
            int port,
            TListenCallback listenCb,
            int wdTimeout);

        public delegate int TListenCallback(uint buf, int bufLen);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int A1W_StopListen(
            int port);

        // A2W dll entry points

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int A2W_Chk(int port,
                                         byte id);

        /// <summary>
        /// paramID and param are passed as two arrays sharing the single count numParam, which as a
        /// byte allows at most 255.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int A2W_SavPar(
            int port,
            byte detectorID,
            byte[] paramID,
            byte[] param,
            byte numParam);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int A2W_GetDat(
            int port,
            byte detectorID,
            byte dataID,
            [System.Runtime.InteropServices.Out] byte[] buf,
            int bufLen);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int A2W_GetCfg(
            int port,
            byte detectorID,
            [System.Runtime.InteropServices.Out] byte[] buf,
            int bufLen);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int A2W_GetAlm(
            int port,
            byte detectorID,
            [System.Runtime.InteropServices.Out] byte[] buf,
            int bufLen);

        /// <summary>
        /// dataLen and bufLen are bytes, so data and the reply buffer are limited to 255 bytes per
        /// call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int A2W_Custom(
            int port,
            byte detectorID,
            byte cmd,
            byte[] data,
            byte dataLen,
            [System.Runtime.InteropServices.Out] byte[] buf,
            byte bufLen,
            int retry);

        // IEC dll entry points

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int IEC_Reset(
            int port,
            byte detectorID);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int IEC_TfUserDat(
            int port,
            byte detectorID,
            byte paramID,
            byte dataLength,
            byte[] data);

        /// <summary>
        /// Besides filling trafficData, the call returns a counter, the data length and a status
        /// byte through out parameters.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int IEC_GetTrafDat(
            int port,
            byte detectorID,
            [System.Runtime.InteropServices.Out] byte[] trafficData,
            out int counter,
            out byte dataLength,
            out byte statusWord);

        [System.Runtime.InteropServices.DllImport("asimcomm.dll")]
        public static extern int IEC_DetStat(
            int port,
            byte detectorID,
            out byte status,
            out byte valid);

        // required data types

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public class PortStatistics
        {
            /// <summary>
            /// Sequential layout keeps these fields in declared order, matching the native
            /// structure the library fills.
            /// </summary>
            public int checksumErrors;
            public int parityErrors;
        }
    }

    /// <summary>
    /// Thrown by CheckCancel with the check location as message, and by FlashLoaderProcess when the
    /// selection wait ends without a selection; FlashLoaderProcess catches it and raises Cancel.
    /// </summary>
    public class CancelException : Exception
    {
        public CancelException(string message)
            : base(message)
        {
        }

        public CancelException()
        {
        }
    }

    /// <summary>
    /// A Frame whose checksum is one byte; it is used both to build outgoing telegrams and to parse
    /// received ones.
    /// </summary>
    public class ElmevoFrame : Frame
    {
        public ElmevoFrame(byte address, byte command)
            : base(address, command)
        {
        }

        public ElmevoFrame(byte[] raw, int length)
            : base(raw, length)
        {
        }

        protected override byte[] GetChecksum()
        {
            byte[] chksum = new byte[1];

            // Starting from 0xFF, the start byte GetBytes writes, makes the checksum the wrapping
            // sum of every byte before it. Example: address 1, command 2, one payload byte 3 gives
            // (0xFF+1+2+1) mod 256 = 3, then 3+3 = 6.
            chksum[0] = (byte)(0xFF + this.address + this.command + payloadSize);

            // payloadSize is a byte of at most 255, so the byte counter always reaches it.
            for (byte i = 0; i < payloadSize; i++)
            {
                chksum[0] += payload[i];
            }

            return chksum;
        }
    }

    /// <summary>
    /// Fields here are shared between two threads: the worker running FlashLoaderProcess reads
    /// flags and the detector list that SelectDetector, EndDetectorSelection and CancelFlashLoader
    /// write from the caller's thread.
    /// </summary>
    public class FlashLoader : IFlashLoader
    {
        private Port port;
        private FlashLoaderProtocol fld;

        private CommunicationProfile m_profile;

        /// <summary>
        /// Set by EndDetectorSelection; WaitForSelection keeps broadcasting wait frames until it or
        /// m_cancel is true.
        /// </summary>
        private bool m_selected;
        /// <summary>
        /// True makes ResetFlash send one broadcast erase instead of one erase per selected
        /// detector.
        /// </summary>
        private bool m_broadcast;
        private bool m_wrongSelection;
        /// <summary>
        /// Set when a detector reports a failed finish or an unexpected count; it makes the run end
        /// in error even if the last round reported completion.
        /// </summary>
        private bool m_detectorFailed;
        private bool m_cancel;
        /// <summary>
        /// m_lower and m_upper bound the probed addresses, both ends included.
        /// </summary>
        private byte m_lower;
        private byte m_upper;
        private byte m_round;
        /// <summary>
        /// One bit per entry of m_frames; true means sent and not since reported missing.
        /// CheckMissingPackets clears bits, and SendFrames resends exactly the clear ones.
        /// </summary>
        private BitArray m_packets;
        private ArrayList m_frames;
        /// <summary>
        /// Detectors chosen by the caller that are still being programmed; entries are removed as
        /// each reports done or failed.
        /// </summary>
        private ArrayList m_detectors;
        /// <summary>
        /// Addresses that answered during the last FindDetectors scan.
        /// </summary>
        private ArrayList m_founddetectors;

        private Memory.Memory m_memory = null;

        private Thread fldThread;

        /// <summary>
        /// When true, SetData removes the range 0x1000 to 0x1001 from the image, so it must be set
        /// before SetData is called.
        /// </summary>
        public bool BugfixOldFLD = false;

        /// <summary>
        /// m_broadcast, m_wrongSelection and m_detectorFailed keep their default false, and
        /// m_frames stays null until PrepareFrames runs on the worker thread.
        /// </summary>
        public FlashLoader(int port,
                           bool rts,
                           CommunicationProfile profile)
        {
            this.port = new Port(port, rts);
            this.fld = new FlashLoaderProtocol(this.port);

            this.m_profile = profile;

            this.m_selected = false;
            this.m_cancel = false;
            this.m_lower = 0;
            this.m_upper = 0;
            this.m_round = 0;
            this.m_packets = null;
            this.m_detectors = new ArrayList();
            this.m_founddetectors = new ArrayList();

            this.fldThread = null;
        }

        private void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public void ClosePort()
        {
            this.port.Close();
        }

        /// <summary>
        /// These raisers call handlers synchronously on the worker thread, and each does nothing
        /// when no handler is attached.
        /// </summary>
        private void OnCancel()
        {
            if (Cancel != null)
            {
                Cancel(this, new CancelEventArgs());
            }
        }

        private void OnFinished(int status)
        {
            if (Finished != null)
            {
                Finished(this, new FinishedEventArgs(status));
            }
        }

        private void OnPacketSent(int packet, int start, int size, int packetinround, int packetsinround)
        {
            if (PacketSent != null)
            {
                PacketSent(this, new PacketSentEventArgs(packet, start, size, packetinround, packetsinround));
            }
        }
        private void OnDetectorFound(byte address, ushort hwid, byte fldid, byte codekeyid)
        {
            if (DetectorFound != null)
            {
                DetectorFound(this, new DetectorFoundEventArgs(address, hwid, fldid, codekeyid));
            }
        }
        private void OnError(string error)
        {
            if (Error != null)
            {
                Error(this, new ErrorEventArgs(error));
            }
        }
        /// <summary>
        /// The detector address goes into the event; 0 is passed for messages that concern no
        /// single detector.
        /// </summary>
        private void OnLog(int detector, string log)
        {
            if (Log != null)
            {
                Log(this, new LogEventArgs(log, detector));
            }
        }

        /// <summary>
        /// Checks whether all frames are received
        /// </summary>
        protected bool CheckMissingPackets(object det)
        {
            // Returns true only when the detector reports every packet received; det is a boxed
            // byte taken from m_detectors.
            bool result = true;

            FlashLoaderFrame resendframe = null;
            byte detAddr = (byte)det;
            // Up to five requests: a thrown exception waits 20 ms before the next, a null reply
            // retries at once.
            int retry = 5;

            while ((retry > 0) && (resendframe == null))
            {
                try
                {
                    retry--;
                    resendframe = this.fld.CheckMissingPackets(detAddr, (ushort)m_packets.Length);
                }
                catch (System.Exception)
                {
                    Thread.Sleep(20);
                }
            }

            if (resendframe != null)
            {
                // The first two payload bytes form a big-endian count, compared with the total:
                // below it the rest lists packets to resend, equal means done, total plus one
                // means the finish failed, anything else is unknown. Example: 0x01,0x2C is 300;
                // with 320 frames the log says 20 missing.
                ushort missing = (ushort)((resendframe[0] << 8) + resendframe[1]);

                if (missing < m_packets.Length)
                {
                    OnLog(detAddr, "Missing " + (m_packets.Length - missing) + " frames");

                    // The remaining bytes are big-endian packet indices in pairs; clearing each
                    // bit makes the next SendFrames resend that frame. Example: 0x00,0x05 clears
                    // bit 5.
                    for (int i = 0; i < resendframe.Length - 2; i += 2)
                    {
                        ushort resend = (ushort)((resendframe[2 + i] << 8) | (resendframe[3 + i]));

                        m_packets.Set(resend, false);
                    }
                    result = false;
                }
                else if (missing == m_packets.Length)
                {
                    // Removing during the check works because CheckFrames iterates over a copy of
                    // m_detectors; changing the list being enumerated would throw.
                    m_detectors.Remove(det);
                    OnLog(detAddr, "OK");
                }
                else if (missing == m_packets.Length + 1)
                {
                    m_detectors.Remove(det);
                    OnLog(detAddr, "Finishing sequence failed");
                    m_detectorFailed = true;
                    result = false;
                }
                else
                {
                    m_detectors.Remove(det);
                    OnLog(detAddr, "Unknown error occurred");
                    m_detectorFailed = true;
                    result = false;
                }
            }
            else
            {
                // A silent detector stays in m_detectors and clears no bits, so it is asked again
                // only if another detector causes a new round.
                OnLog(detAddr, "No response from detector");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Broadcasts init with argument 0, then waits the profile's delay before the next
        /// telegram.
        /// </summary>
        protected void SendInit()
        {
            this.fld.Init(0);
            this.Sleep(this.m_profile.waitAfterInit);
        }

        protected void StopWatchdog()
        {
            this.fld.StopWatchdog(FlashLoaderFrame.ADR_BROADCAST);
            Sleep(this.m_profile.waitAfterStopWatchdog);
        }

        /// <summary>
        /// Returns true only when a reply arrives from the probed address. hwid comes from payload
        /// bytes 0 and 1 big-endian, fldid and codekeyid from bytes 2 and 3 when present, else
        /// zeros; exceptions from the exchange are swallowed and give false.
        /// </summary>
        protected bool CheckDetector(byte address, ref ushort hwid, ref byte fldid, ref byte codekeyid)
        {
            try
            {
                FlashLoaderFrame response = this.fld.CheckFlashLoader(address);

                if ((response != null) && (response.Address == address))
                {
                    if (response.Length >= 2)
                    {
                        hwid = (ushort)((response[0] << 8) | response[1]);

                        if (response.Length >= 4)
                        {
                            fldid = response[2];
                            codekeyid = response[3];
                        }
                        else
                        {
                            fldid = 0;
                            codekeyid = 0;
                        }
                    }
                    else
                    {
                        hwid = 0;
                        fldid = 0;
                        codekeyid = 0;
                    }
                    return true;
                }
            }
            catch { }
            return false;
        }

        protected bool FindDetectors()
        {
            m_founddetectors.Clear();

            ushort hwid = 0;
            byte fldid = 0;
            byte codekeyid = 0;

            // loop through all possible addresses

            for (int detAddr = this.m_lower; detAddr <= this.m_upper; detAddr++)
            {
                // detAddr is an int so that an upper bound of 255 still ends the loop, which a
                // byte counter would wrap past; cancellation is checked before each probe.
                CheckCancel("FindDetectors");
                // The same three variables are reused, and a successful probe overwrites all of
                // them before the event is raised.
                if (CheckDetector((byte)detAddr, ref hwid, ref fldid, ref codekeyid))
                {
                    m_founddetectors.Add((byte)detAddr);
                    OnDetectorFound((byte)detAddr, hwid, fldid, codekeyid);
                }
            }

            // An all-zero event follows every real one once the scan ends; if address 0 is in the
            // range and answers, it also appears as an ordinary event.
            OnDetectorFound(0, 0, 0, 0);
            bool result = m_founddetectors.Count > 0;
            if (!result) OnLog(0, "No detectors found");
            return result;
        }

        /// <summary>
        /// Errors from the wait broadcast are ignored so they cannot end the selection loop; the
        /// delay paces the broadcasts.
        /// </summary>
        protected void SendWait()
        {
            try
            {
                fld.Wait(FlashLoaderFrame.ADR_BROADCAST);
            }
            catch (System.Exception)
            {
            }
            Sleep(m_profile.waitBetweenWaitFrames);
        }

        /// <summary>
        /// Broadcasts the run-program command at the end of every run; errors are ignored so
        /// cleanup continues to ClosePort.
        /// </summary>
        protected void RunProgram()
        {
            try
            {
                fld.RunProgram(FlashLoaderFrame.ADR_BROADCAST);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Returns false only when cancellation arrives before a selection.
        /// </summary>
        protected bool WaitForSelection()
        {
            while (!m_selected && !m_cancel)
            {
                SendWait();
            }
            return m_selected;
        }

        /// <summary>
        /// Per-detector erases are sent back to back with one delay after the last, the same single
        /// delay the broadcast erase gets.
        /// </summary>
        protected void ResetFlash()
        {
            if (m_broadcast)
            {
                fld.EraseFlash(FlashLoaderFrame.ADR_BROADCAST, 0, 0);
                Sleep(m_profile.waitAfterClearFlash);
            }
            else
            {
                foreach (byte detector in this.m_detectors)
                {
                    fld.EraseFlash(detector, 0, 0);
                }
                Sleep(m_profile.waitAfterClearFlash);
            }
        }

        /// <summary>
        /// Each frame's payload is a 2-byte packet number, a 3-byte offset, then the data, so a
        /// full block gives payload frameSize - 1. Example: frameSize 64 gives 58 data bytes and a
        /// 63-byte payload.
        /// </summary>
        protected void PrepareFrames()
        {
            this.m_frames = new ArrayList();

            Memory.MemoryReader memoryreader = new Memory.MemoryReader(m_memory);
            Memory.Block datablock;
            // Packet numbers start at 0 and match the index in m_frames, which is also the index a
            // detector reports when asking for a resend.
            ushort paket = 0;
            while ((datablock = memoryreader.Read(m_profile.frameSize - 6)) != null)
            {
                byte[] data = datablock.Read();
                FlashLoaderFrame frame = new FlashLoaderFrame(FlashLoaderFrame.ADR_BROADCAST, FlashLoaderFrame.CMD_SENDDATA);
                frame.AddData(paket);
                // The offset is written as three big-endian bytes. Example: 0x012345 becomes 01 23
                // 45.
                frame.AddData((ulong)datablock.Offset);
                frame.AddData(data);
                m_frames.Add(frame);
                paket++;
            }
            // A new all-clear bit set makes the first SendFrames send every frame.
            m_packets = new BitArray(m_frames.Count, false);
        }

        /// <summary>
        /// True only when every detector checked this round reports completion. The copy is needed
        /// because CheckMissingPackets removes detectors from m_detectors.
        /// </summary>
        protected bool CheckFrames()
        {
            ArrayList testingdetectors;
            bool finishedRound = true;

            // create local list, missing packets changes list
            testingdetectors = (ArrayList)m_detectors.Clone();

            foreach (object det in testingdetectors)
            {
                finishedRound &= CheckMissingPackets(det);
                Sleep(m_profile.waitBetweenFrames);
            }
            return finishedRound;
        }

        /// <summary>
        /// Clear bits are counted first so each progress event carries the round's total;
        /// packetinround starts at 1.
        /// </summary>
        protected void SendFrames()
        {
            int packetinround = 1;
            int packetsinround = 0;
            for (int i = 0; i < m_packets.Count; i++)
            {
                if (m_packets[i] == false) packetsinround++;
            }

            for (int i = 0; i < m_frames.Count; i++)
            {
                CheckCancel("SendFrames");
                if (m_packets[i] == false)
                {
                    FlashLoaderFrame frame = (FlashLoaderFrame)m_frames[i];
                    fld.SendFrame(frame);

                    // Payload bytes 2 to 4 hold the 3-byte offset written by PrepareFrames,
                    // rebuilt here as the start. Example: 01 23 45 gives 0x012345.
                    OnPacketSent(i, (frame[2] << 16) | (frame[3] << 8) | frame[4], frame.Length, packetinround, packetsinround);
                    Sleep(m_profile.waitBetweenFrames);
                    // The bit is set only after sending, so a cancel mid-round leaves the
                    // remaining frames clear.
                    m_packets[i] = true;
                    packetinround++;
                }
            }
        }

        /// <summary>
        /// Lets long loops stop at defined points by throwing with the location as message;
        /// FlashLoaderProcess turns it into the Cancel event.
        /// </summary>
        protected void CheckCancel(string location)
        {
            if (m_cancel)
            {
                throw new CancelException(location);
            }
        }

        /// <summary>
        /// Checks whether all packets are sent
        /// </summary>
        protected bool AllFramesAccepted()
        {
            // True when every bit is set, and also for an empty image. After a full SendFrames
            // every bit is set unless CheckMissingPackets has since cleared some.
            bool result = true;
            foreach (bool p in m_packets)
            {
                result &= p;
            }
            return result;
        }

        protected void FlashLoaderProcess()
        {
            try
            {
                // The frames come from the image given to SetData and are built before any
                // telegram is sent.
                PrepareFrames();

                // send init

                SendInit();

                // send watchdog-loop

                StopWatchdog();

                // find connected detectors

                if (!FindDetectors())
                {
                    // This path returns early, so it runs the tail steps itself: run-program
                    // broadcast and port close.
                    OnFinished(FinishedEventArgs.STATUS_NODETFOUND);
                    RunProgram();
                    this.ClosePort();
                    return;
                }

                // wait for selection

                if (!WaitForSelection())
                {
                    throw new CancelException();
                }

                // A selection flagged wrong by the caller ends the run through the generic error
                // path and Error event.
                if (m_wrongSelection) throw new Exception("Wrong Detector selcted");

                if (m_detectors.Count == 0) throw new Exception("No detectors selected");

                // clear flash in detectors

                ResetFlash();

                // send frames til all detectors got the program

                m_round = 0;
                bool finishedRound;
                // Another round runs only while the round limit is not reached, some packet bit is
                // still clear and some detector is unfinished. A detector that gives no response
                // clears no bits, so after a full send it ends the loop, and the run is an error.
                do
                {
                    // loop through frames

                    SendFrames();

                    // check for missing frames, false = one or more detectors did not complete -> new loop

                    finishedRound = CheckFrames();
                    // The condition is tested after the body, so at least one round runs even with
                    // askRounds 0; with askRounds 3 there are at most three rounds.
                    m_round++;
                }
                while ((m_round < m_profile.askRounds) && (!AllFramesAccepted()) && (!finishedRound));

                // Success needs the last CheckFrames to be true and no detector to have reported
                // failure during any round.
                if (finishedRound && !m_detectorFailed)
                {
                    OnFinished(FinishedEventArgs.STATUS_OK);
                }
                else
                {
                    // Clear bits remain only when the last check asked for resends, which gives
                    // the round-limit message; otherwise the failure was reported by a detector.
                    throw new Exception(AllFramesAccepted() ? "Detector failed" : "Ask rounds exceeded");
                }
            }
            catch (CancelException)
            {
                OnCancel();
            }
            catch (System.Exception e)
            {
                // Every other exception, such as checksum errors from parsing, is reported through
                // Error, except one whose message is exactly "Cancelled".
                if (e.Message != "Cancelled") OnError(e.Message);
            }

            // Reached after success, error or cancel alike.
            RunProgram();
            this.ClosePort();
        }

        /// <summary>
        /// Must be called before Start, since the worker reads m_memory in PrepareFrames as soon as
        /// it starts.
        /// </summary>
        public void SetData(Memory.Memory memory)
        {
            this.m_memory = memory;
            if (BugfixOldFLD)
                this.m_memory.ExcludeRange(0x1000, 0x1001);
        }

        /// <summary>
        /// Only the first call starts a worker; fldThread is never reset, so later calls do
        /// nothing, even after the run has ended.
        /// </summary>
        public void Start(byte lower,
                          byte upper)
        {
            if (fldThread == null)
            {
                m_lower = lower;
                m_upper = upper;
                this.fldThread = new Thread(this.FlashLoaderProcess);
                this.fldThread.Start();
            }
        }

        /// <summary>
        /// No duplicate check: an address added twice is erased and checked twice, and each Remove
        /// drops one entry.
        /// </summary>
        public void SelectDetector(byte address)
        {
            m_detectors.Add(address);
        }

        /// <summary>
        /// Ends WaitForSelection on the worker thread; all chooses broadcast erase, and
        /// wrongSelection makes the run fail after the wait.
        /// </summary>
        public void EndDetectorSelection(bool all, bool wrongSelection)
        {
            m_broadcast = all;
            m_selected = true;
            m_wrongSelection = wrongSelection;
        }

        /// <summary>
        /// Returns the count of selected detectors still in m_detectors, not the count found by the
        /// scan.
        /// </summary>
        public int foundDetectors
        {
            get
            {
                return this.m_detectors.Count;
            }
        }

        /// <summary>
        /// Only sets a flag, and only when a worker was started. The worker sees it at the next
        /// CheckCancel or selection-loop test, so a send or erase in progress is not interrupted.
        /// </summary>
        public void CancelFlashLoader()
        {
            if (fldThread != null)
            {
                m_cancel = true;
            }
        }

        public event CancelEventHandler Cancel;
        public event FinishedEventHandler Finished;
        public event PacketSentEventHandler PacketSent;
        public event DetectorFoundEventHandler DetectorFound;
        public event ErrorEventHandler Error;
        public event LogEventHandler Log;
    }

    public class DetectorStatusEventArgs
    {
        /// <summary>
        /// Status values combinable as bits: 0 for success, 0x01 and 0x10 for the two failure
        /// kinds.
        /// </summary>
        public const long OK = 0x00;
        public const long INFOWRITEFAILED = 0x01;
        public const long UNKNOWN = 0x10;

        public byte detector;
        public long status;

        public DetectorStatusEventArgs(byte detector, long status)
        {
            this.detector = detector;
            this.status = status;
        }
    }

    public class DetectorFoundEventArgs : EventArgs
    {
        public byte address;
        public ushort hwid;
        public byte fldid;
        public byte codekeyid;

        public DetectorFoundEventArgs(byte address, ushort hwid, byte fldid, byte codekeyid)
        {
            this.address = address;
            this.hwid = hwid;
            this.fldid = fldid;
            this.codekeyid = codekeyid;
        }
    }

    /// <summary>
    /// Telegram layout: start byte 0xFF, address, command, payload size, payload, then a checksum
    /// whose length and value each subclass defines.
    /// </summary>
    public abstract class Frame
    {
        protected byte address;
        protected byte command;
        protected byte payloadSize;

        /// <summary>
        /// payloadSize is a byte, so at most 255 of the 256 payload bytes are ever counted; AddData
        /// does no bounds check beyond the array's own.
        /// </summary>
        protected byte[] payload = new byte[256];

        /// <summary>
        /// Create a telegram to send to a detector.
        /// </summary>
        /// <param name="address">detector address</param>
        /// <param name="command">one of the commands</param>
        public Frame(byte address,
                     byte command)
        {
            this.address = address;
            this.command = command;
            this.payloadSize = 0;
        }

        /// <summary>
        /// Parse a telegram received from a detector.
        /// </summary>
        /// <param name="raw">raw telegram</param>
        public Frame(byte[] raw)
            : this(raw, raw.Length)
        {
        }

        /// <summary>
        /// Parse a telegram received from a detector.
        /// </summary>
        /// <param name="raw">raw telegram</param>
        /// <param name="length">length of full telegram</param>
        public Frame(byte[] raw, int length)
        {
            // raw[0], the start byte, is not checked; parsing begins at the address.
            this.address = raw[1];
            this.command = raw[2];
            this.payloadSize = raw[3];
            Array.Copy(raw, 4, payload, 0, this.payloadSize);

            // The checksum is computed from the fields just parsed, so address, command and
            // payload must be set before GetChecksum is called.
            byte[] chksum = this.GetChecksum();

            // Whatever follows the payload is taken as the checksum and must match GetChecksum in
            // length. For example, a 7-byte telegram with payloadSize 2 leaves 1 checksum byte,
            // which is what ElmevoFrame produces.
            byte[] compare = new byte[length - this.payloadSize - 4];
            Array.Copy(raw, 4 + this.payloadSize, compare, 0, compare.Length);

            // A trailing part longer or shorter than the computed checksum is rejected before any
            // byte is compared.
            if (chksum.Length != compare.Length) throw new Exception("Checksum error");

            for (byte i = 0; i < compare.Length; i++)
            {
                if (compare[i] != chksum[i]) throw new Exception("Checksum error");
            }
        }

        public byte Command
        {
            get
            {
                return this.command;
            }
        }

        public byte Address
        {
            get
            {
                return this.address;
            }
        }

        /// <summary>
        /// The payload size, not the length of the whole telegram.
        /// </summary>
        public byte Length
        {
            get
            {
                return this.payloadSize;
            }
        }

        /// <summary>
        /// Only the upper bound is checked against payloadSize; a negative index fails in the array
        /// access instead.
        /// </summary>
        public byte this[int index]
        {
            get
            {
                if (index >= payloadSize) throw new ArgumentOutOfRangeException();
                return this.payload[index];
            }
            set
            {
                if (index >= payloadSize) throw new ArgumentOutOfRangeException();
                this.payload[index] = value;
            }
        }

        /// <summary>
        /// Writes three big-endian bytes either way. Example: 0x1234 gives 00 12 34; for 0x012345
        /// BitConverter on a little-endian machine yields 45 23 01, taken in reverse as 01 23 45.
        /// Bits above 24 are dropped.
        /// </summary>
        public void AddData(ulong ul)
        {
            if (ul < 0xFFFF)
            {
                this.payload[this.payloadSize++] = 0;
                this.payload[this.payloadSize++] = (byte)(ul >> 8);
                this.payload[this.payloadSize++] = (byte)(ul);
            }
            else
            {
                byte[] bytes = BitConverter.GetBytes(ul);
                this.payload[this.payloadSize++] = bytes[2];
                this.payload[this.payloadSize++] = bytes[1];
                this.payload[this.payloadSize++] = bytes[0];
            }
        }

        /// <summary>
        /// Two bytes, high byte first.
        /// </summary>
        public void AddData(ushort us)
        {
            this.payload[this.payloadSize++] = (byte)(us >> 8);
            this.payload[this.payloadSize++] = (byte)(us);
        }

        public void AddData(byte b)
        {
            this.payload[this.payloadSize++] = b;
        }

        /// <summary>
        /// The length is added as a byte, so payloadSize wraps if the total passes 255.
        /// </summary>
        public void AddData(byte[] bytes)
        {
            Array.Copy(bytes, 0, payload, this.payloadSize, bytes.Length);
            this.payloadSize += (byte)bytes.Length;
        }

        public byte[] GetBytes()
        {
            byte[] chksum = this.GetChecksum();

            // The telegram is start byte 0xFF, address, command, payload size, payload, then
            // checksum. With ElmevoFrame that is 5 bytes plus the payload.
            byte[] d = new byte[4 + this.payloadSize + chksum.Length];

            d[0] = 0xFF;
            d[1] = this.address;
            d[2] = this.command;
            d[3] = this.payloadSize;
            Array.Copy(payload, 0, d, 4, this.payloadSize);
            Array.Copy(chksum, 0, d, 4 + this.payloadSize, chksum.Length);

            return d;
        }

        /// <summary>
        /// Called by both parsing and GetBytes, so one implementation defines the checksum for
        /// received and sent telegrams alike.
        /// </summary>
        protected abstract byte[] GetChecksum();
    }
}
