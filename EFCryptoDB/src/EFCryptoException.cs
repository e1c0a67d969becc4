using System;

namespace EFCryptoExceptions
{
    /// <summary>
    /// An error with the library's or the module's code (700 settings database, 770 serial port,
    /// 771/799 the library's own, anything else the module's status word).
    /// </summary>
    public class EFCryptoException : Exception
    {
        public int efCryptoErrorCode;

        public EFCryptoException(int code, string message) : base(message)
        {
            efCryptoErrorCode = code;
        }
    }
}
