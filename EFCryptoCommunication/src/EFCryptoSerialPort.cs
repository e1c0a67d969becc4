/*
 * Provides one shared serial port for the crypto device, configured from stored COM settings when
 * it is first used. The Nested class creates the only instance, and Instance returns it. Open
 * checks that the configured port exists before opening it, and Close closes it only if it is
 * open. Every failure is logged and rethrown as EFCryptoException with code 770.
 */
using System;
using System.IO.Ports;
using EFCryptoExceptions;
using EFUtilities;
using EFCryptoDB;
using System.Linq;

namespace EFCryptoCommunication
{
   
    class EFCryptoSerialPort : SerialPort
    {
        /// <summary>
        /// The instance is built on first access to Instance, and the explicit static constructor
        /// keeps the runtime from creating it any earlier.
        /// </summary>
        private class Nested
        {
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Nested()
            {
            }

            internal static readonly EFCryptoSerialPort instance = new EFCryptoSerialPort();
        }
        EFCryptoSerialPort()
        {
            try
            {
                Parity = Parity.None;
                DataBits = 8;
                StopBits = StopBits.One;
                Handshake = Handshake.None;

                ReadBufferSize = 20960000;

                RtsEnable = false;
                DtrEnable = false;
                // The settings are stored in the shared EFCryptoDBLib field before timeout, port
                // and baud rate are read from it, so other code sees the same values.
                EFCryptoDBLib.efCryptoCOMSettings = EFCryptoDBLib.EFCryptoCOMSettingsDBRead();
                ReadTimeout = EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMTimeout;
                // The port number comes from the stored settings, so a value of 3 gives "COM3" (/dev/ttyS2 on Unix).
                PortName = PortNameOf(EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMPort);
                BaudRate = EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMBaudRate;
            }
            catch (Exception e)
            {
                EFLogger.log.Fatal("EFCrypto Serial Port FAIL: {0}", e.Message);
                // This constructor runs inside Nested's type initializer, so callers of Instance
                // get this exception wrapped in a TypeInitializationException, and every later
                // access fails the same way.
                throw new EFCryptoException(770, e.Message);
            }
        }
        /// <summary>
        /// Name of the stored port number n: COMn on Windows, /dev/ttyS(n-1) on Unix (COM1 is /dev/ttyS0).
        /// </summary>
        internal static string PortNameOf(int n)
        {
            return Environment.OSVersion.Platform == PlatformID.Unix ? "/dev/ttyS" + (n - 1) : "COM" + n;
        }

        public static EFCryptoSerialPort Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// This hides SerialPort.Open, so the check below runs only when the call is made through
        /// an EFCryptoSerialPort reference.
        /// </summary>
        public void Open()
        {
            // A name that is not listed, such as COM3 when only COM1 exists, fails here with its
            // own message before any open is attempted.
            bool portNameFound = SerialPort.GetPortNames().Any(x => x == PortName);
            if (!portNameFound)
                throw new EFCryptoException(770, "EFCrypto device serial port not found");
            try
            {
                if (!IsOpen)
                    base.Open();
                EFLogger.log.Info("EFCrypto COM port open: OK");
            }
            catch (Exception e)
            {
                EFLogger.log.Fatal("EFCrypto device serial port open FAIL: {0}", e.Message);
                throw new EFCryptoException(770, "Can't open EFCrypto device serial port");
            }
        }

        public void Close()
        {
            try
            {
                if (IsOpen)
                    base.Close();
            }
            catch (Exception e)
            {
                EFLogger.log.Fatal("EFCrypto device serial port close FAIL: {0}", e.Message);
                throw new EFCryptoException(770, "Can't open EFCrypto device serial port");
            }
        }
    }
    public enum Crc16Mode : ushort { Standard = 0xA001, CcittKermit = 0x8408 }
}
