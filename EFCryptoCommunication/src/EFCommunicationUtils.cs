using System;
using EFCryptoCommunication;
using EFCryptoExceptions;

namespace EFCryptoAPDUCommunictionObjects
{
    /// <summary>
    /// INS byte of each security module command (the CLA byte is given by each caller).
    /// </summary>
    public enum EFCryptoAPDUCoda : byte
    {
        EF_CASH_REGISTER_GetStatus = 0x01,
        EF_CASH_REGISTER_GetSMData = 0x02,
        EF_CASH_REGISTER_GetSMHardwareData = 0x03,
        EF_CASH_REGISTER_GetCashRegisterOfflineParameters = 0x04,
        EF_CASH_REGISTER_TryDectyptoKey = 0x05,
        EF_CASH_REGISTER_SignDoc = 0x06,
        EF_CASH_REGISTER_GetCashRegisterSettingsToSendTiVMI = 0x07,
        EF_CASH_REGISTER_SendToDecryptVMISettings = 0x08,
        EF_CASH_REGISTER_SetSMID = 0x09,
        EF_CASH_REGISTER_SetSMID_AI_ID = 0x0A,
        EF_CASH_REGISTER_SetSMHardwareDataManual = 0x0B,
        EF_CASH_REGISTER_GenerateRSAKeys = 0x0C,
        EF_CASH_REGISTER_SaveCashRegisterToSMCertificate = 0x0D,
        EF_CASH_REGISTER_GetSMCertificate = 0x0E,
        EF_CASH_REGISTER_SajectRootSMCertificateToSMValidation = 0x0F,
        EF_CASH_REGISTER_SajectDPCertificateToSMValidation = 0x10,
        EF_CASH_REGISTER_SajectPartnerCertificateToSMValidation = 0x11,
        EF_CASH_REGISTER_SajectAICertificateToSMValidation = 0x12,
        EF_CASH_REGISTER_SajectSMCertificateToSMValidation = 0x13,
        EF_CASH_REGISTER_ConfirmSymmetricKeys = 0x14,
        EF_CASH_REGISTER_GenerateSymmetricKeys = 0x15,
        EF_CASH_REGISTER_SetRootSMCertificateToUpdate = 0x16,
        EF_CASH_REGISTER_SetRootDPCertificateToUpdate = 0x17,
        EF_CASH_REGISTER_SetVMICertificateToUpdate = 0x18,
        EF_CASH_REGISTER_SetAICertificateToUpdate = 0x19,
        EF_CASH_REGISTER_SetSMCertificateToUpdate = 0x1A,
        EF_CASH_REGISTER_SuspendToggle = 0x1B,
        EF_CASH_REGISTER_Deregister = 0x1C,
        EF_CASH_REGISTER_SendAPPersonCode = 0x1D,
        EF_CASH_REGISTER_SendAPComputerNameAdress = 0x1E,
    }

    /// <summary>
    /// Library's own error codes, beside 700 (settings database) and 770 (serial port).
    /// </summary>
    public enum EFCryptoPrivateErrors
    {
        EF_CRYPTO_ERROR_PORT_SPEED = 771,
        EF_CRYPTO_ERROR_NOT_HANDLED = 799,
    }

    /// <summary>
    /// The security-module link, all of it in this one class (a module stand-in must match it byte for byte).
    /// Every number on the link is big-endian, the CRC too.
    /// Request frame: 0x44 0x01, APDU length (2), APDU, CRC-16 of the APDU (2).
    ///   APDU: CLA INS P1 P2, Lc (2, 0 without data), data, Le (2, the reply length expected: data + 8).
    /// Raw link commands go as the callers write them: reset 0x06; speed 0x44 0x03 0x02 + speed (2).
    /// Reply: 0x01 (ACK), body length (2), body = LaData + Status (4) + SW1 SW2, CRC-16 of the body (2);
    ///   or 0x15 (NAK) alone.
    /// CRC-16: Crc16Mode.Standard (CRC-16/ARC: 0xA001 reflected, start 0, no final xor; "123456789" gives 0xBB3D).
    /// </summary>
    internal static class EFCommunicationUtils
    {
        internal const byte ACK = 0x01, NAK = 0x15;

        /// <summary>
        /// A decoded reply: SW (SW1 SW2), Status in host order (bit n is status bit n), LaData (null when empty).
        /// </summary>
        internal class EFCryptoResponse
        {
            public ushort SW;
            public uint Status;
            public byte[] LaData;
        }

        internal static ushort CRC16(byte[] data, int offset, int count, Crc16Mode mode = Crc16Mode.Standard)
        {
            int crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ (ushort)mode : crc >> 1;
            }
            return (ushort)crc;
        }

