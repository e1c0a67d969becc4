using System;
using System.Linq;
using EFCryptoDB;
using EFCryptoExceptions;

namespace EFUtilities
{
    /// <summary>
    /// Start-up checks and byte helpers shared by the library's parts.
    /// </summary>
    public static class EFUtilities
    {
        /// <summary>
        /// The library is built for .NET Framework 4.x (CLR 4); an older runtime fails with 799
        /// (not handled), the library's catch-all code.
        /// </summary>
        public static void CheckNetVersion()
        {
            EFLogger.log.Info("CLR version {0}", Environment.Version);
            if (Environment.Version.Major < 4)
                throw new EFCryptoException(799, "EFCrypto needs .NET Framework 4.x, found " + Environment.Version);
        }

        /// <summary>
        /// Reads the transport settings (which also creates the databases on first start) and logs them.
        /// </summary>
        public static void CheckTransportModule()
        {
            var transport = EFCryptoDBLib.EFTransportSettingsDBRead();
            EFLogger.log.Info("EFCrypto transport port {0}, key {1}", transport.EFTransportPort, string.IsNullOrEmpty(transport.EFTransportKey) ? "empty" : "set");
        }

        public static ushort ReverseBytes(ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }

        public static uint ReverseBytes(uint value)
        {
            return (value >> 24) | ((value >> 8) & 0xFF00u) | ((value << 8) & 0xFF0000u) | (value << 24);
        }

        public static ulong ReverseBytes(ulong value)
        {
            return ((ulong)ReverseBytes((uint)value) << 32) | ReverseBytes((uint)(value >> 32));
        }

        /// <summary>
        /// Hex text of a SHA-256 hash to its bytes: "00ff…" gives { 0x00, 0xFF, … } (32 bytes for 64 characters).
        /// </summary>
        public static byte[] SHAStringToByteArray(this string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
