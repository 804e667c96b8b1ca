using System;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using WxCommunication.NetworkComm;
using WxCommunication.ModemComm;
using WxCommunication.SerialComm;

namespace WxCommunication
{
    /// <summary>
    /// Error messages that may be returned by the communications classes
    /// </summary>
    public enum WxError
    {
        WXERR_SUCCESS = 0x0000, // success

        // serial specific errors
        WXERR_SERIALPORT_CLOSED = 0x03E8,
        WXERR_RXBUFFER_TOOSMALL = 0x03E9,
        /// <summary>
        /// From here each member is one more than the one before. SERIALPORT_TIMEOUT is 1002 and
        /// WXERR_FAILURE 1015, and the count runs on across the later groups, so WXERR_INVALID is
        /// 1016. Inserting a member shifts every code after it, and stored or logged numbers then
        /// name a different error.
        /// </summary>
        WXERR_SERIALPORT_TIMEOUT,
        WXERR_BUFFER_DATA_OVERWRITE,
        WXERR_NO_RESPONSE,
        WXERR_PARTIAL_HEADER,
        WXERR_UNEXPECTED_HEADER,
        WXERR_CHECKSUM_ERROR,
        WXERR_PARTIAL_PAYLOAD,
        WXERR_PAYLOAD_ERROR,
        WXERR_RECONNECT_FAILURE,
        WXERR_REDETECT_FAILURE,
        WXERR_UPLOAD_FAILURE,
        WXERR_COMMAND_INIT_FAILURE,
        WXERR_COMMAND_NOT_PUSHED,
        WXERR_FAILURE,

        // common errors
        WXERR_INVALID,
        WXERR_PROTECTED_ERROR,

        // networkport specific errors
        WXERR_NETWORKPORT_CLOSED,
        WXERR_NETWORKPORT_TIMEOUT,

        // modemport specific errors
        WXERR_MODEMPORT_CLOSED,
        WXERR_MODEMPORT_TIMEOUT,
        WXERR_MODEM_NOT_FOUND,
        WXERR_MODEMPORT_NO_CARRIER,
        WXERR_MODEMPORT_NO_DIALTONE,
        WXERR_MODEMPORT_UNKNOWN,

        /// <summary>
        /// These continue after MODEMPORT_UNKNOWN (1025), so NODATA is 1026 and MODEMPORT_BUSY
        /// 1029. Adding new codes after the last member leaves every existing value unchanged.
        /// </summary>
        WXERR_MODEMPORT_NODATA,
        WXERR_NETWORKPORT_ERROR,
        WXERR_SERIALPORT_UNAVAILABLE,
        WXERR_MODEMPORT_BUSY
    }

    /// <summary>
    /// Types of communication ports (physical) supported by class
    /// </summary>
    public enum CommType
    {
        serial = 0,
        modem = 1,
        network = 2,
        other = 3,
        /// <summary>
        /// other and none fall to the default branches, where IsOpen is false, LastError is
        /// success, and OpenPort, Send and Receive return 0.
        /// </summary>
        none = 4
    }

    /// <summary>
    /// Described the target network for a communication channel
    /// </summary>
    public enum TargetNetwork
    {
        single = 0, // dedicated pipe (direct or network)
        bus = 1 // bus with addresses
    }
    
    /// <summary>
    /// Possible states of a communications port
    /// </summary>
    public enum PortState
    {
        open = 0,
        listen = 1,
        send = 2,
        receive = 3,
        closed = 4,
        error = 5,
        unknown = 6
    }

    /// <summary>
    /// WxCommPort
    /// Unified communications port interface for use with all data link layer drivers
    /// </summary>
    public class WxCommPort
    {

        // delegate and data received event
        public delegate void DataEvent();
        private event DataEvent _dataReceived;

