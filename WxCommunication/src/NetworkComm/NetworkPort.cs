using System;
using System.Net.Sockets;
using System.Threading;

namespace WxCommunication.NetworkComm
{

	/// <summary>
	/// Wraps one TCP connection to a device controller. Received bytes collect in _rxBuffer, and
	/// _prxBuffer counts how many of its leading bytes are valid. A zero escape or terminator byte
	/// turns that feature off.
	/// </summary>
	public class NetworkPort
	{
		#region instance variables

		protected uint _rxBufferSize;
		protected uint _txBufferSize;
		public    int _rxTimeout = 100;
		protected int _txTimeout;
		protected byte[] _rxBuffer;
		protected Protocol _protocol;
		protected IPAddress _ipAddress;
		protected PortNumber _tcpPort;
		protected TcpClient _tcpClient;
		protected NetworkStream _socketStream;
		private byte _rxEscChar = 0;
		private byte _rxTerminator = 0;
		private byte _txEscChar = 0;
		private byte _txTerminator = 0;
		protected uint _prxBuffer = 0;
		protected int _numBytesSent = 0;
		protected int _numBytesRecvd = 0;
		protected bool _isOpen = false;
		private WxError _lastError = WxError.WXERR_SUCCESS;

		// member vars for exception handling
		private bool _portError = false;
		public 	bool _portInError = false;
		private bool _portIsOpen = false;
		private Thread _reconnectThread;
		private Mutex _reconnectMutex;
		private bool _stopThread;

		#endregion

		#region constructors and destructors

		public NetworkPort(Protocol protocol, IPAddress ipAddress, PortNumber port, uint rxBufSize, uint txBufSize,
			int rxTimeout, int txTimeout, byte rxEscChar, byte rxTerminator, byte txEscChar, byte txTerminator)

		{
			_protocol = protocol;
			_ipAddress = ipAddress;
			_tcpPort = port;
			_reconnectMutex = new Mutex();
			// InitPort sets defaults first, and the arguments below then overwrite them.
			// RxBufferLen must be assigned after InitPort so the receive buffer is allocated at
			// the requested size.
			InitPort();
			_rxTimeout = rxTimeout;
			_txTimeout = txTimeout;
			_rxEscChar = rxEscChar;
			_rxTerminator = rxTerminator;
			_txEscChar = txEscChar;
			_txTerminator = txTerminator;
			RxBufferLen = rxBufSize;
			_txBufferSize = txBufSize;
			// The constructor tries to connect straight away. A failure is not thrown but leaves
			// IsOpen false and marks the port as in error.
			OpenPort();
		}

		public bool IsOpen
		{
			get { return _isOpen; }
		}

		public byte RxTerminator
		{
			get { return _rxTerminator; }
			set { _rxTerminator = value; }
		}

		public byte RxEscChar
		{
			get { return _rxEscChar; }
			set { _rxEscChar = value; }
		}

		public uint RxBufferLen
		{
			get { return _rxBufferSize; }
			set 
			{
                _rxBufferSize = value;
				// Assigning this allocates a new array, so any bytes still buffered are dropped.
				_rxBuffer = new byte[_rxBufferSize];
				_prxBuffer = 0;
			}
		}

		/// <summary>
		/// Keeps loading and clearing until no more data arrives or the buffer is empty, and
		/// returns the total number of bytes discarded.
		/// </summary>
		public uint FlushRx
		{
			get
			{
				bool loop = true;
				uint count = 0;
                while (loop)
                {
                    if (!LoadNewData)
                        loop = false;
                    if (InBufferCount == 0)
                        loop = false;
                    count += _prxBuffer;
                    if (_prxBuffer > 0)
                    {
                        Array.Clear(_rxBuffer, 0, (int)_prxBuffer);
                        _prxBuffer = 0;
                    }
				}
				return count;
			}
		}

		public uint InBufferCount
		{
			get
			{
				if (!_isOpen)
					return 0;
				return _prxBuffer;
			}
		}

		public uint TxBufferLen
		{
			get { return _txBufferSize; }
			set { _txBufferSize = value; }
		}

		public int NumBytesSent
		{
			get { return _numBytesSent; }
		}

		public int NumBytesRecvd
		{
			get { return _numBytesRecvd; }
		}

