using System;
using System.Threading     ;
using System.Runtime.InteropServices;
using WxCommunication.SerialComm;


namespace WxCommunication.SerialComm
{
	/// <summary>
	/// C# SerialPort    Class to encapsulate the Win32 Serial Port API 
	/// </summary>
	public class SerialPort :	System.IDisposable
	{
		//-------------------------------------------------------------------------------
		// protected variables (including Win32 COMM DCB structure)
		//-------------------------------------------------------------------------------
		protected IntPtr		_closeEvent;			// Closes Port Event
		protected DetailedPortSettings _portSettings;	// Serial Port Settings
		protected string		_portName = "COM1:";	// which com port to use (user-settable as a property)
		protected IntPtr		_hPort = new IntPtr(-1);		// handle for this port
		public int				_rxTimeout = 100;		// timeout in ms
		protected int			_txTimeout = 0;			// timeout in ms
		protected byte			_rxEscChar = 0;			// Receive is aborted if _rxEscChar found in strean AND PRIOR byte was _rxEscChar
		protected byte			_rxTerminator = 0;		// Receive is aborted if Rx Terminator found in stream AND prior byte was not _rxEscChar
		protected byte			_txEscChar = 0;			// Transmit is aborted if _txEscChar found in stream AND prior byte was _txEscChar
		protected byte			_txTerminator = 0;		// Transmit is aborted if Tx Terminator found in stream AND prior byte was not _txEscChar
		protected TargetNetwork	_targetNet = TargetNetwork.bus;	// Which PL network is this port connected to?
		protected WxError		_lastError = WxError.WXERR_SUCCESS;	// last error code
		protected uint			_rxBufferSize = 2048;	// defaults to 2k receive buffer (user-settable as a property)
		protected uint			_txBufferSize = 2048;	// defaults to 2k transmit buffer (user-settable as a property)
		protected uint			_prxBuffer = 0;			// number of bytes currently held in _rxBuffer
		protected byte[]		_rxBuffer = new byte[2048];	// defaults to 2k (user-sizable as a property)
		protected int			_numBytesSent = 0;		// # bytes actually sent
		protected int			_numBytesRecvd = 0;		// # bytes actually received
        protected System.Threading.Mutex _rxBufferBusy = new Mutex();
		protected DCB			_dcb = new DCB();		// Win32 COMM Device Control Block
		protected string	_closeEventName = "CloseEvent";// name of the close event
		protected int			_rts = -1;				// -1 means not Available
		protected bool			_rtsAvail = false;		// do we support it?
		protected int			_dtr = -1;				// -1 means not available
		protected bool			_dtrAvail = false;		// do we support it?
		protected int			_brk = -1;				// -1 means not available
		protected bool			_isOpen = false;		// Is this COM Port open?
		//-------------------------------------------------------------------------------
		// constructors
		//-------------------------------------------------------------------------------

		/// <summary>
		/// default constructor
		/// </summary>
		public SerialPort(){
			InitPort();
		}

