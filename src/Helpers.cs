using System;

namespace KNX_USB_Soft
{
    /// <summary>
    /// Collection of functions intended to be used throughout the application
    /// </summary>
    static class Helpers
    {
        /// <summary>
        /// Visualises a given array of bytes as an array of HEX numbers
        /// </summary>
        /// <param name="bytes">Byte array to be visualised</param>
        /// <returns> Byte array visualisation a space separated array of octets in HEX format e.g  01 02 0B 0F C1 </returns>
        public static string GetByteArrayHexString(byte[] bytes)
        {
            // A null array gives an empty string rather than throwing.
            string s = "";
            if (bytes != null)
            {
                foreach (byte b in bytes)
                    s += string.Format("{0:X2} ", b);
            }
            // Trimming removes the space left after the last octet, e.g. {1, 0x0B} gives "01 0B".
            return s.TrimEnd();
        }
    }
}