        /// <summary>
        /// DataReceived event implementation
        /// </summary>
        public event DataEvent DataReceived
        {
            // Synchronized locks the instance for each add and remove, so handlers can be attached
            // or detached from any thread without being lost.
            [System.Runtime.CompilerServices.MethodImplAttribute(
                System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _dataReceived += value; }
            [System.Runtime.CompilerServices.MethodImplAttribute(
                 System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _dataReceived -= value; }
        }

        // connection unique parameters
        private CommType _portType;
        private PortState _portState;

        // common parameters
        private string _portName;
        private Baud _baudRate;
        private Parity _parity;
        private StopBits _stopBits;
        private Handshake _flowCtrl;
        private byte _byteSize;
        private Dial _dialMode;
        private Protocol _protocol;
        private TargetNetwork _targetNet;
        private NetworkComm.IPAddress _ipAddress;
        private NetworkID _netID;
        private PortNumber _portNum;
        private PhoneNumber _phoneNum;
        private string _initString;
        private int _txTimeout;
        private int _rxTimeout;
        private int _rxUserDelay;
        private int _bytesSent;
        private int _bytesRecvd;
        private byte _txTerminator;
        private byte _txEscChar;
        private byte _rxTerminator;
        private byte _rxEscChar;
        private uint _txBufSize;
        private uint _rxBufSize;

        // bluetooth indicator
        private bool _isBlueToothPort;
        // comm port objects
        private SerialComm.SerialPort _serialPort;
        /// <summary>
        /// These stay null until OpenPort runs for their type. ClosePort sets _networkPort back to
        /// null.
        /// </summary>
        private ModemComm.ModemPort _modemPort;
        private NetworkComm.NetworkPort _networkPort;

        /// <summary>
        // Structure for holding communications port settings
        /// </summary>
        public struct WxCommSettingsStruct
        {
            public CommType _portType;
            public string _portName;
            public Baud _portBaud;
            public Parity _portParity;
            public StopBits _portStopBits;
            public Handshake _portFlow;
            public byte _portByteSize;
            public Dial _dialMethod;
            public TargetNetwork _targetNet;
            public NetworkComm.IPAddress _netAddress;
            public NetworkID _netID;
            public Protocol _curProtocol;
            public PortNumber _portNum;
            public PhoneNumber _phoneNum;
            public string _initString;
            public Int32 _txTimeout;
            public Int32 _rxUserTimeout;
            public Int32 _rxTimeout;
            public byte _txTerminator;
            public byte _txEscapeChar;
            public byte _rxTerminator;
            public byte _rxEscapeChar;
            public uint _txBufSize;
            public uint _rxBufSize;
            public bool _isBlueToothPort;

            /// <summary>
            /// WxCommSettingsStruct
            /// Constructor (initializes all members)
            /// </summary>
            public WxCommSettingsStruct(CommType portType)
            {
                // A struct constructor must assign every field before it returns, so each member
                // is set here. These defaults differ from the parameterless WxCommPort: baud is
                // bpsUndefined and both timeouts are 0 instead of 500.
                _portType = portType;
                _portName = "";
                _portBaud = Baud.bpsUndefined;
                _portParity = Parity.none;
                _portStopBits = StopBits.one;
                _portFlow = Handshake.none;
                _portByteSize = 8;
                _dialMethod = Dial.manual;
                _targetNet = TargetNetwork.single;
                _netAddress = new NetworkComm.IPAddress();
                _netID = new NetworkID();
                _curProtocol = Protocol.tcp;
                _portNum = new PortNumber();
                _phoneNum = new PhoneNumber();
                // The trailing carriage return ends the command line sent to the modem.
                _initString = "atl0\r"; // atl0 atm0 
                _rxUserTimeout = 0;
                _txTimeout = 0;
                _rxTimeout = 0;
                _txTerminator = 0;
                _txEscapeChar = 0;
                _rxTerminator = 0;
                _rxEscapeChar = 0;
                _txBufSize = 2048;
                _rxBufSize = 2048;
                _isBlueToothPort = false;
            }
        }

        /// <summary>
        /// SettingsStruct
        /// Access to port settings structure object
        /// </summary>
        public WxCommSettingsStruct SettingsStruct
        {
            get
            {
                // Built from the constructor so the port type is set, then every field is
                // overwritten with the live value. PortStatus is not part of the snapshot.
                WxCommSettingsStruct port = new WxCommSettingsStruct(_portType);

                port._portName = _portName;
                port._portBaud = _baudRate;
                port._portParity = _parity;
                port._portStopBits = _stopBits;
                port._portFlow = _flowCtrl;
                port._portByteSize = _byteSize;
                port._dialMethod = _dialMode;
                port._targetNet = _targetNet;
                port._netAddress = _ipAddress;
                port._netID = _netID;
                port._curProtocol = _protocol;
                port._portNum = _portNum;
                port._phoneNum = _phoneNum;
                port._initString = _initString;
                port._rxUserTimeout = _rxUserDelay;
                port._txTimeout = _txTimeout;
                port._rxTimeout = _rxTimeout;
                port._txTerminator = _txTerminator;
                port._txEscapeChar = _txEscChar;
                port._rxTerminator = _rxTerminator;
                port._rxEscapeChar = _rxEscChar;
                port._txBufSize = _txBufSize;
                port._rxBufSize = _rxBufSize;
                port._isBlueToothPort = _isBlueToothPort;


                return port;
            }
            set
            {
                // Only stores the values and pushes nothing to an open port, so the changes take
                // effect on the next OpenPort. Send, Receive and ClosePort dispatch on the new
                // _portType from here on.
                _portType = value._portType;
                _portName = value._portName;
                _baudRate = value._portBaud;
                _parity = value._portParity;
                _stopBits = value._portStopBits;
                _flowCtrl = value._portFlow;
                _byteSize = value._portByteSize;
                _dialMode = value._dialMethod;
                _targetNet = value._targetNet;
                _ipAddress = value._netAddress;
                _netID = value._netID;
                _protocol = value._curProtocol;
                _portNum = value._portNum;
                _phoneNum = value._phoneNum;
                _initString = value._initString;
                _rxUserDelay = value._rxUserTimeout;
                _txTimeout = value._txTimeout;
                _rxTimeout = value._rxTimeout;
                _txTerminator = value._txTerminator;
                _txEscChar = value._txEscapeChar;
                _rxTerminator = value._rxTerminator;
                _rxEscChar = value._rxEscapeChar;
                _txBufSize = value._txBufSize;
                _rxBufSize = value._rxBufSize;
                _isBlueToothPort = value._isBlueToothPort;
            }
        }

        /// <summary>
        /// AvailableSerialPorts
        /// List of serial ports available on system
        /// </summary>
        public int[] AvailableSerialPorts
        {
            get
            {
                return (_serialPort.AvailablePorts);
            }
        }

        /// <summary>
        /// PortType
        /// Type of WX communications port connection (serial, modem, network)
        /// </summary>
        public CommType PortType
        {
            get { return _portType; }
            set { _portType = value; }
        }

        /// <summary>
        /// PortStatus
        /// Current open/closed/listen/etc. status of port
        /// </summary>
        public PortState PortStatus
        {
            get { return _portState; }
        }

        /// <summary>
        /// PortName
        /// Device name of serial port or captured string on modem port
        /// </summary>
        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        /// <summary>
        /// PortBaud
        /// Serial/modem port baud rate (ignored for network ports)
        /// </summary>
        public Baud PortBaud
        {
            get { return _baudRate; }
            set
            {
                // On an open serial port the new rate is applied at once and stored only if the
                // driver accepts it, so the getter keeps matching the port. Otherwise the value is
                // stored for the next OpenPort. An open modem port is not changed.
                switch (_portType)
                {
                    case CommType.serial:
                        if (_serialPort.IsOpen)
                        {
                            if (_serialPort.ChangeBaud(value))
                                _baudRate = value;  // success
                        }
                        else
                            _baudRate = value;  // queued for port opening
                        break;
                    default:
                        _baudRate = value;
                        break;
                }
   
            }
        }

        /// <summary>
        /// PortParity
        /// Serial/modem port parity settings (ignored for network ports)
        /// </summary>
        public Parity PortParity
        {
            get { return _parity; }
            set
            {
                // Same rule as PortBaud: on an open serial port the value is stored only if the
                // driver accepts it, otherwise it is kept for the next OpenPort.
                switch (_portType)
                {
                    case CommType.serial:
                        if (_serialPort.IsOpen)
                        {
                            if (_serialPort.ChangeParity(value))
                                _parity = value;  // success
                        }
                        else
                            _parity = value;  // queued for port opening
                        break;
                    default:
                        _parity = value;
                        break;
                }
            }
        }

        /// <summary>
        /// PortStopBits
        /// Serial/modem port stop bit settings (ignored for network ports)
        /// </summary>
        public StopBits PortStopBits
        {
            get { return _stopBits; }
            set
            {
                // Same rule as PortBaud: stored only when the open serial port accepts it, else
                // kept for the next OpenPort.
                switch (_portType)
                {
                    case CommType.serial:
                        if (_serialPort.IsOpen)
                        {
                            if (_serialPort.ChangeStopBits(value))
                                _stopBits = value;  // success
                        }
                        else
                            _stopBits = value;  // queued for port opening
                        break;
                    default:
                        _stopBits = value;
                        break;
                }

            }
        }

        /// <summary>
        /// PortFlow
        /// Serial/modem port handshaking settings (ignored for network ports)
        /// </summary>
        public Handshake PortFlow
        {
            get { return _flowCtrl; }
            set
            {
                // Same rule as PortBaud: stored only when the open serial port accepts it, else
                // kept for the next OpenPort.
                switch (_portType)
                {
                    case CommType.serial:
                        if (_serialPort.IsOpen)
                        {
                            if (_serialPort.ChangeFlow(value))
                                _flowCtrl = value;  // success
                        }
                        else
                            _flowCtrl = value;  // queued for port opening
                        break;
                    default:
                        _flowCtrl = value;
                        break;
                }
            }
        }

        /// <summary>
        /// PortByteSize
        /// Serial/modem port bits per packed settings
        /// </summary>
        public byte PortByteSize
        {
            get { return _byteSize; }
            set
            {
                // Sizes outside 7 to 9 become 8, so setting 5 stores 8. Nothing is sent to an open
                // port; the size is applied on the next OpenPort.
                if (value < 7 || value > 9)
                    value = 8;
                _byteSize = value;
            }
        }

        /// <summary>
        /// DialMethod
        /// ISDN modem dial-up setting (open connection needed, hangup needed, etc.)
        /// </summary>
        public Dial DialMethod
        {
            get { return _dialMode; }
            set { _dialMode = value; }
        }

        /// <summary>
        /// CurProtocol
        /// Network port protocol setting (TCP or UDP)
        /// </summary>
        public Protocol CurProtocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }

        /// <summary>
        /// TargetNet
        /// Target network type (single-lateral, multi-lateral)
        /// </summary>
        public TargetNetwork TargetNet
        {
            get { return _targetNet; }
            set { _targetNet = value; }
        }

        /// <summary>
        /// NetAddress
        /// Target device IP address (number or hostname)
        /// </summary>
        public NetworkComm.IPAddress NetAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        /// <summary>
        /// NetID
        /// Target device network identifier (should be "VOID")
        /// </summary>
        public NetworkID NetID
        {
            get { return _netID; }
            set { _netID = value; }
        }

        /// <summary>
        /// PortNum
        /// TCP or UDP port number on target device
        /// </summary>
        public PortNumber PortNum
        {
            get { return _portNum; }
            set { _portNum = value; }
        }

        /// <summary>
        /// PhoneNum
        /// Phone number to be dialed by ISDN modem port
        /// </summary>
        public PhoneNumber PhoneNum
        {
            get { return _phoneNum; }
            set { _phoneNum = value; }
        }

        /// <summary>
        /// InitString
        /// Initialization string to be sent to modem device for ISDN port
        /// </summary>
        public string InitString
        {
            get { return _initString; }
            set { _initString = value; }
        }

        /// <summary>
        /// TxTimeout
        /// Serial/modem port transmit timeout (millisec, ignored for network ports)
        /// </summary>
        public int TxTimeout
        {
            get { return _txTimeout; }
            set { _txTimeout = value; }
        }

        /// <summary>
        /// NumBytesSent
        /// Actual count of bytes sent on last transmission
        /// </summary>
        public int NumBytesSent
        {
            get { return _bytesSent; }
        }

        /// <summary>
        /// RxTimeout
        /// Timeout value for receiving data on a serial/modem/network port
        /// </summary>
        public int RxTimeout
        {
            get { return _rxTimeout; }
            set
            {
                // Stored first so it survives a reopen, then pushed to the existing port object of
                // the current type, if there is one.
                _rxTimeout = value;
                switch (_portType)
                {
                    case CommType.serial:
                            if (_serialPort != null)
                                _serialPort._rxTimeout = _rxTimeout;
                        break;
                    case CommType.network:
                            if (_networkPort != null)
                                _networkPort._rxTimeout = _rxTimeout;
                        break;
                    case CommType.modem:
                            if (_modemPort != null)
                                _modemPort._rxTimeout = _rxTimeout;
                        break;
                }
            }
        }

        /// <summary>
        /// RxUserDelay
        /// Delay value (millisec) for user testing of receive queue, by sleeping between receive attempts
        /// </summary>
        public int RxUserDelay
        {
            get { return _rxUserDelay; }
            set { _rxUserDelay = value; }
        }
        
        /// <summary>
        /// NumBytesRecvd
        /// Actual count of bytes received on last reception
        /// </summary>
        public int NumBytesRecvd
        {
            get { return _bytesRecvd; }
        }

        /// <summary>
        /// TxTerminator
        /// Transmit buffer termination character (normally 0x0D / "\r")
        /// </summary>
        public byte TxTerminator
        {
            get { return _txTerminator; }
            set { _txTerminator = value; }
        }

        /// <summary>
        /// TxEscapeChar
        /// Transmit buffer escape character (normally 0x0D)
        /// </summary>
        public byte TxEscapeChar
        {
            get { return _txEscChar; }
            set { _txEscChar = value; }
        }

        /// <summary>
        /// RxTerminator
        /// Receive buffer termination character (normally 0x0D / "\r")
        /// </summary>
        public byte RxTerminator
        {
            get { return _rxTerminator; }
            set
            {
                // Only a serial port object gets the change at once. Modem and network ports
                // receive it as a constructor argument on the next OpenPort.
                _rxTerminator = value;
                switch (_portType)
                {
                    case CommType.serial:
                        if (_serialPort != null)
                            _serialPort.RxTerminator = _rxTerminator;
                        break;
                }
            }
        }

        /// <summary>
        /// RxEscapeChar
        /// Receive buffer escape character (normally 0x0D)
        /// </summary>
        public byte RxEscapeChar
        {
            get { return _rxEscChar; }
            set
            {
                // Applied at once only to the serial object; other port types pick it up on the
                // next OpenPort.
                _rxEscChar = value;
                switch (_portType)
                {
                    case CommType.serial:
                        if (_serialPort != null)
                            _serialPort.RxEscChar = _rxEscChar;
                        break;
                }
            }
        }

        /// <summary>
        /// TxBufSize
        /// Size in bytes of transmit buffer (useful for determining transfer meters)
        /// </summary>
        public uint TxBufSize
        {
            get { return _txBufSize; }
            set { _txBufSize = value; }
        }

        /// <summary>
        /// RxBufSize
        /// Size in bytes of receive buffer (useful for determining transfer meters)
        /// </summary>
        public uint RxBufSize
        {
            get { return _rxBufSize; }
            set
            {
                // Pushed to the serial object whatever the port type. Modem and network ports take
                // the size on the next OpenPort.
                _rxBufSize = value;
                if (_serialPort != null)
                    _serialPort.RxBufferLen = _rxBufSize;
            }
        }

        /// <summary>
        /// RxFlush
        /// Number of bytes flushed from the receive buffer after last reception
        /// </summary>
        public uint RxFlush
        {
            // Reading this property discards pending receive data; it does not just report a
            // count. Any read, including one from logging or a debugger watch, empties the buffer.
            get { return FlushRxBuffer(); }
        }
        
        /// <summary>
        /// LastError
        /// Most recent error code from the active communications port
        /// </summary>
        public WxError LastError
        {
            get
            {
                // Serial reports the driver's last error even when the port is closed. Modem and
                // network return their CLOSED code whenever the port is not open, and other and
                // none always report success.
                switch (_portType)
                {
                    case CommType.serial:
                            return _serialPort.LastError;
                    case CommType.modem:
                        if (_modemPort != null && _modemPort.IsOpen)
                            return _modemPort.LastError;
                        else
                            return WxError.WXERR_MODEMPORT_CLOSED;
                    case CommType.network:
                        if (_networkPort != null && _networkPort.IsOpen)
                            return _networkPort.LastError;
                        else
                            return WxError.WXERR_NETWORKPORT_CLOSED;
                    default:
                        return WxError.WXERR_SUCCESS;
                }
            }
        }

        /// <summary>
        /// IsBlueTooth
        /// Serial port connected to Bluetooth virtual port
        /// </summary>
        public bool IsBlueTooth
        {
            get { return _isBlueToothPort; }
            set { _isBlueToothPort = value; }
        }

        /// <summary>
        /// Mirrors the network port's error flag after a failed network Send, and is cleared by
        /// OpenPort.
        /// </summary>
        public bool _portInError;
        /// <summary>
        /// _lastReceive is kept in units of 100 ms. DateTime ticks are 100 ns each, and Ticks /
        /// 1000000 turns them into 100 ms steps. _minTurnAround uses the same unit, so its value of
        /// 10 means one second.
        /// </summary>
        public long _lastReceive;
        public int _minTurnAround;
        /// <summary>
        /// Write-only. The value is in the same 100 ms units as _lastReceive.
        /// </summary>
        public int MinTurnAround
        {
            set { _minTurnAround = value; }
        }

        /// <summary>
        /// Convenience function
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // The null checks are needed because modem and network objects exist only after
                // OpenPort, and ClosePort drops the network one.
                switch (_portType)
                {
                    case CommType.serial: // serial port
                        if (_serialPort == null)
                            return false;
                        return _serialPort.IsOpen;
                    case CommType.network:
                        if (_networkPort == null)
                            return false;
                        return _networkPort.IsOpen;
                    case CommType.modem:
                        if (_modemPort == null)
                            return false;
                        return _modemPort.IsOpen;
                    default:    // other
                        return false;
                }
            }
        }

