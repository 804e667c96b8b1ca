using System;

namespace WxCommunication.SerialComm
{
	/// <summary>
	/// Line settings of a serial port: rate, data bits, parity and stop bits.
	/// </summary>
	public class BasicPortSettings
	{
		public Baud		_baudRate	= Baud.bps9600;
		public byte		_byteSize	= 8;
		public Parity	_parity		= Parity.none;
		public StopBits	_stopBits	= StopBits.one;
	}

	/// <summary>
	/// Line settings plus the flow-control flags and special characters that go into the DCB.
	/// The defaults are those of SerialPort.DetailedSettingsBase.
	/// </summary>
	public class DetailedPortSettings
	{
		public BasicPortSettings	BasicSettings		= new BasicPortSettings();
		public bool					_outCTS				= false;
		public bool					_outDSR				= false;
		public DTRControlFlows		_dtrControl			= DTRControlFlows.disable;
		public bool					_dsrSensitive		= false;
		public bool					_txContinueOnXOff	= true;
		public bool					_outX				= false;
		public bool					_inX				= false;
		public bool					_replaceErrorChar	= false;
		public RTSControlFlows		_rtsControl			= RTSControlFlows.disable;
		public bool					_discardNulls		= false;
		public bool					_abortOnError		= false;
		public char					_xonChar			= '\u0011';
		public char					_xoffChar			= '\u0013';
		public char					_errorChar			= '\u0015';
		public char					_eofChar			= '\u0004';
		public char					_evtChar			= '\0';
	}

	// Each handshake sets the flags that SerialPort.ChangeFlow sets for it.

	public class HandshakeNone : DetailedPortSettings
	{
		public HandshakeNone()
		{
			_rtsControl	= RTSControlFlows.enable;
			_dtrControl	= DTRControlFlows.enable;
		}
	}

	public class HandshakeXonXoff : DetailedPortSettings
	{
		public HandshakeXonXoff()
		{
			_outX		= true;
			_inX		= true;
			_rtsControl	= RTSControlFlows.enable;
			_dtrControl	= DTRControlFlows.enable;
		}
	}

	public class HandshakeCtsRts : DetailedPortSettings
	{
		public HandshakeCtsRts()
		{
			_outCTS		= true;
			_rtsControl	= RTSControlFlows.handshake;
			_dtrControl	= DTRControlFlows.enable;
		}
	}

	public class HandshakeDsrDtr : DetailedPortSettings
	{
		public HandshakeDsrDtr()
		{
			_outDSR		= true;
			_rtsControl	= RTSControlFlows.enable;
			_dtrControl	= DTRControlFlows.handshake;
		}
	}
}