		/// <summary>
		/// constructor for multiple parameters
		/// </summary>
		/// <param name="portName"></param>
		/// <param name="baudRate"></param>
		/// <param name="parity"></param>
		/// <param name="stopBits"></param>
		/// <param name="flowCtrl"></param>
		/// <param name="byteSize"></param>
		/// <param name="targetNet"></param>
		/// <param name="rxBufSize"></param>
		/// <param name="txBufSize"></param>
		/// <param name="rxTimeout"></param>
		/// <param name="txTimeout"></param>
		/// <param name="rxEscChar"></param>
		/// <param name="rxTerminator"></param>
		/// <param name="txEscChar"></param>
		/// <param name="txTerminator"></param>
		public SerialPort( string portName, Baud baudRate, Parity parity, StopBits stopBits, Handshake flowCtrl, 
			byte byteSize, TargetNetwork targetNet, uint rxBufSize, uint txBufSize, int rxTimeout, int txTimeout, 
			byte rxEscChar, byte rxTerminator, byte txEscChar, byte txTerminator){

			InitPort();

			_portName		= portName;
			switch(flowCtrl){
				case Handshake.none:	
					_portSettings = new HandshakeNone();			break;
				case Handshake.XonXoff:	
					_portSettings = new HandshakeXonXoff();			break;
				case Handshake.CtsRts:	
					_portSettings = new HandshakeCtsRts();			break;
				case Handshake.DsrDtr:	
					_portSettings = new HandshakeDsrDtr();			break;
				// Hardware uses the same settings class as CtsRts.
				case Handshake.Hardware:	
					_portSettings = new HandshakeCtsRts();			break;
			}
			// An unknown baud rate falls back to 9600 so that OpenPort always receives a real
			// rate.
			if (baudRate == Baud.bpsUndefined)							
				baudRate = Baud.bps9600;
			_portSettings.BasicSettings._baudRate	= baudRate;
			_portSettings.BasicSettings._byteSize	= byteSize;
			_portSettings.BasicSettings._parity		= parity;
			_portSettings.BasicSettings._stopBits	= stopBits;
			_rxTimeout		= rxTimeout;
			_txTimeout		= txTimeout;
			_rxEscChar		= rxEscChar;
			_rxTerminator	= rxTerminator;
			_txEscChar		= txEscChar;
			_txTerminator	= txTerminator;
			// Going through the property reallocates _rxBuffer to the new size. Setting the field
			// alone would leave the old array.
			this.RxBufferLen= rxBufSize;
			_txBufferSize	= txBufSize;
			_targetNet		= targetNet;
			_lastError		= WxError.WXERR_SUCCESS;

			// This constructor opens the port immediately. The other constructors leave it closed
			// until OpenPort.
			this.OpenPort();
		}

		/// <summary>
		/// constructor for just change COM ports and leave other properties unchanged
		/// </summary>
		/// <param name="portName"></param>
		public SerialPort(string portName){
			// The name is set before InitPort, which does not touch _portName, so it survives
			// initialisation.
			_portName = portName;
			InitPort();
		}

		//-------------------------------------------------------------------------------
		// public    properties
		//-------------------------------------------------------------------------------
		public string PortName{
			set{ _portName = value;		}	/* set() */
			get{ return _portName;		}	/* get() */
		}
		public bool IsOpen{
			get{ return _isOpen;		}	/* get() */
		}
		public uint RxBufferLen{
			get {return _rxBufferSize;	}	/* get() */
			set {
				_rxBufferSize = value;
				_rxBuffer = new byte[_rxBufferSize];
				_prxBuffer = 0;
			}
		}
		public byte RxTerminator{
			set {_rxTerminator = value; }	// set()
			get {return _rxTerminator; }	// get()
		}
		public byte RxEscChar{
			set { _rxEscChar = value;	}	// set()
			get {return _rxEscChar;		}	// get()
		}
		/// <summary>
		/// FlushRx
		/// Gets any new data, waits until RxTimeout to see if tehres more coming and returns the number
		/// of bytes flushed by that time.
		/// </summary>
		public uint FlushRx{
			get{
				bool Flushing = true;
				uint	Flushedbytes = 0;
				// Repeats until a poll brings no new data or the buffer is empty, discarding each
				// batch. The return value is the total number of bytes thrown away.
				while(Flushing){
					// RxTimeout belongs solely to the receive methods, but this class looks at the rxBuffer directly, so easier to replicate here than call Receive
					// and risk the rxBuffer changing before we can access it
					if(!LoadNewData)
						Flushing = false;
					if(InBufferCount==0)
						Flushing = false;
					Flushedbytes += _prxBuffer;
					if(_prxBuffer > 0){
						// The mutex guards only this clear. Other buffer accesses in this class do
						// not take it.
						_rxBufferBusy.WaitOne();
						Array.Clear(_rxBuffer, 0, (int)_prxBuffer);
						_prxBuffer = 0;
						_rxBufferBusy.ReleaseMutex();						
					}
				}
				return Flushedbytes;
			}	/* get() */
		}
		public uint InBufferCount{
			get{ 
				if(!_isOpen)
					return 0;
				return _prxBuffer;
			}	/* get() */
		}
		public uint TxBufferLen{
			set{ _txBufferSize = value;	}	/* set() */
			get{ return _txBufferSize;	}	/* get() */
		}
		public int NumBytesSent{
			get{ return _numBytesSent;	}	/* get() */
		}
		public int NumBytesRecvd{
			get{ return _numBytesRecvd;	}	/* get() */
		}

