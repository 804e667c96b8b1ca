/*
 * Drives a dial-up modem with AT commands over a serial port. The constructor builds the init
 * string and port settings, then either opens and probes the named port or scans COM ports for a
 * modem. StartModemConnection sends the dial command, and IsModemConnected then reads the reply
 * and records a WxError code in _lastError. Close escapes to command mode with "+++" and hangs up
 * with ATH0 before closing the port. PhoneNumber holds the number dialled, and its setter strips
 * leading zeros and dashes.
 */
using System;
using System.Threading;

namespace WxCommunication.ModemComm
{
  public class ModemPort : SerialComm.SerialPort
  {
    // Attributes ==============================
    private PhoneNumber _phoneNumber;  // Phone number of remote connection
    /// <summary>
    /// Only Dial.manual changes the dial command StartModemConnection sends.
    /// </summary>
    private Dial _dialMode;                  // Dial mode: manual or automatic.
    /// <summary>
    /// Sent by TestModemPort to probe a port. The constructor replaces it only with a non-blank
    /// argument.
    /// </summary>
    private string _initString = "ATL0E0V1\r";  // AT initialization string (default value)

    // Constructors ============================
    public ModemPort( string portName, 
                      SerialComm.Baud baudRate, 
                      SerialComm.Parity parity, 
                      SerialComm.StopBits stopBits,
                      SerialComm.Handshake flowCtrl,
                      byte byteSize,
                      TargetNetwork targetNet,
                      uint rxBufSize, uint txBufSize,
                      int rxTimeout, int txTimeout,
                      byte rxEscChar, byte rxTerminator,
                      byte txEscChar, byte txTerminator,
                      PhoneNumber phoneNumber,
                      Dial dialMode,
                      string initString )
    {
      this._phoneNumber = phoneNumber;
      this._dialMode =  dialMode;
      this._portName = portName;

      // Initialization string
      if( initString != null && !initString.Trim().Equals( "" ) )
      {
        // The argument is upper-cased, gets "AT" prefixed if missing, and gets a carriage return
        // appended: "l0e0" becomes "ATL0E0\r", and "atl1" becomes "ATL1\r".
        initString = initString.ToUpper();
        if( initString.StartsWith( "AT" ) )
          this._initString = initString+"\r";
        else
          this._initString = "AT"+initString+"\r";
      }

      // InitPort runs before the switch. For any of the four listed handshakes, the switch then
      // replaces _portSettings before the basic settings are written into it.
      this.InitPort();

      switch( flowCtrl )
      {
        case SerialComm.Handshake.none:
          this._portSettings = new SerialComm.HandshakeNone();
          break;
        case SerialComm.Handshake.XonXoff:
          this._portSettings = new SerialComm.HandshakeXonXoff();
          break;
        case SerialComm.Handshake.CtsRts:
          this._portSettings = new SerialComm.HandshakeCtsRts();
          break;
        case SerialComm.Handshake.DsrDtr:
          this._portSettings = new SerialComm.HandshakeDsrDtr();
          break;
      }

      // Set the class attributes

      this._portSettings.BasicSettings._baudRate = baudRate;
      this._portSettings.BasicSettings._byteSize = byteSize;
      this._portSettings.BasicSettings._parity = parity;
      this._portSettings.BasicSettings._stopBits = stopBits;

      this._rxTimeout = rxTimeout;
      this._txTimeout = txTimeout;

      this._rxEscChar = rxEscChar;
      this._rxTerminator = rxTerminator;

      this._txEscChar = txEscChar;
      this._txTerminator = txTerminator;

      this.RxBufferLen = rxBufSize;
      this._txBufferSize = txBufSize;

      this._targetNet = targetNet;

      this._lastError = WxError.WXERR_SUCCESS;

      // With a port name, that port alone is opened and probed, and a failed open or probe closes
      // it again. A blank or null name triggers a scan, and if the scan finds nothing,
      // WXERR_MODEM_NOT_FOUND is set.
      if( portName != null && !portName.Trim().Equals( "" ) )
        if( this.OpenPort() )
          if( this.TestModemPort() )
            this._isOpen = true;
          else
          {
            Close();
            this._isOpen = false;
          }

        else // The port couldn't be opened
        {
          this.Close();
          this._isOpen = false;
        }

      else if( this.LookForModem() )
        this._isOpen = true;
      else
      {
        this._isOpen = false;
        this._lastError = WxError.WXERR_MODEM_NOT_FOUND;
      }
    }

    public bool Close()
    {
      if( this.IsOpen )
      {
        // Close the connection if any is open on the port
        string inputb="";

        int cont=0;
        int delay = 10;

        // Tries up to five times, stopping as soon as a 20-byte read contains "OK". The first
        // pause is 10 ms, and later pauses grow as 1000 + 100 × attempt (1100 ms, then 1200 ms,
        // and so on).
        while( inputb.ToUpper().IndexOf( "OK", 0 )==-1 && cont<5 )
        {
          Thread.Sleep( delay );
          // Maybe it's already closed
          cont++;

          // Send break command
          string str = "+++";
          byte[] buf1 = new byte[ str.Length ];

          for( int jj=0; jj<buf1.Length; jj++ )
            buf1[jj] = (byte) str[jj];

          Send( buf1, buf1.Length );

          // Receive echo plus OK message
          int bytestoread=20;

          byte[] buf2 = new byte[ bytestoread ];

          Receive( ref buf2, bytestoread );

          inputb="";
          for( int jj=0; jj<buf2.Length; jj++ )
            inputb += (char) buf2[jj];

          // The more attemps, the higher waiting time between attempts
          delay = 1000+(cont*100);
        }
        // Hang up command
        string hangUp = "ATH0\r";
        byte[] buf = new byte[ hangUp.Length ];

        for( int i=0; i<buf.Length; i++ )
          buf[i] = (byte) hangUp[i];

        // Pauses of 300 ms surround ATH0 so the modem can settle before and after the hang-up
        // command.
        Thread.Sleep( 300 );
        this.Send( buf, buf.Length );
        Thread.Sleep( 300 );
      }

      return this.ClosePort();
    }

