/*
 * Opens a Windows COM port through kernel32 calls and reports incoming data and line errors to a
 * frmSystemTray parent. Open creates an exclusive overlapped handle, checks its file type, and
 * applies baud rate with 8 data bits, no parity and one stop bit through InitializeDcb. It then
 * starts a background thread and waits briefly for it to signal. That thread loops on
 * WaitCommEvent: each received character triggers a one-byte ReadFile and a synchronous
 * notification to the parent. A line error or failed call ends the thread, closes the handle and
 * reports the message asynchronously. Close cancels pending I/O, aborts that thread and releases
 * the handle, so m_Handle and IsOpen are shared between the caller's thread and the receive
 * thread.
 */
#region Using Directives
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
#endregion


namespace Serial2LANProxy
{
    /// <summary>
    /// Each instance owns one port and is identified to its parent by m_iID, which every callback
    /// passes back. Dispose only calls Close, so a disposed instance can be opened again.
    /// </summary>
    public class SerialPortFixer : IDisposable
    {

        /// <summary>
        /// Bit index of the abort-on-error flag inside the packed Dcb.Flags field; InitializeDcb
        /// clears bit 14 (mask 0x4000).
        /// </summary>
        private const int DcbFlagAbortOnError = 14;
        /// <summary>
        /// Number of attempts made by GetCommStateNative and SetCommStateNative before giving up.
        /// </summary>
        private const int CommStateRetries = 10;

        /// <summary>
        /// Event bits for SetCommMask and WaitCommEvent; ReceiveThread subscribes to all of them
        /// except EV_RXFLAG, EV_PERR, EV_RX80FULL and the two provider events.
        /// </summary>
        internal const uint EV_RXCHAR = 0x0001; // Any Character received
        internal const uint EV_RXFLAG = 0x0002; // Received certain character
        internal const uint EV_TXEMPTY = 0x0004; // Transmitt Queue Empty
        internal const uint EV_CTS = 0x0008; // CTS changed state
        internal const uint EV_DSR = 0x0010; // DSR changed state
        internal const uint EV_RLSD = 0x0020; // RLSD changed state
        internal const uint EV_BREAK = 0x0040; // BREAK received
        internal const uint EV_ERR = 0x0080; // Line status error occurred
        internal const uint EV_RING = 0x0100; // Ring signal detected
        internal const uint EV_PERR = 0x0200; // Printer error occured
        internal const uint EV_RX80FULL = 0x0400; // Receive buffer is 80 percent full
        internal const uint EV_EVENT1 = 0x0800;   // Provider specific event 1
        internal const uint EV_EVENT2 = 0x1000;   // Provider specific event 2

        /// <summary>
        /// Sequential layout matching the native COMSTAT; the const members are masks for Flags,
        /// and cbInQue and cbOutQue hold the byte counts queued for receive and transmit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct COMSTAT
        {
            // Fields
            internal const uint fCtsHold = 0x1;
            internal const uint fDsrHold = 0x2;
            internal const uint fRlsdHold = 0x4;
            internal const uint fXoffHold = 0x8;
            internal const uint fXoffSent = 0x10;
            internal const uint fEof = 0x20;
            internal const uint fTxim = 0x40;
            internal uint Flags;
            internal uint cbInQue;
            internal uint cbOutQue;
        }

        internal const uint ERROR_FILE_NOT_FOUND = 0x2;
        internal const uint ERROR_INVALID_NAME = 0x7B;
        internal const uint ERROR_ACCESS_DENIED = 0x5;
        /// <summary>
        /// ReceiveThread compares this code against GetLastWin32Error to tell a started overlapped
        /// operation apart from a real failure.
        /// </summary>
        internal const uint ERROR_IO_PENDING = 997;
        internal const uint ERROR_IO_INCOMPLETE = 996;