		///<summary>
		/// getter Only: Checks rx Buffer and loads any new data into our Buffer
		///</summary>
		///<returns>bool</returns> 
		public bool LoadNewData{
			get{
				byte[] b = new byte[1];
				int	bytesread = 0;
                int i;
                // Reads one byte per ReadFile call, at most one buffer length per call of this
                // getter. Because of the timeouts set in OpenPort, each read returns at once, with
                // zero bytes when nothing is waiting, so this loop does not block.
                for (i = 0; i < _rxBuffer.GetLength(0); i++)
                {
                    CommAPI.ReadFile(_hPort, b, 1, ref bytesread);
                    if (bytesread == 0)
                    {
						break;
					}
					// throwaway the oldest data if we've already used our buffer
					if(_prxBuffer >= _rxBufferSize){
						for(int j=0; j < (_rxBufferSize-1); j++)
							_rxBuffer[j] = _rxBuffer[j+1];
						_prxBuffer = _rxBufferSize - 1;
						_lastError = WxError.WXERR_BUFFER_DATA_OVERWRITE;
					}
					_rxBuffer[_prxBuffer] = b[0];	// set the newest character into the next available buffer
					_prxBuffer++;
                }
                // True only when at least one byte was read during this call, not when older data
                // is merely still buffered.
                if(i > 0)
                    return true;
                else
				    return false;
			}
		}

		/// <summary>
		/// Getter: Returns an array of all valid connected comm ports.
		/// </summary>
		/// <returns>int[]</returns> 
		public int[] AvailablePorts{
			get{
				int[]	avail = new int[30];
				int[]	rtn;
				string	s;
				IntPtr	h = IntPtr.Zero;
				int		ptr=0;

				int		i;
				// Probes COM1 through COM15 by opening and closing each one. Ports already held by
				// another handle fail to open and are not listed.
				for(i=1; i<16; i++){
					avail[i]	 = 0;
					s			 = "COM";
					s		 += string.Format("{0}", i);
					s		 += ":";
					h		 = CommAPI.CreateFile(s);
					int		 err=Marshal.GetLastWin32Error();
					if(h != new IntPtr(-1)){
						avail[ptr] = i;
						ptr++;
					}
					CommAPI.CloseHandle(h);
				} // for
				// When no port is found, the result is the single-element array {0} rather than an
				// empty array, so callers must treat 0 as "none".
				if(ptr == 0){
					rtn = new int[1];
					rtn[0] = 0;
				}
				else{
					rtn = new int[ptr];
					for(i=0; i<ptr; i++)
						rtn[i] = avail[i];
				}
				return rtn;
			}
		}
		//------------
		public WxError LastError{
			get{ return _lastError;		}
		}
		public bool DTRAvailable{
			get{ return _dtrAvail;		}
		}
		public bool DTREnable{
			set {
				if(_dtr < 0)
					return;
				// Does nothing, without an error, when the port is closed or DTR is not available.
				// A failed driver call throws.
				if(_hPort == new IntPtr(-1)) // not open!
					return;
				if(value){
					if(CommAPI.EscapeCommFunction(_hPort, CommEscapes.SETDTR))
						_dtr = 1;
					else
						throw new CommPortException("Failed to set DTR!");
				} else{
					if(CommAPI.EscapeCommFunction(_hPort, CommEscapes.CLRDTR))
						_dtr = 0;
					else
						throw new CommPortException("Failed to clear DTR!");
				}
			} /* set() */
			get { return _dtr == 1;	} /* get() */
		}
		//-------------------------------------------	
		public bool RTSAvailable{
			get{ return _rtsAvail;		}	/* get() */
		}
		public bool RTSEnable{
			get{ return _rts == 1;		}	/* get() */

			set {
				// Does nothing, without an error, when the port is closed or RTS is not available.
				// A failed driver call throws.
				if(_rts < 0)
					return;
				if(_hPort == new IntPtr(-1)) // not open!
					return;
				if(value) {
					if(CommAPI.EscapeCommFunction(_hPort, CommEscapes.SETRTS))
						_rts = 1;
					else
						throw new CommPortException("Failed to set RTS!");
				} else {
					if(CommAPI.EscapeCommFunction(_hPort, CommEscapes.CLRRTS))
						_rts = 0;
					else
						throw new CommPortException("Failed to clear RTS!");
				}
			}	/* set() */
		}
		//-------------------------------------------	
		