        /// <summary>
        /// WxCommPort()
        /// constructor for typed port
        /// </summary>
        public WxCommPort(WxCommSettingsStruct settings)
        {
            _portType = settings._portType;
            // Starts as unknown, where the parameterless constructor starts as closed. It becomes
            // open only after a successful OpenPort.
            _portState = PortState.unknown;
            _targetNet = settings._targetNet;
            _portName = settings._portName;
            _baudRate = settings._portBaud;
            _parity = settings._portParity;
            _stopBits = settings._portStopBits;
            _flowCtrl = settings._portFlow;
            _byteSize = settings._portByteSize;
            _dialMode = settings._dialMethod;
            _protocol = settings._curProtocol;
            _ipAddress = settings._netAddress;
            _netID = settings._netID;
            _portNum = settings._portNum;
            _phoneNum = settings._phoneNum;
            _initString = settings._initString;
            _txTimeout = settings._txTimeout;
            _rxTimeout = settings._rxTimeout;
            _txTerminator = settings._txTerminator;
            _txEscChar = settings._txEscapeChar;
            _rxTerminator = settings._rxTerminator;
            _rxUserDelay = settings._rxUserTimeout;
            _rxEscChar = settings._rxEscapeChar;
            _txBufSize = settings._txBufSize;
            _rxBufSize = settings._rxBufSize;
            _isBlueToothPort = settings._isBlueToothPort;

            // Created for every port type. AvailableSerialPorts and the serial branch of LastError
            // read it without a null check, so it must exist even for modem or network ports.
            _serialPort = new SerialComm.SerialPort();
            _minTurnAround = 10;
            _lastReceive = 0;
        }