        /// <summary>
        /// Throws 770 when the link has no port or the port is not open.
        /// </summary>
        internal static void CheckEFCryptPortIsOpen()
        {
            if (EFCryptoCommunicationLib.cryptoSerialPort == null || !EFCryptoCommunicationLib.cryptoSerialPort.IsOpen)
                throw new EFCryptoException(770, "EFCrypto device serial port is not open");
        }

        internal static byte[] FormatEFCryptoSendRequestWithoutData(byte cla, byte ins, byte p1, byte p2, int le)
        {
            return FormatEFCryptoSendRequest(cla, ins, p1, p2, new byte[0], le);
        }

        internal static byte[] FormatEFCryptoSendRequest(byte cla, byte ins, byte p1, byte p2, byte[] data, int le)
        {
            int apduLength = 4 + 2 + data.Length + 2;
            byte[] frame = new byte[4 + apduLength + 2];
            frame[0] = 0x44;
            frame[1] = 0x01;
            frame[2] = (byte)(apduLength >> 8);
            frame[3] = (byte)apduLength;
            frame[4] = cla;
            frame[5] = ins;
            frame[6] = p1;
            frame[7] = p2;
            frame[8] = (byte)(data.Length >> 8);
            frame[9] = (byte)data.Length;
            Buffer.BlockCopy(data, 0, frame, 10, data.Length);
            frame[10 + data.Length] = (byte)(le >> 8);
            frame[11 + data.Length] = (byte)le;
            ushort crc = CRC16(frame, 4, apduLength);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        /// <summary>
        /// Sends the bytes as given and reads one reply: a first byte other than ACK (a NAK) is the
        /// whole reply, else the length, the body and the CRC follow. Each read waits at most the
        /// port's ReadTimeout (the stored timeout) and then throws TimeoutException.
        /// </summary>
        internal static byte[] EFCryptoSendReceive(byte[] sendCommand)
        {
            EFCryptoSerialPort port = EFCryptoCommunicationLib.cryptoSerialPort;
            port.DiscardInBuffer();
            port.Write(sendCommand, 0, sendCommand.Length);
            byte[] head = ReadExactly(port, 1);
            if (head[0] != ACK)
                return head;
            byte[] length = ReadExactly(port, 2);
            byte[] rest = ReadExactly(port, ((length[0] << 8) | length[1]) + 2);
            byte[] reply = new byte[3 + rest.Length];
            reply[0] = head[0];
            reply[1] = length[0];
            reply[2] = length[1];
            Buffer.BlockCopy(rest, 0, reply, 3, rest.Length);
            return reply;
        }

        static byte[] ReadExactly(EFCryptoSerialPort port, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count;)
                done += port.Read(buffer, done, count - done);
            return buffer;
        }

        /// <summary>
        /// Checks the frame (ACK, length, CRC) and splits its body; a NAK, a short frame or a bad
        /// CRC is EF_CRYPTO_ERROR_NOT_HANDLED.
        /// </summary>
        internal static EFCryptoResponse DecodeEFCryptoResponset(byte[] received)
        {
            if (received == null || received.Length < 1 || received[0] != ACK)
                throw new EFCryptoException((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, "EFCrypto module refused the command (NAK)");
            int bodyLength = received.Length >= 3 ? (received[1] << 8) | received[2] : -1;
            if (bodyLength < 6 || received.Length != 3 + bodyLength + 2)
                throw new EFCryptoException((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, "EFCrypto reply frame too short");
            ushort crc = CRC16(received, 3, bodyLength);
            if (received[3 + bodyLength] != (byte)(crc >> 8) || received[4 + bodyLength] != (byte)crc)
                throw new EFCryptoException((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, "EFCrypto reply CRC error");

            int dataLength = bodyLength - 6;
            int p = 3 + dataLength;
            EFCryptoResponse response = new EFCryptoResponse();
            if (dataLength > 0)
            {
                response.LaData = new byte[dataLength];
                Buffer.BlockCopy(received, 3, response.LaData, 0, dataLength);
            }
            response.Status = (uint)((received[p] << 24) | (received[p + 1] << 16) | (received[p + 2] << 8) | received[p + 3]);
            response.SW = (ushort)((received[p + 4] << 8) | received[p + 5]);
            return response;
        }

        /// <summary>
        /// SW 90 00 gives 0; any other SW throws EFCryptoException carrying the SW as the module's code.
        /// </summary>
        internal static int EFCryptoResponseErrorsCheck(int SW)
        {
            if (SW == 0x9000)
                return 0;
            throw new EFCryptoException(SW, "EFCrypto module error SW " + SW.ToString("X4"));
        }
    }
}