		public DetailedPortSettings DetailedSettings{
			get{ return _portSettings;	}
			set{ _portSettings = value; }
		}
		public BasicPortSettings Settings{
			get{ return _portSettings.BasicSettings;	}
			set{ _portSettings.BasicSettings = value; }
		}
		//-------------------------------------------------------------------------------
		// protected methods
		//-------------------------------------------------------------------------------

		/// <summary>
		/// InitPort is called within constructor. Used because multiple constructors
		/// </summary>
		protected void InitPort(){
			_closeEvent			= CommAPI.CreateEvent(true, false,	_closeEventName);
			// The buffer is allocated from the current _rxBufferSize before that field is reset to
			// 2048.
			_rxBuffer			= new byte[_rxBufferSize];
			_portSettings		= new DetailedPortSettings();
			_portSettings.BasicSettings._baudRate	= Baud.bps9600;
			_portSettings.BasicSettings._byteSize	= 8;
			_portSettings.BasicSettings._parity		= Parity.none;
			_portSettings.BasicSettings._stopBits	= StopBits.one;
			_rxTimeout			= 200;
			_txTimeout			= 0;
			_rxEscChar			= 0;
			_rxTerminator		= 0;
			_txEscChar			= 0;
			_txTerminator		= 0;
			_rxBufferSize		= 2048;
			_txBufferSize		= 2048;
			_targetNet			= TargetNetwork.bus;
			_lastError			= WxError.WXERR_SUCCESS;
            
		}

		//-------------------------------------------------------------------------------
		// public methods
		//-------------------------------------------------------------------------------
		public void Dispose(){
			// Only an open port is closed. Calling this more than once has no further effect.
			if( _isOpen )
			ClosePort();
			if( _closeEvent != IntPtr.Zero ){
				CommAPI.CloseHandle(_closeEvent);
				_closeEvent = IntPtr.Zero;
			}
		}

		~SerialPort(){
			if( _isOpen )
			ClosePort();
		}/* DESTROY */

		private void SetDCBValues(){
			_dcb._eofChar		= (sbyte)_portSettings._eofChar;
			_dcb._errorChar		= (sbyte)_portSettings._errorChar;
			_dcb._evtChar		= (sbyte)_portSettings._evtChar;
			_dcb.fAbortOnError	= _portSettings._abortOnError;
			_dcb.fBinary		= true;
			_dcb.fDsrSensitivity = _portSettings._dsrSensitive;
			_dcb.fDtrControl	= (DCB.DtrControlFlags)_portSettings._dtrControl;
			_dcb.fErrorChar		= _portSettings._replaceErrorChar;
			_dcb.fInX			= _portSettings._inX;
			_dcb.fNull			= _portSettings._discardNulls;
			_dcb.fOutX			= _portSettings._outX;
			_dcb.fOutxCtsFlow	= _portSettings._outCTS;
			_dcb.fOutxDsrFlow	= _portSettings._outDSR;	
			_dcb.fRtsControl	= (DCB.RtsControlFlags)_portSettings._rtsControl; 
			_dcb.fTXContinueOnXoff	= _portSettings._txContinueOnXOff;	
			_dcb._parity		= (byte)_portSettings.BasicSettings._parity;
			_dcb._stopBits		= (byte)_portSettings.BasicSettings._stopBits;
			_dcb._xoffChar		= (sbyte)_portSettings._xoffChar;
			_dcb._xonChar		= (sbyte)_portSettings._xonChar;
			// Both XON and XOFF limits are a tenth of the receive buffer, so a 2048-byte buffer
			// gives 204.
			_dcb._xonLim		= _dcb._xoffLim		= (ushort)(_rxBufferSize/10);
		}