		/// <summary>
		/// Reading this property has a side effect. It pulls at most one buffer's worth of bytes,
		/// one at a time, while the stream reports data available. It returns true if the loop ran
		/// past its first pass. Read errors just end the loop.
		/// </summary>
		public bool LoadNewData
		{
			get
			{
				byte[] newData = new byte[1];
				int ctr = 0;
				int ctrRx = 0;
				for (ctrRx = 0; ctrRx < _rxBuffer.GetLength(0); ctrRx++)
				{
					try
					{
						if (_socketStream.DataAvailable)
						{
							newData[0] = (byte)_socketStream.ReadByte();
						}
						else
						{
							break;
						}
					}
					catch 
					{
						break;
					}
					// When the buffer is full, every byte shifts left by one so the oldest is
					// dropped and the new byte takes the last place. The overwrite error is set
					// and false is returned.
					if (_prxBuffer >= _rxBufferSize)
					{
						for (ctr=0; ctr < (int)_rxBufferSize-1; ctr++)
						{
							_rxBuffer[ctr] = _rxBuffer[ctr+1];
						}
						_prxBuffer = _rxBufferSize-1;
						_rxBuffer[_prxBuffer++] = newData[0];
						_lastError = WxError.WXERR_BUFFER_DATA_OVERWRITE;
						return false;
					}
					else
					{
						_rxBuffer[_prxBuffer] = newData[0];
						_prxBuffer++;
					}
				}
				if (ctrRx > 0) return true;
				else return false;
			}
		}

		public WxError LastError
		{
			get { return _lastError; }
		}
		#endregion


		#region utilities 
		protected void InitPort()
		{
			_rxTimeout = 200;
			_txTimeout = 0;
			_rxBufferSize = 2048;
			_txBufferSize = 1024;
			_rxBuffer = new byte[_rxBufferSize];
			_lastError = WxError.WXERR_SUCCESS;
		}

		#endregion


		public void Dispose()
		{
			if (_isOpen) ClosePort();
		}

		~NetworkPort()
		{
			if (_isOpen) ClosePort();
		}

		#region basic port I/O methods

		public bool OpenPort()
		{
			if (_isOpen) return false;
			
			// A new TcpClient is created on every open attempt, unless the reconnect thread is
			// still connecting one or has connected it.
			if (_reconnectThread == null && !_portIsOpen)
				_tcpClient = new TcpClient();

			// get the status of the port
			_reconnectMutex.WaitOne();
			// The error and open flags are shared with the reconnect thread, so they are copied
			// under the mutex.
			_portInError = _portError;  
			_isOpen = _portIsOpen;
			_reconnectMutex.ReleaseMutex();
			// After an earlier failure this call does not connect itself. It only starts the
			// background reconnect thread if one is not already running, and reports the current
			// state.
			if (_portInError)
			{
				// if it is not open, and the reconnectThread is not already running, then start the reconnect thread
				if (_reconnectThread == null)
				{
					_reconnectThread = new Thread(new ThreadStart(ReconnectThread));
					_stopThread = false;
					_reconnectThread.Start();
				}

				return _isOpen;
			}

			if (_isOpen) return _isOpen;

			try 
			{
				int first = _ipAddress.AddressString.IndexOf(".");
				int second = _ipAddress.AddressString.IndexOf(".", first+1);
				int third = _ipAddress.AddressString.IndexOf(".", second+1);
				System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("[^0-9^.]");
			
				// The normalizing path is used only when there are at least three dots and nothing
				// but digits, dots or '^'. Anything else is passed to Connect as a host name.
				if ((first > 0) && (second > 0) && (third > 0) && (!(rx.IsMatch(_ipAddress.AddressString))))
				{
					string address = _ipAddress.AddressString;
					string newAddress = "";
					newAddress += int.Parse(address.Substring(0, first));
					newAddress += "." + int.Parse(address.Substring(first+1, (second - (first + 1))));
					newAddress += "." + int.Parse(address.Substring(second + 1, (third - (second + 1))));
					newAddress += "." + int.Parse(address.Substring(third + 1));
					// Kept normalized, so the reconnect thread connects to the same host.
					_ipAddress = new IPAddress(newAddress);
					_tcpClient.Connect(System.Net.IPAddress.Parse(newAddress), _tcpPort.Port); // connect with client (without closing socket) - blocking call 
				}
				else
					_tcpClient.Connect(_ipAddress.AddressString, _tcpPort.Port); // connect with client (without closing socket) - blocking call 


				_socketStream = _tcpClient.GetStream();
				_isOpen = true;
			}
			catch (Exception) 
			{
				_portError = true;  // Network communication can be intermittant - enable this feature for servomotor networking with emcserver
				_isOpen = false;
			}
			return _isOpen;


			}