        /// <summary>
        /// WxCommPort
        /// constructor for (serial) port
        /// </summary>
        public WxCommPort()
        {
            _portType = CommType.serial;
            _portState = PortState.closed;

            // These defaults describe a bus-addressed serial line on COM1 at 19200 baud with 8
            // data bits, no parity and one stop bit, with 500 ms timeouts.
            _targetNet = TargetNetwork.bus;
            _portName = "COM1";
            _baudRate = Baud.bps19200;
            _parity = Parity.none;
            _stopBits = StopBits.one;
            _flowCtrl = Handshake.none;
            _byteSize = 8;
            _dialMode = Dial.automatic;
            _protocol = Protocol.tcp;
            _ipAddress = new NetworkComm.IPAddress("255.255.255.255");
            _netID = new NetworkID("VOID");
            _portNum = new PortNumber("1");
            _phoneNum = new PhoneNumber("000-0000");
            _initString = "atl0\r";
            _txTimeout = 500;
            _rxTimeout = 500;
            _txTerminator = 0;
            _txEscChar = 0;
            _rxTerminator = 0;
            _rxUserDelay = 0;
            _rxEscChar = 0;
            _txBufSize = 2048;
            _rxBufSize = 2048;
            _isBlueToothPort = false;

            _serialPort = new SerialComm.SerialPort();
            _minTurnAround = 10;
            _lastReceive = 0;
        }
  