		public bool OpenPort(){
			if( _isOpen )
				return false;	
			int rc = Marshal.GetLastWin32Error();
			_hPort = CommAPI.CreateFile(_portName);
			// Stays at "closed" even after a successful open, so callers should check the return
			// value or IsOpen rather than LastError.
			_lastError = WxError.WXERR_SERIALPORT_CLOSED;
			if( _hPort == new IntPtr(-1) ) {
				// note here that you won't get the HANDLE/error until you inspect it
				int err = Marshal.GetLastWin32Error();
				// Access denied usually means another handle already holds the
				// port, so it is reported as unavailable rather than as a general failure.
				if(err == (int)APIErrors.ERROR_ACCESS_DENIED) {
					_lastError = WxError.WXERR_SERIALPORT_UNAVAILABLE;
					return false;
				}
				else{
					string s2 = string.Format("CreateFile Failed: {0}", err);
					return false;
				}
			}else{
			rc = Marshal.GetLastWin32Error();	// this is just for debugging/checkin, but important to eventually handle situations when error occur 
				_isOpen=true;

				// Queue sizes must be set before SetCommState. The DCB limits derive from
				// _rxBufferSize.
				CommAPI.SetupComm( _hPort, _rxBufferSize, _txBufferSize );
				
				SetDCBValues();

				_dcb.fParity		= (_portSettings.BasicSettings._parity == Parity.none)?false:true;
				_dcb._baudRate		= (uint)_portSettings.BasicSettings._baudRate;
				_dcb._byteSize		= _portSettings.BasicSettings._byteSize;
				CommAPI.SetCommState( _hPort, _dcb );		

				_brk = 0;
				// DTR and RTS become settable only once the port is open. Before that, _dtr and
				// _rts are -1 and their setters do nothing.
				_dtr = (_dcb.fDtrControl == DCB.DtrControlFlags.Enable) ? 1: 0;
				_rts = (_dcb.fRtsControl == DCB.RtsControlFlags.Enable) ? 1: 0;

				//
				// Win98 has some weird timeout issues with these settings. 
				// Tweaking them here per Microsoft Knowledge base article
				// Q137179
				//
				CommTimeouts Timeouts = new CommTimeouts();

				// With the interval timeout at uint.MaxValue and both total read timeouts at zero,
				// Win32 ReadFile returns immediately with whatever bytes are already queued.
				// LoadNewData and the polling in Receive depend on this. Writes are allowed 5 ms
				// per byte.
				Timeouts._readIntervalTimeout			= uint.MaxValue;
				Timeouts._readTotalTimeoutConstant		= 0;
				Timeouts._readTotalTimeoutMultiplier	= 0;
				Timeouts._writeTotalTimeoutConstant		= 0;
				Timeouts._writeTotalTimeoutMultiplier	= 5;
				CommAPI.SetCommTimeouts( _hPort, Timeouts );
                
                

				return true;
			}/* END else */
		} 

		public bool ChangeStopBits(StopBits stopBits){
			return true;

		}
		public bool ChangeParity(Parity parity){
			_portSettings.BasicSettings._parity	= parity;
			// GetCommState refreshes the DCB first, so only the parity fields change. If the port
			// is not open, this fails and returns false, but the stored setting has already
			// changed.
			if(CommAPI.GetCommState(_hPort, _dcb)){
				_dcb.fParity	= (_portSettings.BasicSettings._parity == Parity.none)?false:true;
				if(_portSettings.BasicSettings._parity == Parity.even)
					_dcb._parity = 2;
				else if(_portSettings.BasicSettings._parity == Parity.mark)
					_dcb._parity = 3;
				else if(_portSettings.BasicSettings._parity == Parity.odd)
					_dcb._parity = 1;
				else if(_portSettings.BasicSettings._parity == Parity.space)
					_dcb._parity = 4;
				else if(_portSettings.BasicSettings._parity == Parity.none)
					_dcb._parity = 0;

				if(CommAPI.SetCommState(_hPort, _dcb))
					return true;
			}
			return false;
		}
		public bool ChangeBaud(Baud baudrate){
			_portSettings.BasicSettings._baudRate	= baudrate;
			if(CommAPI.GetCommState(_hPort, _dcb)){
				string s	= baudrate.ToString(); 
				s			= s.Replace("bps", "");
				// Derives the rate from the enum name. For example, bps9600 becomes "9600" and
				// then 9600. Every Baud member used here must follow the bpsNNN naming.
				_dcb._baudRate = Convert.ToUInt32(s);
				if(CommAPI.SetCommState(_hPort, _dcb))
					return true;
			} /* END if GetCommState() */
			return false;
		}

		// set the simple flow controls
		public void DetailedSettingsBase(){
			_portSettings._outCTS					= false;
			_portSettings._outDSR					= false;
			_portSettings._dtrControl				= DTRControlFlows.disable;
			_portSettings._dsrSensitive				= false;
			_portSettings._txContinueOnXOff			= true;
			_portSettings._outX						= false;
			_portSettings._inX						= false;
			_portSettings._replaceErrorChar			= false;
			_portSettings._rtsControl				= RTSControlFlows.disable;
			_portSettings._discardNulls				= false;
			_portSettings._abortOnError				= false;
			_portSettings._xonChar					= '\u0011';
			_portSettings._xoffChar					= '\u0013';
			_portSettings._errorChar				= '\u0015';
			_portSettings._eofChar					= '\u0004';
			_portSettings._evtChar					= '\0';
		}