		/// <summary>
		/// Retries the connection every 5000 ms until it connects or ClosePort sets _stopThread. On
		/// success it sets _portIsOpen, which the next OpenPort copies into _isOpen.
		/// </summary>
		private void ReconnectThread()
		{
			// initialize port to "port is not open"
			_portIsOpen = false;
			_reconnectMutex.WaitOne();
			bool keepTrying = !_stopThread;
			_reconnectMutex.ReleaseMutex();

			while (keepTrying)
			{
				try 
				{
					int first = _ipAddress.AddressString.IndexOf(".");
					int second = _ipAddress.AddressString.IndexOf(".", first+1);
					int third = _ipAddress.AddressString.IndexOf(".", second+1);
					System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("[^0-9^.]");
				
					if ((first > 0) && (second > 0) && (third > 0) && (!(rx.IsMatch(_ipAddress.AddressString))))
						_tcpClient.Connect(System.Net.IPAddress.Parse(_ipAddress.AddressString), _tcpPort.Port); // connect with client (without closing socket) - blocking call 
					else
						_tcpClient.Connect(_ipAddress.AddressString, _tcpPort.Port); // connect with client (without closing socket) - blocking call 

					_socketStream = _tcpClient.GetStream();
					_reconnectMutex.WaitOne();  
					_portError = false;		// we connected!
					_portIsOpen = true;
					_reconnectMutex.ReleaseMutex();
				}
				catch (Exception) 
				{
					_reconnectMutex.WaitOne();  
					_portError = true;		// Network communication can be intermittant - enable this feature for servomotor networking with emcserver
					_portIsOpen = false;
					_reconnectMutex.ReleaseMutex();  
					_lastError = WxError.WXERR_NETWORKPORT_ERROR;
					Thread.Sleep(5000);
					_reconnectMutex.WaitOne();
					keepTrying = !_stopThread;
					_reconnectMutex.ReleaseMutex();
					continue;
				}
				break;
			}
			_reconnectThread = null;
		}

		public bool ClosePort()
		{
			_reconnectMutex.WaitOne();  
			// The stop request is set before the open check, so a running reconnect loop ends even
			// when the port was never opened. A connection the thread made counts as open, and
			// its flag is cleared so the next OpenPort connects again.
			_stopThread = true;		
			_isOpen = _isOpen || _portIsOpen;
			_portIsOpen = false;
			_reconnectMutex.ReleaseMutex();

			if (!_isOpen) return false;

			try 
			{
				_socketStream.Close();		// close the handle to the stream
				_tcpClient.Close();					// close the port
				_socketStream = null;
				_tcpClient = null;
				_isOpen = false;
				return true;
			}
			catch (Exception) 
			{
				return false;
			}
		}

		public int Send(byte[] txBuf, int count)
		{
			byte b1 = 0;
			byte b = 0;
			_lastError = WxError.WXERR_SUCCESS;
			if (!IsOpen)
			{
				_lastError = WxError.WXERR_NETWORKPORT_CLOSED;
				if (_portInError)
					_lastError = WxError.WXERR_NETWORKPORT_ERROR;
				return 0;
			}
			_portInError = false;

			int numBytes = txBuf.GetLength(0);
			// A count of zero means the whole array. A count larger than the array is clipped to
			// its length.
			if (count == 0) count = numBytes;
			if (numBytes < count) count = numBytes;
			// Sending stops just after the first terminator that is not preceded by the escape
			// byte, and that terminator is included. For example, "AB\rCD" with '\r' as terminator
			// sends 3 bytes.
			if (_txTerminator != 0)
			{
				int ctr = 0;
				for (ctr = 0; ctr < count; ctr++)
				{
					b1 = b;
					b = txBuf[ctr];
					if (b == _txTerminator)
						if (_txEscChar != 0)
						{
							if (b1 != _txEscChar)
							{
								ctr++;
								break;
							}
						}
						else
						{
							ctr++;
							break;
						}
				}
				count = ctr;
			}
			// The socket send buffer is enlarged to fit a bigger message. It is never shrunk.
			if ((uint)count > _txBufferSize)
			{
				_txBufferSize = (uint)count;
				_tcpClient.SendBufferSize =(int) _txBufferSize;
			}

			try 
			{
				_socketStream.Write(txBuf, 0, count);
				_numBytesSent = count;
			}
			catch (Exception) 
			{
				_reconnectMutex.WaitOne();  
				// A write failure closes the port and flags an error, so the next OpenPort hands
				// reconnection to the background thread. This method returns 1 on success, not a
				// byte count.
				_portInError = _portError = true;		// Network communication can be intermittant - enable this feature for servomotor networking with emcserver
				_reconnectMutex.ReleaseMutex();
				_lastError = WxError.WXERR_NETWORKPORT_ERROR;
				ClosePort();
				return 0;
			}
			return 1;
		}

