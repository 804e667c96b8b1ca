/*
 * Holders for a network endpoint: an address kept as text, a port number parsed from text, and an
 * identifier string. The parameterless constructors fill in "VOID" or 0.
 */
using System;

namespace WxCommunication.NetworkComm
{
	public class IPAddress
	{
		// Attributes
		private string _addressString;

		// Constructors
		public IPAddress() { this._addressString = "VOID"; }
		public IPAddress( string str ) { this._addressString = str; }

		// Properties
		public string AddressString
		{
			get{ return this._addressString; }
		}
	}

	public class PortNumber
	{
		// Attributes
		private int _port;

		// Constructors
		public PortNumber() { this._port = 0; }
		/// <summary>
		/// Convert.ToInt32 throws FormatException for non-numeric text and gives 0 for a null
		/// string.
		/// </summary>
		public PortNumber( string str ) { this._port = Convert.ToInt32( str ); }

		// Properties
		public int Port
		{
			get{ return this._port; }
		}
	}

	public class NetworkID
	{
		// Attributes
		private string _idString;

		// Constructors
		public NetworkID() { this._idString = "VOID"; }
		public NetworkID( string str ) { this._idString = str; }
	}
}
