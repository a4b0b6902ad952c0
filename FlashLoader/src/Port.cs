/*
 * Wraps one serial port handle from ELMEVOCommDLL: a constructor opens it, SendFrame and
 * SendRecvFrame exchange Frame bytes, and Close releases it. The handle is the only state these
 * calls share, so the port must be opened before sending and should not be used after Close.
 * EnumAvailPorts is static and turns the library's two port bitmasks into PortDesc entries.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Collections;

namespace FlashLoader
{
    public class Port
    {
        private int portHandle;

        public Port(int port)
            : this(port, false)
        {
        }

        public Port(int port, bool rts)
            {
                // Starts at -1 and is filled in by reference; a negative return code means the
                // open failed and the constructor throws, so no Port exists without an opened
                // handle.
                portHandle = -1;
                int r = ELMEVOCommDLL.AC_OpenPort(
                    ref portHandle,		// handle loc
                    port,				// port
                    256,    // in buffer
                    256,    // out buffer
                    9600,   // baudrate
                    rts?1:0,   // RTS
                    2 // flow control
                    );
                if (r < 0)
                    throw new IOException("Failed to open port");
            }

            public void Close()
            {

                ELMEVOCommDLL.AC_ClosePort(portHandle);
            }

            public void SendFrame(Frame frame)
            {
                try
                {
                    Byte[] wrBuf = frame.GetBytes();

                    int r = ELMEVOCommDLL.AC_send(portHandle, wrBuf, wrBuf.Length, 5);

                    if (r < 0)
                    {
                        throw new IOException("Communication error");
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            public Frame SendRecvFrame(Frame frame)
            {
                byte[] readBuffer = new byte[256];
                byte[] wrBuf = frame.GetBytes();

                // Replies are read into a fixed 256-byte buffer; r is the received byte count,
                // negative on error.
                int r = ELMEVOCommDLL.AC_sendrecv(portHandle, wrBuf, wrBuf.Length, readBuffer, readBuffer.Length, 5 /* timeout */, 400 /* char time */);

                if (r < 0)
                    throw new IOException("Communication error");

                // The reply is built as the same runtime Frame subclass as the request, so that
                // subclass needs a public constructor taking the buffer and the byte count.
                Type type = frame.GetType();
                ConstructorInfo constructorInfoObj = type.GetConstructor(new Type[] { typeof(byte[]), typeof(int) });
                return (Frame)constructorInfoObj.Invoke(new object[]{readBuffer, r});
            }

            public class PortDesc
            {
                bool inuse;
                int number;
                public PortDesc(bool inuse, int number)
                {
                    this.inuse = inuse;
                    this.number = number;
                }
                public bool InUse
                {
                    get
                    {
                        return inuse;
                    }
                }
                public int Number
                {
                    get
                    {
                        return number;
                    }
                }
                public override string ToString()
                {
                    return "COM" + number;
                }
            }

            public static PortDesc[] EnumAvailPorts()
            {
                ArrayList ports = new ArrayList();

                uint dwInPortsUseMask;
                uint dwOutPortsUseMask;

                ELMEVOCommDLL.AC_EnumPorts(out dwInPortsUseMask, out dwOutPortsUseMask);

                // Keeps only ports flagged in the first mask but not in the second.
                uint dwPortMask = dwInPortsUseMask & ~dwOutPortsUseMask;
                // Bit i maps to COM(i+1): a mask of binary 101 yields COM1 and COM3, each marked
                // not in use.
                for (int i = 0; i < 32; ++i)
                {
                    if ((dwPortMask & 1) == 1)
                    {
                        ports.Add(new PortDesc(false, (i + 1)));
                    }
                    dwPortMask = dwPortMask >> 1;
                }

                return (PortDesc[])ports.ToArray(typeof(PortDesc));
            }
    }
}