		public int Receive(ref byte[] rxBuf, int count)
		{

			byte b1 = 0;
			byte b = 0;
			int timeout = 0;
			uint numRx = 0;
			bool stopRx = false;
			bool timedOut = false;
			int ctr = 0;
			int charsRxed = 0;
			bool data = false;
			_lastError = WxError.WXERR_SUCCESS;

			if (!IsOpen)
			{
				_lastError = WxError.WXERR_NETWORKPORT_CLOSED;
				return 0;
			}

			int rxBufSize = rxBuf.GetLength(0);

			data = LoadNewData;

			// A negative count copies out whatever is already buffered without waiting, then
			// shifts the rest to the front. It returns -1 if the caller's array was too small.
			if (count < 0)
			{
				count = (int)InBufferCount;
				if (rxBufSize < count)
				{
					count = rxBufSize;
					_lastError = WxError.WXERR_RXBUFFER_TOOSMALL;
				}
				for (ctr = 0; ctr < count; ctr++)
				{
					rxBuf[ctr] = _rxBuffer[ctr];
					numRx += 1;
				}

				if (count < _prxBuffer)
				{
					for (ctr=0; ctr<(int)(_prxBuffer - count); ctr++)
						_rxBuffer[ctr] = _rxBuffer[count + ctr];
					for (ctr=(int)(_prxBuffer - count); ctr<(int)_prxBuffer; ctr++)
						_rxBuffer[ctr] = 0;
					_prxBuffer -= (uint)count;
				}
				else
				{
					Array.Clear(_rxBuffer, 0, (int)_rxBufferSize);
					_prxBuffer = 0;
				}
				_numBytesRecvd = count;
				if (_lastError != WxError.WXERR_SUCCESS) return -1;
				else return _numBytesRecvd;
			}
            // Zero means fill the caller's array. A larger request is clipped to the array size
            // and WXERR_RXBUFFER_TOOSMALL is reported.
            if (count == 0) count = rxBufSize;
            if (rxBufSize < count)
            {
                count = rxBufSize;
                _lastError = WxError.WXERR_RXBUFFER_TOOSMALL;
            }
			while ((!timedOut) && (!stopRx))
			{
				data = LoadNewData;
				if (InBufferCount > 0)
				{
					for (ctr = 0; (ctr < InBufferCount) && (!stopRx); ctr++)
					{
						b1 = b;
						b = _rxBuffer[ctr];

						if ((numRx+(uint)ctr) != count)
						{
							// A terminator ends the read unless an escape byte is set and comes
							// just before it. Because the loop increments after stopRx is set, the
							// terminator is copied too.
							if ((_rxTerminator != 0) && (b == _rxTerminator) && ((_rxEscChar == 0) || (b1 != _rxEscChar)))
								stopRx = true;
						}
                        else
                        {
                            stopRx = true;
                            ctr--;
                        }
					}

					charsRxed = 0;
					for (charsRxed = 0; charsRxed < ctr; charsRxed++)
					{
						rxBuf[numRx] = _rxBuffer[charsRxed];
						numRx += 1;
					}

					// Consumed bytes are removed from the front of the buffer and the remainder
					// moves down to index 0.
					if ((ctr < _prxBuffer) && (ctr >= 0))
					{
						int max = (int)(_prxBuffer - ctr);
						for (charsRxed = 0; charsRxed < max ; charsRxed++) 
							_rxBuffer[charsRxed] = _rxBuffer[ctr+charsRxed];
						Array.Clear(_rxBuffer, max, (int)(_rxBufferSize - max));
						_prxBuffer -= (uint)ctr;
					}
					else
					{
						Array.Clear(_rxBuffer, 0, _rxBuffer.Length);
						_prxBuffer = 0;
					}

					if ((numRx == count) && (_rxTerminator == 0))
						stopRx = true;
				}
				// Polls every 10 ms, and the timeout fires once the accumulated wait exceeds
				// _rxTimeout. With 100 ms that happens after 11 sleeps, about 110 ms. A timeout
				// returns 0 even if some bytes were copied, and NumBytesRecvd still holds their
				// count.
				if (!stopRx)
					if (timeout > _rxTimeout)
					{
						_lastError = WxError.WXERR_NETWORKPORT_TIMEOUT;
						timedOut = true;
					}
					else
					{
						timeout += 10;
						Thread.Sleep(10);
					}
			}

			_numBytesRecvd = (int)numRx;
			if (_lastError != WxError.WXERR_SUCCESS)
				return 0;
			else
				return (int)numRx;
		}
		#endregion
	}
}