        /// <summary>
        /// OpenPort
        /// Call serial port DLL, open modem port object, or open network port
        /// </summary>
        /// <returns>int; 1: success, 0: failure</returns>
        public int OpenPort()
        {
            // Cleared so an earlier network failure does not carry over. Every open builds a new
            // port object from the current fields, so settings changed while the port was closed
            // take effect here.
            _portInError = false;
            switch (_portType)
            {
                case CommType.serial:
                    // The constructor opens the device, and IsOpen is checked straight after to
                    // learn the outcome.
                    _serialPort = new SerialComm.SerialPort(_portName, _baudRate, _parity,
                        _stopBits, _flowCtrl, _byteSize , _targetNet,
                        _rxBufSize, _txBufSize, _rxTimeout, _txTimeout,
                        _rxEscChar, _rxTerminator, _txEscChar, _txTerminator);
                    // On failure _portState keeps its previous value and 0 is returned.
                    if (_serialPort.IsOpen)
                    {
                        _portState = PortState.open;
                        return 1;   // success
                    }
                    else
                        return 0;   // failure
                case CommType.modem:
                    _modemPort = new ModemComm.ModemPort(_portName, _baudRate, _parity,
                        _stopBits, _flowCtrl, _byteSize, _targetNet,
                        _rxBufSize, _txBufSize, _rxTimeout, _txTimeout,
                        _rxEscChar, _rxTerminator, _txEscChar, _txTerminator,
                        _phoneNum, _dialMode, _initString);
                    if (_modemPort.IsOpen)
                    {
                        _portState = PortState.open;
                        return 1;   // success
                    }
                    break;
                case CommType.network:
                    _networkPort = new NetworkPort(_protocol, _ipAddress, _portNum,
                        _rxBufSize, _txBufSize, _rxTimeout, _txTimeout,
                        _rxEscChar, _rxTerminator, _txEscChar, _txTerminator);
                    if (_networkPort.IsOpen)
                    {
                        _portState = PortState.open;
                        return 1;   // success
                    }
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Send
        /// Call serial port device driver, modem port object or network port object to transmit
        /// bytes
        /// </summary>
        /// <param name="txBuf">a byte array of data bytes</param>
        /// <param name="count">number of bytes to be sent from the array</param>
        /// <returns>int; 0: failure, >0: bytes sent, -1: fatal error</returns>
        public int Send(byte[] txBuf, int count)
        {
            // Keeps a gap after the last receive. Both sides are in 100 ms units, so with
            // _minTurnAround at 10 a Send less than one second after a Receive pauses first. It
            // pauses a single 10 ms however much of the window is left: a receive at unit 5000 and
            // a send at 5003 still send after 10 ms.
            if (_lastReceive + _minTurnAround > (DateTime.Now.Ticks / 1000000))
                Thread.Sleep(10);

            switch (_portType)
            {
                case CommType.serial:
                    if (_serialPort.IsOpen)
                    {
                        // The state shows send only for the length of the call and is then
                        // restored, so only a read from another thread can see it.
                        PortState oldState = _portState;
                        _portState = PortState.send;
                        int res = _serialPort.Send(txBuf, count);
                        // The byte count is updated only when the port was open; a closed port
                        // leaves the previous count in place.
                        _bytesSent = _serialPort.NumBytesSent;
                        _portState = oldState;
                        return res;
                    }
                    break;
                case CommType.modem:
                    if (_modemPort != null && _modemPort.IsOpen)
                    {
                        PortState oldState = _portState;
                        _portState = PortState.send;
                        int res = _modemPort.Send(txBuf, count);
                        _bytesSent = _modemPort.NumBytesSent;
                        _portState = oldState;
                        return res;
                    }
                    break;
                case CommType.network:
                    if ((_networkPort != null) && _networkPort.IsOpen)
                    {
                        PortState oldState = _portState;
                        _portState = PortState.send;
                        int res = _networkPort.Send(txBuf, count);
                        _bytesSent = _networkPort.NumBytesSent;
                        _portState = oldState;
                        return res;
                    }
                    else
                    {
                        // With no network object (never opened, or dropped by ClosePort), 0 is
                        // returned and _portInError is not touched.
                        if (_networkPort == null)
                            return 0;

                        // A port flagged in error is closed if still open and then reopened here.
                        // This call still returns 0, so the caller must resend. _portInError
                        // copies the network port's flag after the reopen attempt.
                        if(_networkPort._portInError)
                        {
                            if (_networkPort.IsOpen)
                                _networkPort.ClosePort();

                            _networkPort.OpenPort();
                        }
                        _portInError = _networkPort._portInError;
                        return 0;
                    }
            }
            return 0;
        }

        /// <summary>
        /// Receive
        /// Call serial port device driver, modem port object, or network port object to receive
        /// bytes. If successful received bytes are placed in the reference byte array, otherwise
        /// it is not modified.
        /// </summary>
        /// <param name="rxBuf">a byte array for received data</param>
        /// <param name="count">maximum number of bytes to be received</param>
        /// <returns>int; 0: failure, >0: bytes received, -1: fatal error</returns>
        public int Receive(ref byte[] rxBuf, int count)
        {
            switch (_portType)
            {
                case CommType.serial:
                    if (_serialPort.IsOpen)
                    {
                        PortState oldState = _portState;
                        _portState = PortState.receive;
                        int res = _serialPort.Receive(ref rxBuf, count);
                        _bytesRecvd = _serialPort.NumBytesRecvd;
                        _portState = oldState;
                        // Stamped after every attempt on an open port, even one that returns 0
                        // bytes, so the next Send keeps the turnaround gap.
                        _lastReceive = DateTime.Now.Ticks/1000000;
                        return res;
                    }
                    break;
                case CommType.modem:
                    if (_modemPort != null && _modemPort.IsOpen)
                    {
                        PortState oldState = _portState;
                        _portState = PortState.receive;
                        int res = _modemPort.Receive(ref rxBuf, count);
                        _bytesRecvd = _modemPort.NumBytesRecvd;
                        _portState = oldState;
                        _lastReceive = DateTime.Now.Ticks / 1000000;
                        return res;
                    }
                    break;
                case CommType.network:
                    if ((_networkPort != null) && (_networkPort.IsOpen))
                    {
                        PortState oldState = _portState;
                        _portState = PortState.receive;
                        int res = _networkPort.Receive(ref rxBuf, count);
                        // The network receive can leave the port closed. In that case the byte
                        // count, _lastReceive and the state are not updated, so PortStatus stays
                        // at receive until a later call sets it.
                        if (_networkPort != null && _networkPort.IsOpen)
                        {
                            _bytesRecvd = _networkPort.NumBytesRecvd;
                            _portState = oldState;
                            _lastReceive = DateTime.Now.Ticks / 1000000;
                        }
                        return res;
                    }
                    break;
            }
            return 0;
        }

        /// <summary>
        /// ClosePort
        /// Call any appropriate routines to close the serial, modem or network port
        /// </summary>
        /// <returns>int; 1: success, 0: failure</returns>
        public int ClosePort()
        {
            switch (_portType)
            {
                case CommType.serial:
                    // The state becomes closed on success and unknown on failure. Serial and modem
                    // objects are kept for later use.
                    if (_serialPort.ClosePort())
                    {
                        _portState = PortState.closed;
                        return 1;
                    }
                    else
                    {
                        _portState = PortState.unknown;
                        return 0;
                    }
                case CommType.modem:
                    if (_modemPort != null && _modemPort.Close())
                    {
                        _portState = PortState.closed;
                        return 1;
                    }
                    else
                    {
                        _portState = PortState.unknown;
                        return 0;
                    }
                case CommType.network:
                    // The network object is disposed and dropped in both outcomes. If ClosePort
                    // fails on it, the result is still 1 and _portState keeps its old value. Only
                    // when there is no object to close is 0 returned and the state set to unknown.
                    if ((_networkPort != null) && (_networkPort.ClosePort()))
                    {
                        _portState = PortState.closed;
                        _networkPort.Dispose();
                        _networkPort = null;
                        return 1;
                    }
                    if (_networkPort != null)
                    {
                        _networkPort.Dispose();
                        _networkPort = null;
                        return 1;
                    }
                    _portState = PortState.unknown;
                    return 0;
            }
            return 0;
        }

        /// <summary>
        /// FlushRxBuffer
        /// Use serial, modem or network port objects to clean out the Rx buffer
        /// </summary>
        /// <returns>uint; total number of bytes discarded from Rx buffer</returns>
        public uint FlushRxBuffer()
        {
            switch (_portType)
            {
                case CommType.serial:
                    // Reading FlushRx performs the flush and returns the number of bytes
                    // discarded.
                    return _serialPort.FlushRx;
                case CommType.modem:
                    // No modem flush is done here; 0 is returned without touching the modem
                    // buffer.
                    return 0;
                case CommType.network:
                    if (_networkPort != null)
                        return _networkPort.FlushRx;
                    break;
            }
            return 0;
        }

        /// <summary>
        /// ConnectModem
        /// Start an ISDN modem connection. Modem port must be open to succeed.
        /// </summary>
        /// <returns>bool; result of starting the modem connection, false if not a modem port</returns>
        public bool ConnectModem()
        {
            // The modem object exists only after OpenPort has run with the modem type.
            if (_portType == CommType.modem && _modemPort != null)
                return _modemPort.StartModemConnection();
            else
                return false;
        }

        /// <summary>
        /// ModemConnectionComplete
        /// Check to see if ISDN modem connection has been made
        /// </summary>
        /// <returns>bool; true: connected, false: not connected</returns>
        public bool ModemConnectionComplete()
        {
            if (_portType == CommType.modem && _modemPort != null)
                return _modemPort.IsModemConnected();
            else
                return false;
        }

        /// <summary>
        /// DataReady
        /// Private event called from comm port object when data is available
        /// </summary>
        private void DataReady()
        {
            // Raises DataReceived. With no subscribers, nothing happens.
            if (_dataReceived != null)
                _dataReceived(); // invoke delegate
        }

        /// <summary>
        /// Disposes only the serial object. The network object is disposed by ClosePort.
        /// </summary>
        public void Dispose()
        {
            if (_serialPort != null)
                _serialPort.Dispose();
        }
    }
}