    // TestModemPort ***************************************************************

    // This function is needed to determine if the given port belongs to a modem and
    // it is turned on. The easiest way is to send an AT command and reading the answer

    private bool TestModemPort()
    {
      byte[] inputb = new byte[50];

      // Waits 500 ms before sending and again before reading, so the modem has time to answer.
      Thread.Sleep(500);

      // Send the AT command
      byte[] outputb = new byte[ this._initString.Length ];

      for( int jj=0; jj<this._initString.Length; jj++ )
        outputb[jj] = (byte) this._initString[jj];

      Send( outputb, outputb.Length );

      // Read the answer
      Thread.Sleep( 500 );

      int bytes = this.Receive( ref inputb, 50 );

      // If Receive reports zero bytes, the count falls back to NumBytesRecvd.
      if( bytes==0 )
        bytes = NumBytesRecvd;

      string s="";

      for( int i=0; i<bytes; i++ )
        s += (char) inputb[i];

      // "OK" anywhere in the reply counts as a modem. A "0" counts only when the reply does not
      // contain the init string itself, because the default init string contains "0" and an echo
      // of it would otherwise pass.
      if( bytes>=2 || s.Length>0 )
        if( s.IndexOf( "OK" )>=0 || ( s.IndexOf( "0" )>=0 && s.IndexOf( this._initString )==-1 ) )
          return true;

      return false;
    }

    // LookForModem ****************************************************************

    // This function scans all serial ports looking for modems

    private bool LookForModem()
    {
      bool success=false;

      // Scans COM1 through COM256. When i reaches 8 it is bumped to 9, so COM8 is never tried. On
      // success the loop breaks, leaving the port open and _portName naming it. A port that opens
      // but fails the probe is closed again.
      for( int i=1; i<=256; i++ )
      {
        this._portName = "COM";

        if (i==8) i++; // COM8 is skipped

        this._portName += i;

        // Open the port
        if( this.OpenPort() )
        {
          success = this.TestModemPort();

          if( success ) break;

          this.ClosePort();
        }
      }

      return success;
    }

    public bool StartModemConnection()
    {
      // Send the dialing string
      string s = "ATDT "+this._phoneNumber.Number+"\r";

      // In manual dial mode the dial command goes out without the number
      if( this._dialMode==Dial.manual )
        s = "ATX3DT\r";

      // Each character is cast straight to one byte, so only single-byte characters survive
      // unchanged.
      byte[] buf = new byte[ s.Length ];

      for( int i=0; i<buf.Length; i++ )
        buf[i] = (byte) s[i];

      int sent = this.Send( buf, buf.Length );

      if( sent==1 )
        return true;

      return false;
    }

    public bool IsModemConnected()
    {
      byte[] dbuf = new byte[40];

      // Wait for a while before reading
      Thread.Sleep( 100 );

      // Reads up to 40 bytes after a 100 ms wait, then trims NUL characters from both ends so that
      // an empty read yields an empty string.
      this.Receive( ref dbuf, 40 );

      string str="";

      for( int i=0; i<dbuf.Length; i++ )
        str += (char) dbuf[i];

      str = str.Trim( (char)0 );

      if( str.IndexOf( "CONNECT" )>=0 )
      {
        this._lastError = WxError.WXERR_SUCCESS;
        return true;
      }
      else
      {
        // Checks run in order: NO with CARRIER, then NO with DIALTONE, then BUSY, then any other
        // text. With no text at all, the result is NODATA if the previous error was SUCCESS and
        // UNKNOWN otherwise.
        if( str.IndexOf( "NO" )>=0 && str.IndexOf( "CARRIER" )>=0 )
          this._lastError = WxError.WXERR_MODEMPORT_NO_CARRIER;

        else if( str.IndexOf( "NO" )>=0 && str.IndexOf( "DIALTONE" )>=0 )
          this._lastError = WxError.WXERR_MODEMPORT_NO_DIALTONE;

        else if( str.IndexOf( "BUSY" )>=0 )
          this._lastError = WxError.WXERR_MODEMPORT_BUSY;

        else if( str.Length>0 )
          this._lastError = WxError.WXERR_MODEMPORT_UNKNOWN;

        else if( this._lastError == WxError.WXERR_SUCCESS )
          this._lastError = WxError.WXERR_MODEMPORT_NODATA;

        else this._lastError = WxError.WXERR_MODEMPORT_UNKNOWN;

        return false;
      }
    }
  }

  public class PhoneNumber
  {
    // Attributes
    private string _numberString;

    // Constructors
    public PhoneNumber() { this._numberString="VOID"; }
    /// <summary>
    /// Unlike the Number setter, this constructor stores the string without stripping anything.
    /// </summary>
    public PhoneNumber( string str ) { this._numberString = str; }

    // Properties
    public string Number
    {
      get{ return this._numberString; }
      set
      {
	// Repeatedly drops a leading '0' or '-'. For example, "0-012" becomes "12", and "000" becomes
	// "".
	for( ; value.StartsWith( "0" ) || value.StartsWith( "-" ); value=value.Substring( 1 ) );

        this._numberString = value;
      }
    }
  }
}
