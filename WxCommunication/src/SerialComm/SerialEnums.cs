using System;
using Microsoft.Win32.SafeHandles;

namespace WxCommunication.SerialComm
{
    /// <summary>
    /// Enum APIErrors
    /// Holds Windows API error numbers returned from certain calls
    /// </summary>
    public enum APIErrors
    {
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_INVALID_NAME = 123,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_HANDLE = 6,
        /// <summary>
        /// 997 is the Win32 code for an overlapped read or write that is still in progress, not a
        /// failure.
        /// </summary>
        ERROR_IO_PENDING = 997 // hack represents serial port activity pending
    }

    /// <summary>
    /// Enum APIConstants
    /// Holds common Windows API mask and constant values
    /// </summary>
    public enum APIConstants : uint
    {
        WAIT_OBJECT_0 = 0,
        /// <summary>
        /// WAIT_ABANDONED and WAIT_ABANDONED_0 share 0x80, and WAIT_FAILED and INFINITE share
        /// 0xFFFFFFFF. A switch therefore cannot list both names of a pair as separate cases.
        /// </summary>
        WAIT_ABANDONED = 0x80,
        WAIT_ABANDONED_0 = 0x80,
        WAIT_FAILED = 0xFFFFFFFF,
        INFINITE = 0xFFFFFFFF
    }

    /// <summary>
    /// Enum CommErrorFlags
    /// Comm event error states returned by ClearCommError() API function call
    /// </summary>
    [Flags]
    public enum CommErrorFlags : uint
    {
        RXOVER = 0x01,
        OVERRUN = 0x02,
        RXPARITY = 0x04,
        FRAME = 0x08,
        BREAK = 0x10,
        TXFULL = 0x100,
        PTO = 0x200,
        IOE = 0x400,
        DNS = 0x800,
        OOP = 0x1000,
        MODE = 0x8000
    }

    /// <summary>
    /// Enum CommEventFlags
    /// Comm event function bits (set on changes detected)
    /// </summary>
    [Flags]
    public enum CommEventFlags : uint
    {
        NONE = 0x00,
        RXCHAR = 0x01,
        RXFLAG = 0x02,
        TXEMPTY = 0x04,
        CTS = 0x08,
        DSR = 0x10,
        RLSD = 0x20,
        BREAK = 0x40,
        ERR = 0x80,
        RING = 0x100,
        PERR = 0x200,
        RX80FULL = 0x400,
        EVENT1 = 0x800,
        EVENT2 = 0x1000,
        POWER = 0x2000,
        /// <summary>
        /// ALL is every bit from RXCHAR 0x01 through POWER 0x2000 combined.
        /// </summary>
        ALL = 0x3fff
    }

    /// <summary>
    /// Enum CommEscapes
    /// Comm istream function codes (some device drivers can not implement all)
    /// </summary>
    public enum CommEscapes : uint
    {
        SETXOFF   = 1,
        SETXON    = 2,
        SETRTS    = 3,
        CLRRTS    = 4,
        SETDTR    = 5,
        CLRDTR    = 6,
        RESETDEV  = 7,
        SETBREAK  = 8,
        CLRBREAK  = 9
    }

    /// <summary>
    /// Enum CommModemStatusFlags
    /// Comm modem status values returned by GetCommModemStatus
    /// </summary>
    [Flags]
    public enum CommModemStatusFlags : uint
    {
        MS_CTS_ON = 0x0010,
        MS_DSR_ON = 0x0020,
        MS_RING_ON = 0x0040,
        MS_RLSD_ON = 0x0080
    }

    internal enum EventFlags
    {
        /// <summary>
        /// Numbered from 1: PULSE is 1, RESET 2 and SET 3.
        /// </summary>
        EVENT_PULSE = 1,
        EVENT_RESET,
        EVENT_SET
    }

// user-handshake definitions

    /// <summary>
    /// Enum Baud
    /// Serial port baud rate choices
    /// </summary>
    public enum Baud : uint
    {
        /// <summary>
        /// The values are the bit rates themselves, so bps19200 cast to uint gives 19200. bpsAuto 0
        /// and bpsUndefined 999999 are markers, not rates; WxCommSettingsStruct starts with
        /// bpsUndefined.
        /// </summary>
        bpsAuto = 0,
        bps300 = 300,
        bps600 = 600,
        bps1200 = 1200,
        bps2400 = 2400,
        bps4800 = 4800,
        bps9600 = 9600,
        bps19200 = 19200,
        bps38400 = 38400,
        bps57600 = 57600,
        bps115200 = 115200,
        bps230400 = 230400,
        bps460800 = 460800,
        bps921600 = 921600,
        bpsUndefined = 999999
    }

    /// <summary>
    /// Enum Parity
    /// Serial port parity enumeration
    /// </summary>
    public enum Parity
    {
        none,
        odd,
        even,
        mark,
        space
    }

    /// <summary>
    /// Enum StopBits
    /// Serial port stop bit enumeration
    /// </summary>
    public enum StopBits
    {
        one,
        onePointFive,
        two
    }

    /// <summary>
    /// Enum Handshake
    /// Serial port flow control flags
    /// </summary>
    public enum Handshake
    {
        none,
        XonXoff,
        CtsRts,
        DsrDtr,
        Hardware
    }

    /// <summary>
    /// Enum DTRControlFlow
    /// Serial port DTR control pin flag
    /// </summary>
    public enum DTRControlFlows
    {
        disable = 0x00,
        enable = 0x01,
        handshake = 0x02
    }

    /// <summary>
    /// Enum RTSControlFlow
    /// Serial port RTS control pin flag
    /// </summary>
    public enum RTSControlFlows
    {
        disable = 0x00,
        enable = 0x01,
        handshake = 0x02,
        toggle = 0x03
    }
}
