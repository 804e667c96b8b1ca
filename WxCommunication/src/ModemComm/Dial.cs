using System;

namespace WxCommunication.ModemComm
{
    /// <summary>
    /// Enum Dial
    /// Modem dial-up mode
    /// </summary>
    public enum Dial
    {
        /// <summary>
        /// manual is the WxCommSettingsStruct default; the parameterless WxCommPort uses automatic.
        /// </summary>
        manual = 0,
        automatic = 1
    }
}