        /// <summary>
        /// Error bits returned by ClearCommError; ReceiveThread turns the receive and transmit bits
        /// into a readable message and handles a lone CE_BREAK separately.
        /// </summary>
        internal const uint CE_RXOVER = 0x0001; // Receive Queue overflow
        internal const uint CE_OVERRUN = 0x0002; // Receive Overrun Error
        internal const uint CE_RXPARITY = 0x0004; // Receive Parity Error
        internal const uint CE_FRAME = 0x0008; // Receive Framing error
        internal const uint CE_BREAK = 0x0010; // Break Detected
        internal const uint CE_TXFULL = 0x0100; // TX Queue is full
        internal const uint CE_PTO = 0x0200; // LPTx Timeout
        internal const uint CE_IOE = 0x0400; // LPTx I/O Error
        internal const uint CE_DNS = 0x0800; // LPTx Device not selected
        internal const uint CE_OOP = 0x1000; // LPTx Out-Of-Paper
        internal const uint CE_MODE = 0x8000; // Requested mode unsupported

        /// <summary>
        /// Modem status bits; ReceiveThread builds a set of these from the matching EV_ event bits
        /// to decide whether to query GetCommModemStatus.
        /// </summary>
        internal const uint MS_CTS_ON = 0x0010;
        internal const uint MS_DSR_ON = 0x0020;
        internal const uint MS_RING_ON = 0x0040;
        internal const uint MS_RLSD_ON = 0x0080;