		public bool ChangeFlow(Handshake flow){
			// the port settings structure has all the required settings, so we can just apply them...
			if(CommAPI.GetCommState(_hPort, _dcb)){
				// Each branch resets to the base settings first, so no flag from a previous
				// handshake mode carries over.
				if(flow == Handshake.none){
					DetailedSettingsBase();

					// overwrite a few of the basics, just to be sure we have our bases covered
					_portSettings._outCTS	= false;
					_portSettings._outDSR	= false;
					_portSettings._outX		= false;
					_portSettings._inX		= false;
					_portSettings._rtsControl= RTSControlFlows.enable;
					_portSettings._dtrControl= DTRControlFlows.enable;
					_portSettings._txContinueOnXOff	= true;
					_portSettings._dsrSensitive	= false;
				}else if(flow == Handshake.CtsRts){
					DetailedSettingsBase();
					// overwrite a few of the basics, just to be sure we have our bases covered
					_portSettings._outCTS	= true;
					_portSettings._outDSR	= false;
					_portSettings._outX		= false;
					_portSettings._inX		= false;
					_portSettings._rtsControl= RTSControlFlows.handshake;
					_portSettings._dtrControl= DTRControlFlows.enable;
					_portSettings._txContinueOnXOff	= true;
					_portSettings._dsrSensitive	= false;
				}else if(flow == Handshake.Hardware){
					DetailedSettingsBase();
					// overwrite a few of the basics, just to be sure we have our bases covered
					_portSettings._outCTS	= true;
					_portSettings._outDSR	= false;
					_portSettings._outX		= false;
					_portSettings._inX		= false;
					_portSettings._rtsControl= RTSControlFlows.handshake;
					_portSettings._dtrControl= DTRControlFlows.enable;
					_portSettings._txContinueOnXOff	= true;
					_portSettings._dsrSensitive	= false;
				}else if(flow == Handshake.DsrDtr){
					DetailedSettingsBase();
					// overwrite a few of the basics, just to be sure we have our bases covered
					_portSettings._outCTS	= false;
					_portSettings._outDSR	= true;
					_portSettings._outX		= false;
					_portSettings._inX		= false;
					_portSettings._rtsControl= RTSControlFlows.enable;
					_portSettings._dtrControl= DTRControlFlows.handshake;
					_portSettings._txContinueOnXOff	= true;
					_portSettings._dsrSensitive	= false;
				}else if(flow == Handshake.XonXoff){
					DetailedSettingsBase();
					// overwrite a few of the basics, just to be sure we have our bases covered
					_portSettings._outCTS	= false;
					_portSettings._outDSR	= false;
					_portSettings._outX		= true;
					_portSettings._inX		= true;
					_portSettings._rtsControl= RTSControlFlows.enable;
					_portSettings._dtrControl= DTRControlFlows.enable;
					_portSettings._txContinueOnXOff	= true;
					_portSettings._dsrSensitive	= false;
					_portSettings._xonChar		= '\u0011';
					_portSettings._xoffChar		= '\u0013';
				} /* END deal with handshake flag */
				// Rebuilds the DCB from _portSettings after the handshake choice. Baud, byte size
				// and parity flag come from the prior GetCommState.
				SetDCBValues();
				// now push the settings out to the driver
				if(CommAPI.SetCommState(_hPort, _dcb))
					return true;
			} /* END if GetCommState() */
			return false;
		}

		public bool ClosePort(){
			if(_isOpen == false)
				return false;													
			// The close event is signalled only when CloseHandle succeeds. On failure the port
			// stays marked open.
			if(CommAPI.CloseHandle(_hPort)){
				CommAPI.SetEvent(_closeEvent);
				_isOpen = false;
				_hPort = new IntPtr(-1);
				CommAPI.SetEvent(_closeEvent);
				return true;
			}/* END if Close succeeds */
			return false;
		}

