using System;

namespace WxCommunication.NetworkComm
{
    /// <summary>
    /// Enum Protocol
    /// Network port transport protocol
    /// </summary>
    public enum Protocol
    {
        /// <summary>
        /// tcp is the default in both WxCommSettingsStruct and the parameterless WxCommPort.
        /// </summary>
        tcp = 0,
        udp = 1
    }
}