        [DllImportAttribute("kernel32.dll", EntryPoint = "FormatMessage", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int FormatMessage(int dwFlags, HandleRef lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr arguments);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetCommState(SafeFileHandle hFile, ref Dcb lpDcb);
        /// <summary>
        /// Overload taking a ref Comstat, used by the DCB helpers; the IntPtr overload below lets
        /// ReceiveThread pass no status structure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ClearCommError(SafeFileHandle hFile, ref int lpErrors, ref Comstat lpStat);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr securityAttrs, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32.dll", SetLastError = true)]        
        internal static extern bool ReadFile(SafeFileHandle hFile, 	[Out] byte[] lpBuffer, uint nNumberOfBytesToRead, out uint nNumberOfBytesRead, IntPtr lpOverlapped);
        [DllImport("kernel32.dll")]
        internal static extern bool CancelIo(SafeFileHandle hFile);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int GetFileType(SafeFileHandle hFile);
        /// <summary>
        /// Field order and sizes follow the native DCB; the native bitfields are all packed into
        /// Flags, which is why InitializeDcb edits it with a shifted mask.
        /// </summary>
        private struct Dcb
        {
            public uint DCBlength;
            public uint BaudRate;
            public uint Flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort wReserved1;
        }
        /// <summary>
        /// Fields are readonly because only ClearCommError fills them through the ref parameter.
        /// </summary>
        private struct Comstat
        {
            public readonly uint Flags;
            public readonly uint cbInQue;
            public readonly uint cbOutQue;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetCommMask(SafeFileHandle hFile, uint dwEvtMask);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WaitCommEvent(SafeFileHandle hFile, IntPtr lpEvtMask, IntPtr lpOverlapped);        
        [DllImport("kernel32.dll")]
        internal static extern bool ClearCommError(SafeFileHandle hFile, out uint lpErrors, IntPtr lpStat);
        
        [DllImport("kernel32.dll")]
        internal static extern bool ClearCommError(SafeFileHandle hFile, out uint lpErrors, out COMSTAT cs);

        /// <summary>
        /// Copied into unmanaged memory in ReceiveThread so the pointer handed to overlapped calls
        /// stays fixed while an operation is pending.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct OVERLAPPED
        {
            internal UIntPtr Internal;
            internal UIntPtr InternalHigh;
            internal uint Offset;
            internal uint OffsetHigh;
            internal IntPtr hEvent;
        }

        [DllImport("kernel32.dll")]
        internal static extern bool GetCommModemStatus(SafeFileHandle hFile, out uint lpModemStat);

        /// <summary>
        /// Set once by the receive thread after its first SetCommMask succeeds; Open waits on it
        /// for up to 500 ms.
        /// </summary>
        private ManualResetEvent startEvent = new ManualResetEvent(false);
        private uint m_iID;
        private frmSystemTray m_Parent;
        private delegate void ReceivedBytesCallback(uint iID);
        private delegate void ReceiveErrorCallback(uint iID, string sError);
        private string m_sPortName;
        /// <summary>
        /// Shared by Open, Close and the receive thread; it is null whenever the port is closed.
        /// </summary>
        SafeFileHandle m_Handle = null;
        Thread rxThread = null;        
        /// <summary>
        /// A one-element array that serves as both the lock object and the transmit-empty flag; the
        /// receive thread sets it to true under the lock on EV_TXEMPTY.
        /// </summary>
        private bool[] empty = new bool[1];

        public bool IsOpen = false;
        /// <summary>
        /// Only read by InitializeDcb during Open, so a rate change applies at the next Open.
        /// </summary>
        uint m_uBaudRate = 9600;
        public SerialPortFixer(uint iID, frmSystemTray parent)
        {
            this.m_iID = iID;
            this.m_Parent = parent;
        }
        public void Dispose()
        {
            this.Close();
        }

        public string PortName
        {
            get { return this.m_sPortName; }         
        }
        /// <summary>
        /// Stores the rate without touching the device; an already open port keeps its current
        /// setting.
        /// </summary>
        public void BaudRate(uint BaudRate)
        {
            this.m_uBaudRate = BaudRate;
        }
        /// <summary>
        /// If the port is already open, it is closed first. A name must start with "COM", ignoring
        /// case. An empty string reopens the last stored name, so Open("COM3"), Close(), Open("")
        /// opens COM3 again. A null name always throws, because null != "" is true.
        /// </summary>
        public void Open(string portName)
        {
            if (this.IsOpen)
            {
                this.Close();
            }
            if (portName == null || !portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            {  
                if (this.m_sPortName == null || portName != "")
                    throw new ArgumentException("Invalid Serial Port", "portName");
                else
                {
                    // The stored name is cleared while the reopen is attempted and is written back
                    // only at the end of a successful open.
                    portName = this.m_sPortName;    //reopen....
                    this.m_sPortName = null;
                }
            }
            const int FileAttributeNormal = 0x00000080;
            const int FileFlagOverlapped = 0x40000000;
            const int GenericRead = unchecked((int)0x80000000);
            const int GenericWrite = 0x40000000;
            const int OpenExisting = 0x00000003;
            const int FileTypeChar = 0x0002;
            const int FileTypeUnknown = 0x0000;

            // The \\.\ prefix opens the device namespace, which also accepts names such as COM10.
            // A share mode of 0 makes the handle exclusive. The overlapped flag is required
            // because the receive thread passes an OVERLAPPED to WaitCommEvent and ReadFile.
            SafeFileHandle h = CreateFile(@"\\.\" + portName, GenericRead | GenericWrite, 0, IntPtr.Zero, OpenExisting, FileFlagOverlapped, IntPtr.Zero);
            if (h.IsInvalid)
            {
                throw new System.IO.IOException("Port not found");
            }

            try
            {
                int fileType = GetFileType(h);

                // The type of file for the COM device is FILE_TYPE_CHAR.
                // The serial console driver installs itself under COM1.
                // If there are any problems with that, it return FILE_TYPE_UNKNOWN.
                // Otherwise we've got a problem.
                if (fileType != FileTypeChar && fileType != FileTypeUnknown)
                {
                    throw new ArgumentException("Invalid Serial Port", "portName");
                }
                // The handle is stored before InitializeDcb and the thread start, because both
                // work through m_Handle rather than the local h.
                this.m_Handle = h;

                // We must set this, as setting any of the other properties causes
                // extra fields in the DCB to be reset.
                this.InitializeDcb();                

                // The receive thread runs at above-normal priority so comm events are served
                // promptly.
                rxThread = new Thread(this.ReceiveThread);
                rxThread.Name = "CommBaseRx";
                rxThread.Priority = ThreadPriority.AboveNormal;
                rxThread.Start();
                // WaitOne returns after 500 ms even if the thread never signals, and IsOpen is set
                // either way.
                startEvent.WaitOne(500, false);
                this.IsOpen = true;
                this.m_sPortName = portName;
            }
            catch
            {
                // Any failure after CreateFile closes the handle, clears m_Handle and rethrows the
                // original exception.
                h.Close();
                this.m_Handle = null;
                throw;
            }
        }
        /// <summary>
        /// Can be called at any time. CancelIo errors, including those from a null handle, are
        /// swallowed. The receive thread's catch sees the ThreadAbortException and skips the error
        /// report, and Join waits at most 100 ms before the handle is closed.
        /// </summary>
        public void Close()
        {
            try
            {
                CancelIo(m_Handle);                
            }
            catch
            {
            }
            
            if (rxThread != null)
            {
                rxThread.Abort();
                rxThread.Join(100);
                rxThread = null;
            }

            if (m_Handle != null)
            {
                m_Handle.Close();
                m_Handle = null;
            }
            this.IsOpen = false;
        }
        /// <summary>
        /// Runs until an exception ends it, either from an I/O failure or from Close aborting it.
        /// Every exit passes through the single catch block, which releases the pinned buffer and
        /// the unmanaged blocks.
        /// </summary>
        private void ReceiveThread()
        {
            const int bufferSize = 1;
            byte[] buffer = new byte[bufferSize];
            GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);   // A pending read fills it after ReadFile returns
            uint numBytesRead = 0;
            bool firstTime = true;
            AutoResetEvent waitEvent = new AutoResetEvent(false);
            OVERLAPPED overlapped = new OVERLAPPED();
            unsafe
            {
                IntPtr overlappedPtr;
                IntPtr lpEvtMask;
                uint eventMask = 0;
                // The event set requested on every pass: received characters, transmit empty,
                // modem line changes, break and line errors.
                const uint mask = EV_RXCHAR | EV_TXEMPTY | EV_CTS | EV_DSR | EV_RLSD | EV_BREAK | EV_ERR | EV_RING;
                // Both blocks are unmanaged so the native side can write the event mask and read
                // the OVERLAPPED after the call has returned pending.
                lpEvtMask = Marshal.AllocHGlobal(Marshal.SizeOf(eventMask));
                overlappedPtr = Marshal.AllocHGlobal(Marshal.SizeOf(overlapped));
                overlapped.Offset = 0;
                overlapped.OffsetHigh = 0;
                // The auto-reset event is signalled by the system when the pending WaitCommEvent
                // or ReadFile completes.
                overlapped.hEvent = waitEvent.SafeWaitHandle.DangerousGetHandle();
                Marshal.StructureToPtr(overlapped, overlappedPtr, true);
                try
                {                    
                    while (true)
                    {
                        if (!SetCommMask(this.m_Handle, mask))
                        {
                            throw new Exception("IO Error [001]");
                        }

                        // The mask is zeroed before each wait so bits from the previous event are
                        // not read again.
                        Marshal.WriteInt32(lpEvtMask, 0);

                        // Open is released only after the first mask is in place, so events
                        // arriving right after Open are not missed.
                        if (firstTime == true)
                        {
                            startEvent.Set();
                            firstTime = false;
                        }                        
                        // On a false return with ERROR_IO_PENDING, the thread blocks until the
                        // event fires and then reads the mask the system wrote to lpEvtMask. Any
                        // other error ends the thread.
                        if (!WaitCommEvent(this.m_Handle, lpEvtMask, overlappedPtr))
                        {
                            if (Marshal.GetLastWin32Error() == ERROR_IO_PENDING)
                            {
                                waitEvent.WaitOne();  // We should wait for WaitForSingleObject(OverlappedStart.hEvent, INFINITE);
                            }
                            else
                            {
                                throw new Exception("IO Error [002]");
                            }
                        }
                        eventMask = (uint)Marshal.ReadInt32(lpEvtMask);
                        // ClearCommError both reads and resets the line errors. For example,
                        // errors = CE_FRAME | CE_OVERRUN gives "UART Error: Framing,Overrun". A
                        // value equal to CE_BREAK alone is turned into a break event. Any other
                        // combination, or a failed call, ends the thread with error 003.
                        if ((eventMask & EV_ERR) != 0)
                        {
                            uint errors = 0;
                            if (ClearCommError(this.m_Handle, out errors, IntPtr.Zero))
                            {
                                int cerrors = 0;
                                StringBuilder serr = new StringBuilder("UART Error: ", 40);
                                if ((errors & CE_FRAME) > 0)
                                {
                                    serr = serr.Append("Framing,"); cerrors++;
                                }
                                if ((errors & CE_IOE) > 0)
                                {
                                    serr = serr.Append("IO,"); cerrors++;
                                }
                                if ((errors & CE_OVERRUN) > 0)
                                {
                                    serr = serr.Append("Overrun,"); cerrors++;
                                }
                                if ((errors & CE_RXOVER) > 0)
                                {
                                    serr = serr.Append("Receive Cverflow,"); cerrors++;
                                }
                                if ((errors & CE_RXPARITY) > 0)
                                {
                                    serr = serr.Append("Parity,"); cerrors++;
                                }
                                if ((errors & CE_TXFULL) > 0)
                                {
                                    serr = serr.Append("Transmit Overflow,"); cerrors++;
                                }
                                if (cerrors > 0)
                                {
                                    // Drops the trailing comma left by the last appended error
                                    // name.
                                    serr.Length = serr.Length - 1;
                                    throw new Exception(serr.ToString());
                                }
                                else if (errors == CE_BREAK)
                                {
                                    eventMask |= EV_BREAK;
                                }
                                else
                                {
                                    throw new Exception("IO Error [003]");
                                }

                            }
                            else
                            {
                                throw new Exception("IO Error [003]");
                            }
                        }

                        // Reads one byte into the pinned buffer. A pending read counts as one byte
                        // received, and the loop breaks after the first notification, so each
                        // EV_RXCHAR produces at most one callback. A successful read of zero bytes
                        // ends the loop silently.
                        if ((eventMask & EV_RXCHAR) > 0)
                        {
                            do
                            {
                                numBytesRead = 0;
                                if (!ReadFile(m_Handle, buffer, bufferSize, out numBytesRead, overlappedPtr))
                                {
                                    int lasterr = Marshal.GetLastWin32Error();
                                    if (lasterr == ERROR_IO_PENDING)
                                    {
                                        numBytesRead = 1; //continue loop
                                    }
                                    else
                                    {
                                        throw new Exception("IO Error [004]");
                                    }
                                }
                                if (numBytesRead == 1)
                                {
                                    // Invoke blocks this thread until the parent's UI thread has
                                    // run ReceivedBytes; only the port id is passed.
                                    m_Parent.Invoke(new ReceivedBytesCallback(m_Parent.ReceivedBytes), this.m_iID);
                                    break;
                                }
                            } while (numBytesRead > 0);
                        }
                        // Written under the same lock that other users of empty are expected to
                        // take.
                        if ((eventMask & EV_TXEMPTY) > 0)
                        {
                            lock (empty)
                            {
                                empty[0] = true;
                            }
                        }
                        
                        // Converts modem event bits to MS_ bits only to decide whether to query
                        // the status; a failed query ends the thread with error 005.
                        uint modemEvents = 0;
                        if ((eventMask & EV_CTS) != 0)
                            modemEvents |= MS_CTS_ON;
                        if ((eventMask & EV_DSR) != 0)
                            modemEvents |= MS_DSR_ON;
                        if ((eventMask & EV_RLSD) != 0)
                            modemEvents |= MS_RLSD_ON;
                        if ((eventMask & EV_RING) != 0)
                            modemEvents |= MS_RING_ON;

                        if (modemEvents != 0)
                        {
                            uint dw;
                            if (!GetCommModemStatus(this.m_Handle, out dw))
                            {
                                throw new Exception("IO Error [005]");
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Cancels any pending overlapped call before freeing the OVERLAPPED and mask
                    // memory it may still be writing to.
                    try
                    {
                        CancelIo(m_Handle);
                    }
                    catch
                    {

                    }
                    if (overlappedPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(overlappedPtr); // Free the allocated memory now that we are done with it
                    }
                    if (lpEvtMask != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(lpEvtMask); // Free the allocated memory now that we are done with it
                    }
                    bufferHandle.Free();
                    // An abort comes from Close, which handles its own cleanup; any other
                    // exception means the port failed here.
                    if (!(ex is ThreadAbortException))
                    {
                        // An error, not Close(), ended the thread: the port is closed, tell the parent why
                        this.IsOpen = false;
                        m_Handle.Close();
                        // BeginInvoke delivers the error without waiting for the UI thread, so
                        // this thread can exit even if the parent is busy.
                        m_Parent.BeginInvoke(new ReceiveErrorCallback(m_Parent.ReceiveError), this.m_iID, ex.Message);
                    }
                }                
                
            }
        }
        
        /// <summary>
        /// Reads the current DCB so settings not listed here keep their values. It then clears
        /// abort-on-error, which otherwise makes reads and writes fail after a line error until
        /// ClearCommError is called, and writes back the baud rate with 8 data bits, one stop bit
        /// and no parity.
        /// </summary>
        private void InitializeDcb()
        {
            Dcb dcb = new Dcb();
            this.GetCommStateNative(ref dcb);
            dcb.Flags &= ~(uint)(1 << DcbFlagAbortOnError);
            dcb.BaudRate = this.m_uBaudRate;
            dcb.ByteSize = 8;
            dcb.StopBits = 0;           //ONESTOPBIT;
            dcb.Parity = 0;             //  NOPARITY;            
            this.SetCommStateNative(ref dcb);
        }
        /// <summary>
        /// Asks the system for the text of a Win32 error code, ignoring inserts and using up to 512
        /// characters; if FormatMessage returns 0 characters, it returns "Unknown Error".
        /// </summary>
        private static string GetMessage(int errorCode)
        {
            const int ErrorMessageSize = 512;
            const int FormatMessageFromSystem = 0x00001000;
            const int FormatMessageIgnoreInserts = 0x00000200;
            const int FormatMessageArgumentArray = 0x00002000;
            StringBuilder message = new StringBuilder(ErrorMessageSize);
            int num = FormatMessage(FormatMessageArgumentArray | FormatMessageFromSystem | FormatMessageIgnoreInserts, new HandleRef(null, IntPtr.Zero), errorCode, 0, message, message.Capacity, IntPtr.Zero);
            if (num == 0)
            {
                return "Unknown Error";
            }
            return message.ToString();
        }
        /// <summary>
        /// Builds an HRESULT with error severity and the Win32 facility; for example, errorCode 5
        /// becomes 0x80070005.
        /// </summary>
        private static int MakeHrFromErrorCode(int errorCode)
        {
            const int SeverityError = unchecked((int)0x80000000);
            const int FacilityWin32 = 0x00070000;
            return (SeverityError | FacilityWin32 | errorCode);
        }
        /// <summary>
        /// Reads the last Win32 error code left by the preceding P/Invoke.
        /// </summary>
        private static void WinIoError()
        {
            int errorCode = Marshal.GetLastWin32Error();
        }
        /// <summary>
        /// Makes up to CommStateRetries attempts. Before each GetCommState it clears pending line
        /// errors, which can block the call, and it returns on the first success. If every attempt
        /// fails, the loop ends and control returns with lpDcb as the last call left it.
        /// </summary>
        private void GetCommStateNative(ref Dcb lpDcb)
        {
            int errors = 0;
            Comstat comStat = new Comstat();
            for (int i = 0; i < CommStateRetries; i++)
            {
                if (!ClearCommError(m_Handle, ref errors, ref comStat))
                {
                    WinIoError();
                }
                if (GetCommState(m_Handle, ref lpDcb))
                {
                    return;
                }
                if (i == CommStateRetries - 1)
                {
                    WinIoError();
                }
            }
        }
        /// <summary>
        /// Mirrors GetCommStateNative for SetCommState: it clears line errors before each attempt
        /// and stops at the first success or after CommStateRetries failures.
        /// </summary>
        private void SetCommStateNative(ref Dcb lpDcb)
        {
            int errors = 0;
            Comstat comStat = new Comstat();
            int i = 0;
            for (; i < CommStateRetries; i++)
            {
                if (!ClearCommError(this.m_Handle, ref errors, ref comStat))
                {
                    WinIoError();
                }
                if (SetCommState(this.m_Handle, ref lpDcb))
                {
                    break;
                }
                if (i == CommStateRetries - 1)
                {
                    WinIoError();
                }
            }
        }
    }
}