		public int Send(byte[] txBuf, int count){
			byte b = 0;
			byte c = 0;
			_lastError = WxError.WXERR_SUCCESS;
			if(!this.IsOpen){
				this._lastError = WxError.WXERR_SERIALPORT_CLOSED;
				return 0;
			}
			int i;
			int max = txBuf.GetLength(0);
			// A count of zero, or a count larger than the array, means the whole array.
			if(count==0)
				count = max;
			if(max<count)
				count = max;
			
			// With a terminator set, only the bytes up to and including the first unescaped
			// terminator are sent. If none is found, all count bytes go out.
			if(_txTerminator != 0){
				// find the first occurence of txTerminator in the data stream
				i = 0;
				for(i=0; i<count; i++){
					b = c;
					c = txBuf[i];
					if(c==_txTerminator){			// found our match!
						if(_txEscChar != 0){		// but we also have an escape char to look for
							if(b != _txEscChar){	// previous char was not escaped, so this is the terminator
								i++;				// write the terminator also!
								break;
							} /* END if previous is not escape char */
						} else{						// guess the escape isn't defined...
							i++;					// write the terminator also!
							break;
						}/* END else if escape NOT defined */
					} /* END if its a match */
				} /* END for loop */
				count = i;	// send either the entire packet or up until the terminator
			}/* END if Tx */

			_numBytesSent = 0;
			// Grows the driver transmit queue so a single WriteFile can take the whole message.
			// The new size persists for later sends.
			if((uint)count > _txBufferSize){
				_txBufferSize = (uint)count;				
				CommAPI.SetupComm(_hPort, _rxBufferSize, _txBufferSize); 
			}
			CommAPI.WriteFile(_hPort, txBuf, (uint)count, ref _numBytesSent);
			int baud = 9600;

			// based on the serial port settings, delay for how long it should have taken before returning
			// this is a substitute for getting it solid in the DRIVER that it finished.
			// the point is this must be called after the data is sent (done above!)
			if(_portSettings.BasicSettings._baudRate == Baud.bps300)
				baud = 300;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps600)
				baud = 600;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps1200)
				baud = 1200;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps2400)
				baud = 2400;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps4800)
				baud = 4800;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps9600)
				baud = 9600;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps19200)
				baud = 19200;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps38400)
				baud = 38400;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps57600)
				baud = 57600;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps115200)
				baud = 115200;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps230400)
				baud = 230400;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps460800)
				baud = 460800;
			else if(_portSettings.BasicSettings._baudRate == Baud.bps921600)
				baud = 921600;
			// assume a fixed number of bits to wait for. We shouldn't just wait forever though
			int bits_to_send = 225;
			// Assumes a fixed 225 bits are on the wire whatever count is. At 9600 baud that is
			// 225/9600*1000 = 23.4, truncated to 23 ms, plus 25 gives 48 ms. At 115200 baud it is
			// 1 + 25 = 26 ms. Any baud value not listed falls back to 9600.
			int sleepfor = (int)((float)bits_to_send / (float)baud * 1000);	// send time in ms
			  sleepfor += 25;	// be safe...
			  Thread.Sleep(sleepfor);
			  int err=Marshal.GetLastWin32Error();
			// Returns 1 only when the driver reports every requested byte written, and 0
			// otherwise.
			if(_numBytesSent == count)
				return(1);
			return(0);
		} /* END send() */

		public int Receive(ref byte[] rxBuf, int count){
			byte  b = 0,												// temporary holder for prevChar
				c = 0;													// used to compare to rxTerminator 
			int	  waited = 0;										// elapsed wait time in ms
			uint  recvd = 0;											//returned count of bytes recvd
			bool  timeout = false;										// will this cause to ulltimately stop receive?
			bool  full = false;											// will this cause to ulltimately stop receive?
			
			int i;														// used for loop
			int j=0;													// used for copy loop
			bool newData;

			_lastError = WxError.WXERR_SUCCESS;
			if(!this.IsOpen){
				this._lastError = WxError.WXERR_SERIALPORT_CLOSED;
				return 0;
			}

			int max = rxBuf.GetLength(0);
			newData = LoadNewData;
			//-------------------------------------
			// negative count: return whatever is in the buffer right now
			//-
			if (count < 0){
				count = (int)InBufferCount;	// get the buffer count we have right now
				// prevent overflow errors from too much data
				if(max < count){
					count = max;
					_lastError = WxError.WXERR_RXBUFFER_TOOSMALL;
				}
				for (i=0; i < count; i++){
					rxBuf[i] = _rxBuffer[i];
					recvd ++;
				}
				// now remove the data we have copied from the queue buffer, or zero the queue if we used it all
				if (count < _prxBuffer){	// move the buffer foward by the amount of data		
					for (i=0; i < (_prxBuffer - count); i++)
						_rxBuffer[i] = _rxBuffer[count+i];
					for (i=(int)(_prxBuffer - count); i < _prxBuffer; i++)
						_rxBuffer[i] = 0;
					_prxBuffer -= (uint)count;
				}
				else{
					// Everything was consumed, so the whole queue is cleared.
					Array.Clear(_rxBuffer, 0, (int)_rxBufferSize);
					_prxBuffer	= 0;
				}
				_numBytesRecvd = (int)(count);
				if(_lastError != WxError.WXERR_SUCCESS){
					return -1;
				}
				return _numBytesRecvd;
			}
			// count == 0 means stream until rxTerminator/timeout
			// count == int means stream until rxTerminator, timeout or reach count

			if (count == 0)				// no caveats -- stream until reception timeout
				count = max;
			if (max < count)  {	// response buffer is not as big as # bytes to read in
				count = max;	// Read in Max # of bytes to avoid overflow errors
				_lastError = WxError.WXERR_RXBUFFER_TOOSMALL;
			} /* END if ()  */

			while ((!timeout) && (!full)){
				newData = LoadNewData;
				if (InBufferCount > 0){
					for (i=0; i < InBufferCount && (!full); i++){
						//---------------------------------
						// Testing for stop receive event
  						b = c;						// replace previous info since comparing with current info
  						c = _rxBuffer[i];			// store current received character
						// catch the buffer end before something bad happens
						if(recvd+i != count){
							// A terminator ends reception unless an escape character is set and
							// comes just before it.
							if ((_rxTerminator != 0) && (c == _rxTerminator) && ((_rxEscChar == 0) || (b != _rxEscChar)))
	  							full = true;
						}
						else{
							// Reaching count stops the scan. The decrement undoes the loop
							// increment so that i is the number of bytes to copy.
							full = true;
							i--; // don't index unused buffer during transfer!
						}
					}/* END for() loop */
					//---------------------------------
					// Copy the data from buffer to command buffer
					for (j=0; j < i; j++){
						rxBuf[recvd] = _rxBuffer[j];
						recvd ++;
					} 
					// now remove the data we have copied from the queue buffer, or zero the queue if we used it all
					if (i < _prxBuffer && i >= 0 ){	// move the buffer foward by the amount of data		
						int remains = (int)_prxBuffer - i;
						for (int z = 0; z < remains; z++)
								_rxBuffer[z] = _rxBuffer[i+z];
						Array.Clear(_rxBuffer, remains, (int)_rxBufferSize-remains);
						_prxBuffer -= (uint)i;
					} 
					else{
						Array.Clear(_rxBuffer, 0, _rxBuffer.Length);
						_prxBuffer	= 0;
					}
					if((recvd == count)&&(_rxTerminator == 0))		// termination of loop if reached enough bytes and not using termination char overide
						full = true;
				} /* END if(cbInQue) */
				//---------------------------------
				// Increment timeout if we haven't gotten everything yet
				if(!full){
					// Polls every 10 ms. With the default timeout of 200, the loop sleeps 21 times
					// (about 210 ms) before giving up. The clock restarts only on each call, not
					// when new data arrives.
					if (waited > _rxTimeout){
						_lastError = WxError.WXERR_SERIALPORT_TIMEOUT;
						timeout = true;
					}
					else{
						waited += 10;		// Stall Time in ms
						Thread.Sleep(10);
					}
				}/* END if !full */
			}/* END while !timeout */
			//-------------------------------------	
			// Inform calling function how many bytes were actually recvd
			_numBytesRecvd = (int)recvd;
			// Any error returns 0, including WXERR_RXBUFFER_TOOSMALL set above, even when bytes
			// were copied. Callers must read NumBytesRecvd for the real count.
			if(_lastError != WxError.WXERR_SUCCESS)
				return 0;	// inform application that it didn't work due to timeout
			return (int)recvd;
		}  /* receive */
  	}
}
