/*
 * Drives the security module with one command per method over the port held in
 * EFCryptoCommunicationLib.cryptoSerialPort. A typical call builds a frame with
 * FormatEFCryptoSendRequest or its no-data variant and exchanges it through EFCryptoSendReceive.
 * DecodeEFCryptoResponset then splits the reply into SW, Status and LaData, and the method walks
 * LaData with a running offset to fill a response object that Newtonsoft turns into JSON. Numbers
 * are reversed from BitConverter order before sending and passed through ReverseBytes after
 * receiving, so both directions use big-endian order. SMReset and SMChangeSpeed replace and reopen
 * the shared port and read or update the stored COM settings, so every later command runs at the
 * speed they leave behind. The methods never call each other, and the caller decides the order in
 * which commands are sent.
 */
using EFCryptoAPDUCommunictionObjects;
using System;
using System.IO.Ports;
using Newtonsoft.Json;
using static EFCryptoCommunication.EFCryptoAPDUObjects;
using EFUtilities;
using System.Collections;
using System.Text;
using System.Linq;
using EFCryptoExceptions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using EFCryptoDB;

namespace EFCryptoCommunication
{
    /// <summary>
    /// This class sends one command per method to the security module over the shared serial port.
    /// Every public entry checks that the port is open before building a frame. Replies come back
    /// as JSON, or as an int for the port-speed methods. Module errors are mapped to their own
    /// code, and everything else is mapped to EF_CRYPTO_ERROR_NOT_HANDLED.
    /// </summary>
    internal static class EFCryptoCommands
    {
        /// <summary>
        /// gets SM Data from crypto module
        /// </summary>
        /// <returns></returns>
        internal static string GetSMData()
        {
            // The try starts before the port check. A failing check, a short reply and any parse
            // error therefore all land in one of the two catch blocks at the end, and the caller
            // gets a JSON string back instead of an exception.
            try
            {
                EFLogger.log.Info("EFCryptoGetSAMData()");
                // The port check runs before the frame is built, so if it throws, nothing is
                // formatted or written to the port.
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // The read length asked for is 464, which is the 456 data bytes parsed below plus
                // 8. Every reader in this class uses the same pattern: data length plus 8.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x70, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_GetSMData, 0x00, 0x00, 464);

                // received is the raw reply as read from the port. It goes straight to the decoder
                // and is not used again.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                // Only three parts of the decoded reply are used below: SW for the result code,
                // Status for the flag bits, and LaData for the data bytes that the offsets index
                // into.
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // This check runs before any field is read, and its return value is dropped;
                // errorCode comes from a second call after parsing. If the check throws an
                // EFCryptoException, parsing is skipped and that exception's code is returned.
                EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                // Fields are filled in wire order. The order of keys in the JSON comes from the
                // member declarations of SMDataGetResponseO, not from the order of the assignments
                // here.
                SMDataGetResponseO SMData = new SMDataGetResponseO();

                // Every field in this reply is big-endian, and ReverseBytes turns it into host
                // order. For example, bytes 00 00 01 02 read as 0x02010000 on a little-endian host
                // and reverse to 258. Fields are read strictly in sequence, and Position must end
                // at 456. Any change to one width shifts every later field.
                int Position = 0x00;
                // Fixed-width 24-byte text field. Any padding bytes stay in the string, because
                // nothing trims them.
                SMData.securityModuleSeriesNo = Encoding.UTF8.GetString(decoded.LaData, Position, 24);
                Position += 24;
                // The Console lines are a trace only, and nothing in the returned JSON depends on
                // them.
                Console.WriteLine("securityModuleSeriesNo " + SMData.securityModuleSeriesNo);

                SMData.securityModuleHardwareVersionID = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine("securityModuleHardwareVersionID " + SMData.securityModuleHardwareVersionID.ToString());

                // The two version IDs occupy bytes 24 to 27 and 28 to 31, so the offset reaches 32
                // after this field.
                SMData.securityModuleSoftwareVersionID = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine("securityModuleSoftwareVersionID " + SMData.securityModuleSoftwareVersionID.ToString());

                // The 32-byte identification text spans bytes 32 to 63. It has the same width that
                // SMSetAIID pads or cuts its input to before sending.
                SMData.securityModuleIdentificationNo = Encoding.UTF8.GetString(decoded.LaData, Position, 32);
                Position += 32;
                Console.WriteLine("securityModuleIdentificationNo " + SMData.securityModuleIdentificationNo);

                // The two 4-byte registration numbers sit at 64 and 68, followed by the 8-byte
                // person code at 72. That is the same order and the same widths that SMSetIDs
                // writes into its 16-byte request body.
                SMData.securityModuleRegistrationNo = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine("securityModuleRegistrationNo " + SMData.securityModuleRegistrationNo.ToString());

                SMData.cashRegisterRegistrationNo = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine("cashRegisterRegistrationNo " + SMData.cashRegisterRegistrationNo.ToString());

                // The person code is 8 bytes wide, unlike the 4-byte registration numbers before
                // it.
                SMData.personCode = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt64(decoded.LaData, Position));
                // The offset is now 80, where the first certificate time stamp begins.
                Position += 8;
                Console.WriteLine("personcode " + SMData.personCode.ToString());

                // Each 6-byte time stamp is a 4-byte Unix time followed by a 2-byte time zone,
                // both big-endian. The raw bytes are kept alongside the decoded parts.
                for (int i = 0; i < 6; i++)
                {
                    // The target arrays must already hold at least 6 elements. This loop only
                    // writes into them and never allocates.
                    SMData.RootSmCRT_From[i] = decoded.LaData[Position + i];
                }

                // Example: stamp bytes 00 00 01 00 00 02 give a Unix value of 256 and a time zone
                // value of 2. They are read from offsets 0 and 4 of the copied 6-byte array, not
                // from LaData directly.
                SMData.RootSmCRT_From_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.RootSmCRT_From, 0));
                SMData.RootSmCRT_From_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.RootSmCRT_From, 4));
                // Each certificate group is six bytes From, six bytes To and a 20-byte ID, which
                // is 32 bytes in all. The root SM group spans bytes 80 to 111.
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.RootSmCRT_From));

                for (int i = 0; i < 6; i++)
                {
                    // The To stamp of the root SM group is bytes 86 to 91.
                    SMData.RootSmCRT_To[i] = decoded.LaData[Position + i];
                }

                SMData.RootSmCRT_To_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.RootSmCRT_To, 0));
                SMData.RootSmCRT_To_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.RootSmCRT_To, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.RootSmCRT_To));

                // Certificate IDs are 20 raw bytes, kept undecoded.
                for (int i = 0; i < 20; i++)
                {
                    // The ID is bytes 92 to 111, copied one by one with no decoding.
                    SMData.RootSmCRT_ID[i] = decoded.LaData[Position + i];
                }
                Position += 20;
                Console.WriteLine(BitConverter.ToString(SMData.RootSmCRT_ID));


                // The root DP group starts at 112 and follows the same 6+6+20 pattern: From at
                // 112, To at 118 and ID at 124.
                for (int i = 0; i < 6; i++)
                {
                    SMData.RootDpCRT_From[i] = decoded.LaData[Position + i];
                }

                SMData.RootDpCRT_From_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.RootDpCRT_From, 0));
                SMData.RootDpCRT_From_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.RootDpCRT_From, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.RootDpCRT_From));


                for (int i = 0; i < 6; i++)
                {
                    SMData.RootDpCRT_To[i] = decoded.LaData[Position + i];
                }

                SMData.RootDpCRT_To_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.RootDpCRT_To, 0));
                SMData.RootDpCRT_To_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.RootDpCRT_To, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.RootDpCRT_To));

                for (int i = 0; i < 20; i++)
                {
                    SMData.RootDpCRT_ID[i] = decoded.LaData[Position + i];
                }
                Position += 20;
                Console.WriteLine(BitConverter.ToString(SMData.RootDpCRT_ID));


                // The Vmi group covers bytes 144 to 175: From at 144, To at 150 and ID at 156.
                for (int i = 0; i < 6; i++)
                {
                    SMData.VmiCRT_From[i] = decoded.LaData[Position + i];
                }

                SMData.VmiCRT_From_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.VmiCRT_From, 0));
                SMData.VmiCRT_From_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.VmiCRT_From, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.VmiCRT_From));

                for (int i = 0; i < 6; i++)
                {
                    SMData.VmiCRT_To[i] = decoded.LaData[Position + i];
                }

                SMData.VmiCRT_To_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.VmiCRT_To, 0));
                SMData.VmiCRT_To_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.VmiCRT_To, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.VmiCRT_To));

                for (int i = 0; i < 20; i++)
                {
                    SMData.VmiCRT_ID[i] = decoded.LaData[Position + i];
                }
                Position += 20;
                Console.WriteLine(BitConverter.ToString(SMData.VmiCRT_ID));

                // The AI group covers bytes 176 to 207, with its ID at 188.
                for (int i = 0; i < 6; i++)
                {
                    SMData.AICRT_From[i] = decoded.LaData[Position + i];
                }

                SMData.AICRT_From_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.AICRT_From, 0));
                SMData.AICRT_From_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.AICRT_From, 4));
                Position += 6;
                Console.WriteLine("AICRT_From " + BitConverter.ToString(SMData.AICRT_From));

                for (int i = 0; i < 6; i++)
                {
                    SMData.AICRT_To[i] = decoded.LaData[Position + i];
                }

                SMData.AICRT_To_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.AICRT_To, 0));
                SMData.AICRT_To_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.AICRT_To, 4));
                Position += 6;
                Console.WriteLine("AICRT_To " + BitConverter.ToString(SMData.AICRT_To));


                for (int i = 0; i < 20; i++)
                {
                    SMData.AICRT_ID[i] = decoded.LaData[Position + i];
                }
                Position += 20;
                Console.WriteLine("AICRT_ID " + BitConverter.ToString(SMData.AICRT_ID));

                // The SM group covers bytes 208 to 239 and is the last of the five 32-byte
                // certificate groups.
                for (int i = 0; i < 6; i++)
                {
                    SMData.SM_CRT_From[i] = decoded.LaData[Position + i];
                }

                SMData.SM_CRT_From_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.SM_CRT_From, 0));
                SMData.SM_CRT_From_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.SM_CRT_From, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.SM_CRT_From));

                for (int i = 0; i < 6; i++)
                {
                    SMData.SM_CRT_To[i] = decoded.LaData[Position + i];
                }

                SMData.SM_CRT_To_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.SM_CRT_To, 0));
                SMData.SM_CRT_To_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.SM_CRT_To, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.SM_CRT_To));

                for (int i = 0; i < 20; i++)
                {
                    SMData.SM_CRT_ID[i] = decoded.LaData[Position + i];
                }
                Position += 20;
                Console.WriteLine(BitConverter.ToString(SMData.SM_CRT_ID));

                // AES_laikas is a lone 6-byte stamp at bytes 240 to 245, with no ID after it.
                for (int i = 0; i < 6; i++)
                {
                    SMData.AES_laikas[i] = decoded.LaData[Position + i];
                }

                SMData.AES_laikas_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.AES_laikas, 0));
                SMData.AES_laikas_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.AES_laikas, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.AES_laikas));

                // Five 4-byte counters follow from 246: receipt count, fiscal-day count,
                // non-fiscal count, receipt document number and receipt number in the fiscal day.
                // The offset ends at 266.
                SMData.receiptQuantity = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.receiptQuantity);

                SMData.fiscalDayQuantity = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.fiscalDayQuantity);


                SMData.nonFiscalDocumentQuantity = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.nonFiscalDocumentQuantity);

                SMData.receiptDocumentNumber = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.receiptDocumentNumber);

                SMData.receiptNumberInFiscalDay = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.receiptNumberInFiscalDay);

                // The receipt block starts at 266 with a 6-byte stamp. Three 4-byte amounts follow
                // at 272, 276 and 280, then a 32-byte hash, and the block ends at 316.
                for (int i = 0; i < 6; i++)
                {
                    SMData.receiptDateTime[i] = decoded.LaData[Position + i];
                }

                SMData.receiptDateTime_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.receiptDateTime, 0));
                SMData.receiptDateTime_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.receiptDateTime, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.receiptDateTime));

                SMData.receiptTotalSalesTaxAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.receiptTotalSalesTaxAmount);

                SMData.receiptTotalSalesAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.receiptTotalSalesAmount);

                SMData.receiptTotalPayoutAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.receiptTotalPayoutAmount);

                // receiptHash is bytes 284 to 315 and is kept as raw bytes.
                for (int i = 0; i < 32; i++)
                {
                    SMData.receiptHash[i] = decoded.LaData[Position + i];
                }
                Position += 32;
                Console.WriteLine(BitConverter.ToString(SMData.receiptHash));

                // The fiscal-day block starts at 316: document number, day number, a stamp at 324,
                // three amounts from 330, and a 32-byte hash at 342 to 373.
                SMData.fiscalDayDocumentNumber = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.fiscalDayDocumentNumber);

                SMData.fiscalDayNumber = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.fiscalDayNumber);

                for (int i = 0; i < 6; i++)
                {
                    SMData.fiscalDayDateTime[i] = decoded.LaData[Position + i];
                }

                SMData.fiscalDayDateTime_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.fiscalDayDateTime, 0));
                SMData.fiscalDayDateTime_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.fiscalDayDateTime, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.fiscalDayDateTime));

                SMData.fiscalDayTotalSalesTaxAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.fiscalDayTotalSalesTaxAmount);

                SMData.fiscalDayTotalSalesAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.fiscalDayTotalSalesAmount);


                SMData.fiscalDayTotalPayoutAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.fiscalDayTotalPayoutAmount);

                for (int i = 0; i < 32; i++)
                {
                    SMData.fiscalDayHash[i] = decoded.LaData[Position + i];
                }
                Position += 32;
                Console.WriteLine(BitConverter.ToString(SMData.fiscalDayHash));

                // The non-fiscal block starts at 374 with two counters, a stamp at 382 and a hash
                // at 388 to 419. Unlike the receipt and fiscal-day blocks, it has no amount
                // fields.
                SMData.nonFiscalDocumentNumber = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.nonFiscalDocumentNumber);

                SMData.nonFiscalDocumentNumberInFiscalDay = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.nonFiscalDocumentNumberInFiscalDay);

                for (int i = 0; i < 6; i++)
                {
                    SMData.nonFiscalDocumentDateTime[i] = decoded.LaData[Position + i];
                }

                SMData.nonFiscalDocumentDateTime_Unix = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(SMData.nonFiscalDocumentDateTime, 0));
                SMData.nonFiscalDocumentDateTime_TimeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(SMData.nonFiscalDocumentDateTime, 4));
                Position += 6;
                Console.WriteLine(BitConverter.ToString(SMData.nonFiscalDocumentDateTime));

                for (int i = 0; i < 32; i++)
                {
                    SMData.nonFiscalDocumentHash[i] = decoded.LaData[Position + i];
                }
                Position += 32;
                Console.WriteLine(BitConverter.ToString(SMData.nonFiscalDocumentHash));

                // The three running totals are 4 bytes each, at 420, 424 and 428, so the offset
                // reaches 432 where the 8-byte totals begin.
                SMData.TotalSalesTaxAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.TotalSalesTaxAmount);

                SMData.TotalSalesAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.TotalSalesAmount);

                SMData.TotalPayoutAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine(SMData.TotalPayoutAmount);

                // The three totals at the end are 8 bytes each, unlike the 4-byte running amounts
                // above.
                SMData.gtSalesTaxAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt64(decoded.LaData, Position));
                Position += 8;
                Console.WriteLine(SMData.gtSalesTaxAmount);

                // gtSales is bytes 440 to 447 and gtBuying is bytes 448 to 455, which brings the
                // offset to exactly 456.
                SMData.gtSales = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt64(decoded.LaData, Position));
                Position += 8;
                Console.WriteLine(SMData.gtSales);

                SMData.gtBuying = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt64(decoded.LaData, Position));
                Position += 8;
                Console.WriteLine(SMData.gtBuying);


                // errorCode is filled only after every field has parsed. A short LaData throws
                // earlier, and the caller gets EF_CRYPTO_ERROR_NOT_HANDLED instead.
                SMData.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                // The status is serialized as its 32 bits, with index 0 as the lowest bit.
                SMData.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                // With default settings, Newtonsoft writes the public members of the response
                // object, and any byte[] member comes out as a Base64 string rather than a number
                // list.
                var jsonR = JsonConvert.SerializeObject(SMData);
                EFLogger.log.Info("SMGetStatus() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                // Error replies carry only errorCode, without status or data fields, so callers
                // have to accept this reduced JSON shape.
                EFLogger.log.Error("EFCryptoGetSAMData error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                // The JSON is built by string concatenation. This works because the code is an
                // integer, which needs no quoting or escaping.
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                // Any non-module exception is reported under one code, and only its message is
                // logged. Examples are a short reply buffer, bad JSON, or a file error.
                EFLogger.log.Fatal("EFCryptoGetSAMData error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                // ex.Message reaches only the log, and the caller sees nothing but the fixed code.
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// 
        /// Returns the data of the last signed document.
        /// 
        /// </summary>
        /// <returns></returns>
        internal static string SMGetLastSignedDocData()
        {
            try
            {
                EFLogger.log.Info("SMGetLastSignedDocData({0})");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This asks for 649 bytes, which is the 641 bytes parsed below plus 8.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x75, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_TryDectyptoKey, 0x00, 0x00, 649);

                // Exchange and decode work as in GetSMData. Only the class byte 0x75, the coda and
                // the 649-byte read length differ.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // The return value is dropped here as well, and errorCode comes from the call made
                // after parsing.
                EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                // Parsing starts at offset 0 with no header skipped, so LaData begins with the
                // document type byte.
                LastAPSignedDocResponseO LastDoc = new LastAPSignedDocResponseO();

                // Layout: type (1), number (4), number in day (4), date-time (4+2), three amounts
                // (4 each), hash (32), info block (256), signature (256), short signature (16),
                // code (16), remaining date-time (4+2), three remaining counters (4 each), and
                // certificate ID (20). That totals 641 bytes.
                int Position = 0x00;

                // The document type is one raw byte at offset 0 and needs no byte reversal. It has
                // the same one-byte width as the type that SMSignDoc sends.
                LastDoc.documentType = decoded.LaData[Position];
                Position += 1;

                // The document number is bytes 1 to 4, and the number in the fiscal day is bytes 5
                // to 8.
                LastDoc.documentNumber = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                LastDoc.documentNumberInFiscalDay = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;


                // Unlike GetSMData, the date-time and zone are read straight from LaData at 9 and
                // 13, not through a copied 6-byte array. The result is the same 4+2 big-endian
                // split.
                LastDoc.date_Time = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                LastDoc.timeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(decoded.LaData, Position));
                Position += 2;

                // The three amounts sit at 15, 19 and 23, which gives an offset of 27 before the
                // hash.
                LastDoc.totalSalesTaxAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                LastDoc.totalSalesAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                LastDoc.totalPayoutAmount = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                // The hash is bytes 27 to 58. The fields up to here match, in order and width, the
                // 59 bytes that SMSignDoc packs after its register number and person code.
                for (int i = 0; i < 32; i++)
                {
                    LastDoc.documentHash[i] = decoded.LaData[Position + i];
                }

                Position += 32;
                // From offset 59 on, the layout is the same 582 bytes that SMSignDoc parses from
                // its reply: the info block here and the signature at 315.
                for (int i = 0; i < 256; i++)
                {
                    LastDoc.documentInfoBlockCrypto[i] = decoded.LaData[Position + i];
                }

                Position += 256;
                for (int i = 0; i < 256; i++)
                {
                    LastDoc.documentSignature[i] = decoded.LaData[Position + i];
                }

                Position += 256;
                // Both 16-byte text fields are decoded as UTF-8 with padding left in place.
                LastDoc.documentShortSignature = Encoding.UTF8.GetString(decoded.LaData, Position, 16);
                Position += 16;

                // The short signature starts at 571 and the code at 587, 16 bytes each.
                LastDoc.documentCode = Encoding.UTF8.GetString(decoded.LaData, Position, 16);
                Position += 16;


                // The remaining date-time sits at bytes 603 to 608, and the three counters at 609,
                // 613 and 617.
                LastDoc.date_Time_left = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                LastDoc.timeZone_left = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(decoded.LaData, Position));
                Position += 2;

                LastDoc.Liko_KV_sk = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                LastDoc.Liko_Z_sk = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                LastDoc.Liko_NF_sk = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                // SM_CRT_ID fills bytes 621 to 640, the last of the 641 bytes. The offset is not
                // advanced after it because nothing follows.
                for (int i = 0; i < 20; i++)
                {
                    LastDoc.SM_CRT_ID[i] = decoded.LaData[Position + i];
                }

                // errorCode and status are set only after the whole layout has been read, so a
                // short reply never produces a partly filled success JSON.
                LastDoc.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                LastDoc.status = new BitArray(BitConverter.GetBytes(decoded.Status));
                var jsonR = JsonConvert.SerializeObject(LastDoc);
                EFLogger.log.Info("SMGetLastSignedDocData() RC={0}", jsonR);
                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMGetLastSignedDocData error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMGetLastSignedDocData error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }

        }

        /// <summary>
        /// Returns the OFFline limits.
        /// </summary>
        /// <returns></returns>
        internal static string SMGetOfflineLimits()
        {
            try
            {
                EFLogger.log.Info("SMGetOfflineLimits({0})");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Reads 26 bytes, which is the 18 data bytes below plus 8. The date-time is 4+2,
                // followed by three 4-byte counters.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x70, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_GetCashRegisterOfflineParameters, 0x00, 0x00, 26);

                // Class byte 0x70 is also used by GetSMData, GetSMTechnicalData and SMGetStatus,
                // and the coda value differs among them.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);
                // The return value is dropped. If the check throws, none of the fields below are
                // read.
                EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                // These 18 bytes have the same fields and widths as the block between the code and
                // the certificate ID in the SMSignDoc and last-document replies.
                OffLineParamsGetResponseO Params = new OffLineParamsGetResponseO();

                int Position = 0x00;

                // Offsets are: date-time at 0 to 3, zone at 4 to 5, then the three counters at 6,
                // 10 and 14.
                Params.date_Time_left = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Params.timeZone_left = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(decoded.LaData, Position));
                Position += 2;

                Params.Liko_KV_sk = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                Params.Liko_Z_sk = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;

                // Compound assignment onto a freshly created object. The result equals the decoded
                // value only while the field starts at zero.
                Params.Liko_Nf_sk += EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                // The offset ends at 18, which is the full data length.
                Position += 4;

                // This second check fills errorCode. The earlier call only decided whether parsing
                // went ahead.
                Params.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                Params.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(Params);
                EFLogger.log.Info("SMGetOfflineLimits() RC={0}", jsonR);
                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMGetOfflineLimits error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMGetOfflineLimits error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Returns the certificate signing CSR request.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static string SMGetCertificateCSR(string path)
        {
            try
            {
                EFLogger.log.Info("SMGetCertificateCSR()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // The read length is 2056, which is up to 2048 bytes of data plus 8.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SaveCashRegisterToSMCertificate, 0x00, 0x00, 2056);

                // The request uses class 0x74 with a 2056-byte read. SMGetSM_CRT uses the same
                // pair with a different coda.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);
                // The return value is dropped. If the check throws, no file is written and any
                // earlier file stays as it was.
                EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                // strSertUzkl is both written to disk and returned inside the JSON, so the caller
                // gets the PEM text either way.
                SMGetCertificateResponseO csr = new SMGetCertificateResponseO();
                // LaData is encoded whole, whatever its length.
                if (decoded.LaData != null)
                {
                    // The whole binary request is Base64-encoded as one line, with no 64-character
                    // wrapping. The PEM markers are added around it.
                    csr.strSertUzkl = Convert.ToBase64String(decoded.LaData);
                }

                // If LaData is null, the body is empty and the file holds only the two marker
                // lines.
                csr.strSertUzkl = "-----BEGIN CERTIFICATE REQUEST-----" + Environment.NewLine + csr.strSertUzkl + Environment.NewLine + "-----END CERTIFICATE REQUEST-----";
                // Separator and file name are fixed. WriteAllText creates or overwrites the file
                // in that folder, and the folder itself must already exist.
                path += "\\cash_register_security_module_certificate.csr";
                // File.WriteAllText writes UTF-8 without a byte-order mark, and this PEM text is
                // ASCII, so the file bytes equal the characters. The write happens before
                // errorCode is set, so a failing write returns EF_CRYPTO_ERROR_NOT_HANDLED even
                // though the module answered.
                System.IO.File.WriteAllText(path, csr.strSertUzkl);

                // errorCode is set only after the file write has succeeded.
                csr.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                csr.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(csr);
                EFLogger.log.Info("SMGetCertificateCSR() RC={0}", jsonR);
                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMGetCertificateCSR error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMGetCertificateCSR error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }

        }

        /// <summary>
        /// Returns Security module certificate.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static string SMGetSM_CRT(string path)
        {
            try
            {
                EFLogger.log.Info("SMGetSM_CRT()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // The class byte and read length are the same as in the CSR request, and only the
                // coda differs.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_GetSMCertificate, 0x00, 0x00, 2056);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);
                // If this check throws, the certificate file is left untouched.
                EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                SMGetCertificateResponseO sm_crt = new SMGetCertificateResponseO();
                // When LaData is null, strSertUzkl keeps whatever SMGetCertificateResponseO starts
                // with when the markers are added.
                if (decoded.LaData != null)
                {
                    sm_crt.strSertUzkl = Convert.ToBase64String(decoded.LaData);
                }

                // The same fixed name scheme as the CSR export is used here, with certificate
                // markers and the .crt extension.
                sm_crt.strSertUzkl = "-----BEGIN CERTIFICATE-----" + Environment.NewLine + sm_crt.strSertUzkl + Environment.NewLine + "-----END CERTIFICATE-----";
                // Both exports use the same base name, so the .csr and .crt files sit side by side
                // in the folder, and each call replaces only its own file.
                path += "\\cash_register_security_module_certificate.crt";
                System.IO.File.WriteAllText(path, sm_crt.strSertUzkl);

                sm_crt.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                sm_crt.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(sm_crt);
                EFLogger.log.Info("SMGetSM_CRT() RC={0}", jsonR);
                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMGetSM_CRT error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMGetSM_CRT error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }

        }

        /// <summary>
        /// Returns the cryptogram with cryptography settings for the company to send to VMI
        /// </summary>
        /// <returns></returns>
        internal static string SMGetSMSettingsToSendToVMI()
        {
            try
            {
                EFLogger.log.Info("SMGetSMSettingsToSendTiVMI()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Reads 520 bytes, which is the 256-byte settings block plus the 256-byte
                // signature plus 8.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x72, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_GetCashRegisterSettingsToSendTiVMI, 0x00, 0x00, 520);

                // Class 0x72 is also used by SMSendCryptoFromVMI, which sends a stamp and two
                // 256-byte blocks the other way.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // If this check throws, the arrays are never touched and only the error JSON is
                // returned.
                EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                SMCrytpoToVMISendResponseO settingsToVMI = new SMCrytpoToVMISendResponseO();

                int Position = 0x00;
                // With no data, both arrays keep their initial contents and only the codes are
                // filled.
                if (decoded.LaData != null)
                {

                    // The settings array and the signature array must each hold at least 256
                    // elements.
                    for (int i = 0; i < 256; i++)
                    {
                        // The settings block is LaData bytes 0 to 255.
                        settingsToVMI.settings[i] = decoded.LaData[Position + i];
                    }

                    Position += 256;
                    for (int i = 0; i < 256; i++)
                    {
                        // The signature block is LaData bytes 256 to 511. A non-null reply shorter
                        // than 512 bytes throws inside this loop and ends in the generic catch.
                        settingsToVMI.settingsSignature[i] = decoded.LaData[Position + i];
                    }
                    Position += 256;
                }


                settingsToVMI.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                settingsToVMI.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                // If these members are byte arrays, Newtonsoft writes them as Base64 strings. That
                // is the same encoding SMSendCryptoFromVMI decodes for its cryptogram and
                // signature.
                var jsonR = JsonConvert.SerializeObject(settingsToVMI);
                EFLogger.log.Info("SMGetSMSettingsToSendTiVMI() RC={0}", jsonR);
                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMGetSMSettingsToSendTiVMI error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMGetSMSettingsToSendTiVMI error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// gets technical data from crypto module
        /// </summary>
        /// <returns></returns>
        internal static string GetSMTechnicalData()
        {
            try
            {
                EFLogger.log.Info("GetSMTechnicalData()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Reads 43 bytes, which is the 35 bytes parsed below plus 8: code (1), software
                // code (2), series (24), and two version IDs (4 each).
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x70, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_GetSMHardwareData, 0x00, 0x00, 43);

                // The request uses class 0x70 with a 43-byte read. The layout below differs from
                // GetSMData even where field names repeat.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // The return value is dropped, and errorCode is set after the 35 bytes are parsed.
                EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                SMHardwareDataGetResponseO SMDataTech = new SMHardwareDataGetResponseO();

                int Position = 0x00;

                // The hardware code is one raw byte at offset 0, with no byte reversal.
                SMDataTech.securityModuleHardwarCode = decoded.LaData[Position];
                Position += 1;
                Console.WriteLine("securityModuleHardwarCode " + SMDataTech.securityModuleHardwarCode.ToString());

                // The software code is a 2-byte big-endian value at bytes 1 to 2.
                SMDataTech.securityModuleSoftwareCode = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(decoded.LaData, Position));
                Position += 2;
                Console.WriteLine("securityModuleSoftwareCode " + SMDataTech.securityModuleSoftwareCode.ToString());

                // The series number is bytes 3 to 26. GetSMData reads a field of the same name and
                // width at offset 0.
                SMDataTech.securityModuleSeriesNo = Encoding.UTF8.GetString(decoded.LaData, Position, 24);
                Position += 24;
                Console.WriteLine("securityModuleSeriesNo " + SMDataTech.securityModuleSeriesNo);

                // The version IDs sit at 27 and 31, and the offset ends at 35, which covers all
                // the data.
                SMDataTech.securityModuleHardwareVersionID = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine("securityModuleHardwareVersionID " + SMDataTech.securityModuleHardwareVersionID.ToString());

                SMDataTech.securityModuleSoftwareVersionID = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                Position += 4;
                Console.WriteLine("securityModuleSoftwareVersionID " + SMDataTech.securityModuleSoftwareVersionID.ToString());

                SMDataTech.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                SMDataTech.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(SMDataTech);
                EFLogger.log.Info("SMGetStatus() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("GetSMTechnicalData error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("GetSMTechnicalData error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Defines the accounting unit in the crypto module
        /// </summary>
        /// <param name="securityModuleIdentificationNo"></param>
        /// <returns></returns>
        internal static string SMSetAIID(string securityModuleIdentificationNo)
        {
            try
            {
                // The argument is logged before it is padded or cut. The success log further down
                // shows the 32-character form that was actually sent.
                EFLogger.log.Info("SMSetAIID({0})", securityModuleIdentificationNo);
                EFCommunicationUtils.CheckEFCryptPortIsOpen();
                // The identifier is forced to exactly 32 characters. Shorter input is padded on
                // the right with spaces, and longer input is cut. A null argument throws here and
                // is returned as EF_CRYPTO_ERROR_NOT_HANDLED.
                securityModuleIdentificationNo = securityModuleIdentificationNo.Length < 32 ? securityModuleIdentificationNo.PadRight(32) : securityModuleIdentificationNo.Substring(0, 32);

                // ASCII encoding gives one byte per character, and any non-ASCII character becomes
                // '?'. That keeps the payload at exactly 32 bytes.
                byte[] bytes = Encoding.ASCII.GetBytes(securityModuleIdentificationNo);

                // For commands that send data, the last argument is 8, meaning no reply data
                // beyond the status block is expected.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x73, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SetSMID_AI_ID, 0x00, 0x00, bytes, 8);

                // Write commands such as this one call the error check once, after the exchange,
                // and never read LaData.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // Only errorCode and status are set on this object, so the success JSON reports
                // nothing but the result.
                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMSetAIID({0}) RC={1}", securityModuleIdentificationNo, jsonR);
                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSetAIID error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSetAIID error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// 
        /// Defines the IDs in the crypto module
        /// 
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string SMSetIDs(string requestJson)
        {
            try
            {
                // The raw request text is logged before parsing, so even JSON that fails to parse
                // appears in the Info log.
                EFLogger.log.Info("SMSetIDs({0})", requestJson);
                // Deserialization happens before the port check. Malformed JSON is therefore
                // reported as EF_CRYPTO_ERROR_NOT_HANDLED whatever the state of the port, and
                // nothing is sent.
                SMSetIDsRequestO objRequest = JsonConvert.DeserializeObject<SMSetIDsRequestO>(requestJson);
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Body layout is module registration number (4), register number (4), then person
                // code (8), all big-endian. 4+4+8 fills all 16 bytes.
                byte[] bytes = new byte[16];

                // position tracks where the next field starts in the 16-byte body, and it ends at
                // 16.
                int position = 0x00;
                // BitConverter gives host order, and the reverse makes it big-endian. This works
                // only on little-endian hosts. The width copied must match the field type, or
                // BlockCopy reads past it or drops bytes.
                byte[] bytesSecurityModuleRegistrationNo = BitConverter.GetBytes(objRequest.securityModuleRegistrationNo);
                // Example: 258 becomes 02 01 00 00 from BitConverter, then 00 00 01 02 after the
                // reverse, and lands at offsets 0 to 3.
                Array.Reverse(bytesSecurityModuleRegistrationNo);
                Buffer.BlockCopy(bytesSecurityModuleRegistrationNo, 0, bytes, position, 4);
                position += 4;

                // The cash register number goes to offsets 4 to 7. That is the same order in which
                // GetSMData reads the two registration numbers back.
                byte[] bytescashRegisterRegistrationNo = BitConverter.GetBytes(objRequest.cashRegisterRegistrationNo);
                Array.Reverse(bytescashRegisterRegistrationNo);
                Buffer.BlockCopy(bytescashRegisterRegistrationNo, 0, bytes, position, 4); //verified
                position += 4;

                // The person code fills bytes 8 to 15 and ends the 16-byte body exactly.
                byte[] bytespersonCode = BitConverter.GetBytes(objRequest.personCode);
                Array.Reverse(bytespersonCode);
                Buffer.BlockCopy(bytespersonCode, 0, bytes, position, 8); //verified
                position += 8;


                // Class 0x73 is shared with SMSetAIID and SMSetHardwareSoftware. All three send
                // data and expect a status-only reply.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x73, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SetSMID, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // SetSMIDResponseO is also the reply type of SMSetHardwareSoftware, and in both
                // methods only errorCode and status are set.
                SetSMIDResponseO response = new SetSMIDResponseO();
                response.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                response.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(response);
                EFLogger.log.Info("SMSetIDs() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSetIDs error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSetIDs error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }


        /// <summary>
        /// send new company code to security module.
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string SMChangeCompanyCode(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMChangeCompanyCode({0})", requestJson);
                // Deserializing before the port check means a bad request fails without any
                // traffic on the port.
                APChangeCompanyCodeRequestO request = JsonConvert.DeserializeObject<APChangeCompanyCodeRequestO>(requestJson);
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Only the first 8 bytes carry the person code, and the other 12 bytes are sent as
                // zeros.
                byte[] bytes = new byte[20];

                // Only one field is written, so position ends at 8 and the other 12 bytes are
                // never touched.
                int position = 0x00;

                // The person code is reversed to big-endian as in SMSetIDs and written at bytes 0
                // to 7.
                byte[] bytespersonCode = BitConverter.GetBytes(request.personCode);
                Array.Reverse(bytespersonCode);
                Buffer.BlockCopy(bytespersonCode, 0, bytes, position, 8);
                position += 8;

                // Class 0x76 is shared with the certificate-update starters, suspend and
                // deregister, but this command is the only one in that group that carries a body.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x76, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SendAPPersonCode, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // The reply is decoded only for SW and Status, since no data comes back.
                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMChangeCompanyCode() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMChangeCompanyCode error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMChangeCompanyCode error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// send new POS settings to security module.
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string EFCryptoChangePOSData(string requestJson)
        {
            try
            {
                // Parsing happens before the Info log, so a request that fails to parse is never
                // logged in full. Only the exception message reaches the Fatal log.
                APChangePOSDataRequestO objRequest = JsonConvert.DeserializeObject<APChangePOSDataRequestO>(requestJson);

                EFLogger.log.Info("EFCryptoChangePOSData({0})", requestJson);
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // position walks the body: 8 bytes of code, then a length byte and text for the
                // name, then a length byte and text for the address.
                int position = 0x00;
                // The size is 11 plus both UTF-8 lengths. 8 bytes go to the code and 2 bytes to
                // the length prefixes, so the last byte stays zero. For example, a 2-byte name and
                // a 3-byte address give 16 bytes.
                byte[] bytes = new byte[11 + Encoding.UTF8.GetByteCount(objRequest.mm_pav) + Encoding.UTF8.GetByteCount(objRequest.mm_adresas)];

                // mm_kodas is reversed and copied as 8 bytes at offsets 0 to 7.
                byte[] bytesmm_kodas = BitConverter.GetBytes(objRequest.mm_kodas);
                Array.Reverse(bytesmm_kodas);
                Buffer.BlockCopy(bytesmm_kodas, 0, bytes, position, 8);
                position += 8;

                // The name is encoded once to size the buffer and again here. Both use UTF-8, so
                // the counts agree and the copy fits.
                byte[] bytesmm_pav = Encoding.UTF8.GetBytes(objRequest.mm_pav);
                // Each string is sent with a one-byte length prefix. Convert.ToByte throws past
                // 255 bytes, so longer names or addresses fail with EF_CRYPTO_ERROR_NOT_HANDLED. A
                // null string throws earlier, when the buffer is sized.
                bytes[position] = Convert.ToByte(bytesmm_pav.Length);
                position += 1;
                // Example: the name "AB" puts 02 at offset 8 and the two letters at 9 to 10.
                Buffer.BlockCopy(bytesmm_pav, 0, bytes, position, bytesmm_pav.Length);
                position += bytesmm_pav.Length;

                // Continuing the example, the address "XYZ" puts 03 at offset 11 and the letters
                // at 12 to 14. Offset 15 is the zero byte left over.
                byte[] bytesmm_adresas = Encoding.UTF8.GetBytes(objRequest.mm_adresas);
                bytes[position] = Convert.ToByte(bytesmm_adresas.Length);
                position += 1;
                // The offset is not advanced after the address, because nothing else is written.
                Buffer.BlockCopy(bytesmm_adresas, 0, bytes, position, bytesmm_adresas.Length);


                // Class 0x85 is used by no other command in this class.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x85, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SendAPComputerNameAdress, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // Only errorCode and status are filled, because the reply carries no data.
                ChangePOSDataResponseO response = new ChangePOSDataResponseO();
                response.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                response.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(response);
                EFLogger.log.Info("EFCryptoChangePOSData() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("EFCryptoChangePOSData error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("EFCryptoChangePOSData error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Sends the certificate of iEKA_Root_DP_CA.
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string SMSend_iEKA_Root_DP_Certificate(string requestJson)
        {

            try
            {
                // The whole request JSON, including the certificate path, goes to the Info log.
                EFLogger.log.Info("SMSend_iEKA_Root_DP_Certificate({0})", requestJson);
                // In the certificate senders, the port check comes before parsing, which is the
                // reverse of SMSetIDs and SMSignDoc.
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Only sertPath, date_Time and timeZone are read from the request object.
                PublicKeySendRequestO requestObj = JsonConvert.DeserializeObject<PublicKeySendRequestO>(requestJson);

                int position = 0x00;
                Console.WriteLine(requestObj.sertPath);
                // CreateFromCertFile reads the file at the given path, and GetRawCertData returns
                // the DER bytes of the certificate.
                X509Certificate cert = X509Certificate.CreateFromCertFile(requestObj.sertPath);
                // The certificate file is read on every call, so replacing the file between calls
                // changes what is sent.
                byte[] bytescert = cert.GetRawCertData();

                // The payload is the 6-byte date-time stamp followed directly by the DER
                // certificate, with no length field in between.
                byte[] bytes = new byte[6 + bytescert.Length];


                Console.WriteLine("date " + requestObj.date_Time.ToString());
                Console.WriteLine("time " + requestObj.timeZone.ToString());

                byte[] bytesDate_Time = new byte[6];

                // The stamp is 4 bytes of Unix time and then 2 bytes of zone, both reversed into
                // big-endian. Position ends at 6, which is where the certificate starts.
                byte[] bytesDate = BitConverter.GetBytes(requestObj.date_Time);
                // Example: a date_Time of 0x01020304 is reversed to 01 02 03 04 and ends up at
                // payload offsets 0 to 3.
                Array.Reverse(bytesDate);
                Buffer.BlockCopy(bytesDate, 0, bytesDate_Time, position, 4);
                position += 4;

                // A timeZone of 2 becomes 00 02 at payload offsets 4 and 5.
                byte[] bytesTime = BitConverter.GetBytes(requestObj.timeZone);
                Array.Reverse(bytesTime);
                Buffer.BlockCopy(bytesTime, 0, bytesDate_Time, position, 2);
                position += 2;

                // The stamp is built in its own 6-byte array and then copied to the front of the
                // payload.
                Buffer.BlockCopy(bytesDate_Time, 0, bytes, 0, 6);
                // The certificate starts at offset 6, which is the value position holds at this
                // point.
                Buffer.BlockCopy(bytescert, 0, bytes, position, bytescert.Length);

                // The five certificate senders all use class 0x74. They differ only in this coda,
                // the request type they parse and the response type they fill.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SajectDPCertificateToSMValidation, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);

                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // This sender fills EmptySMResponseO. The AI, VMI and root SM senders use
                // SMSendPublicCertificateResponseO, and SMSendSMCertificate uses its own type.
                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMSend_iEKA_Root_DP_Certificate() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSend_iEKA_Root_DP_Certificate error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSend_iEKA_Root_DP_Certificate error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Sends the certificate of AI_SM_CA.
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string SMSend_AI_SM_CA_Certificate(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMSend_AI_SM_CA_Certificate({0})", requestJson);
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This parses into the same PublicKeySendRequestO as the root DP sender.
                PublicKeySendRequestO requestObj = JsonConvert.DeserializeObject<PublicKeySendRequestO>(requestJson);

                int position = 0x00;
                Console.WriteLine(requestObj.sertPath);
                // The file is loaded before the buffer is sized. A missing or unreadable file
                // therefore throws here, ends as EF_CRYPTO_ERROR_NOT_HANDLED, and nothing is sent.
                X509Certificate cert = X509Certificate.CreateFromCertFile(requestObj.sertPath);
                byte[] bytescert = cert.GetRawCertData();

                byte[] bytes = new byte[6 + bytescert.Length];

                byte[] bytesDate_Time = new byte[6];

                byte[] bytesDate = BitConverter.GetBytes(requestObj.date_Time);
                Array.Reverse(bytesDate);
                Buffer.BlockCopy(bytesDate, 0, bytesDate_Time, position, 4);
                position += 4;

                byte[] bytesTime = BitConverter.GetBytes(requestObj.timeZone);
                Array.Reverse(bytesTime);
                Buffer.BlockCopy(bytesTime, 0, bytesDate_Time, position, 2);
                position += 2;

                // position is 6 here, so this copies the same six bytes that the root DP sender
                // copies with a literal 6.
                Buffer.BlockCopy(bytesDate_Time, 0, bytes, 0, position);
                Buffer.BlockCopy(bytescert, 0, bytes, position, bytescert.Length);

                // The AI coda is the only difference between this frame and those of the other
                // certificate senders.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SajectAICertificateToSMValidation, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);

                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // Only errorCode and status are set, because the reply carries no data.
                SMSendPublicCertificateResponseO emptyObj = new SMSendPublicCertificateResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMSend_AI_SM_CA_Certificate() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSend_AI_SM_CA_Certificate error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSend_AI_SM_CA_Certificate error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Send certificate of security module CR to SM.
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string SMSendSMCertificate(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMUploadCertificate()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // SendSMCertificateRequestO supplies sertPath, date_Time and timeZone, the same
                // three values the other senders read.
                SendSMCertificateRequestO requestObj = JsonConvert.DeserializeObject<SendSMCertificateRequestO>(requestJson);

                int position = 0x00;
                Console.WriteLine(requestObj.sertPath);
                X509Certificate cert = X509Certificate.CreateFromCertFile(requestObj.sertPath);
                byte[] bytescert = cert.GetRawCertData();

                // The payload size is 6 plus the length of the raw certificate bytes.
                byte[] bytes = new byte[6 + bytescert.Length];

                byte[] bytesDate_Time = new byte[6];

                byte[] bytesDate = BitConverter.GetBytes(requestObj.date_Time);
                Array.Reverse(bytesDate);
                Buffer.BlockCopy(bytesDate, 0, bytesDate_Time, position, 4);
                position += 4;

                byte[] bytesTime = BitConverter.GetBytes(requestObj.timeZone);
                Array.Reverse(bytesTime);
                Buffer.BlockCopy(bytesTime, 0, bytesDate_Time, position, 2);
                position += 2;

                // The stamp occupies payload bytes 0 to 5 and the certificate starts right after
                // it.
                Buffer.BlockCopy(bytesDate_Time, 0, bytes, 0, position);
                Buffer.BlockCopy(bytescert, 0, bytes, position, bytescert.Length);

                // This is the coda for the SM certificate. The class byte and reply length match
                // the other senders.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SajectSMCertificateToSMValidation, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);

                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);


                // SMSendSMCertificateResponseO is used only by this sender.
                SMSendSMCertificateResponseO emptyObj = new SMSendSMCertificateResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMUploadCertificate() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMUploadCertificate error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMUploadCertificate error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Sends the VMI_CRT certificate.
        /// <param name="requestJson"></param>
        /// </summary>
        internal static string SMSend_VMI_CRT_Certificate(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMSend_VMI_CRT({0})", requestJson);
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This parses into SendPartnerCertificateRequestO, the type the root SM sender
                // also uses.
                SendPartnerCertificateRequestO requestObj = JsonConvert.DeserializeObject<SendPartnerCertificateRequestO>(requestJson);

                int position = 0x00;

                X509Certificate cert = X509Certificate.CreateFromCertFile(requestObj.sertPath);
                byte[] bytescert = cert.GetRawCertData();

                byte[] bytes = new byte[6 + bytescert.Length];

                byte[] bytesDate_Time = new byte[6];

                Console.WriteLine(requestObj.date_Time);

                byte[] bytesDate = BitConverter.GetBytes(requestObj.date_Time);
                Array.Reverse(bytesDate);
                Buffer.BlockCopy(bytesDate, 0, bytesDate_Time, position, 4);
                position += 4;

                byte[] bytesTime = BitConverter.GetBytes(requestObj.timeZone);
                Array.Reverse(bytesTime);
                Buffer.BlockCopy(bytesTime, 0, bytesDate_Time, position, 2);
                position += 2;

                // The stamp is copied with a literal 6, equal to position at this point.
                Buffer.BlockCopy(bytesDate_Time, 0, bytes, 0, 6);
                Buffer.BlockCopy(bytescert, 0, bytes, position, bytescert.Length);

                // This sender sends the VMI certificate under the coda named for a partner
                // certificate.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SajectPartnerCertificateToSMValidation, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);

                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // Only errorCode and status are set, because no data comes back.
                SMSendPublicCertificateResponseO emptyObj = new SMSendPublicCertificateResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMSend_VMI_CRT() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSend_VMI_CRT error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSend_VMI_CRT error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Sends the iEKA_Root_SM_CA certificate.
        /// <param name="requestJson"></param>
        /// </summary>
        internal static string SMSend_iEKA_Root_SM_Certificate(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMSend_iEKA_Root_SM_Certificate({0})", requestJson);

                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                SendPartnerCertificateRequestO requestObj = JsonConvert.DeserializeObject<SendPartnerCertificateRequestO>(requestJson);

                int position = 0x00;

                // The certificate file is read here, before the payload buffer is sized from its
                // length.
                X509Certificate cert = X509Certificate.CreateFromCertFile(requestObj.sertPath);
                byte[] bytescert = cert.GetRawCertData();

                byte[] bytes = new byte[6 + bytescert.Length];


                byte[] bytesDate_Time = new byte[6];

                byte[] bytesDate = BitConverter.GetBytes(requestObj.date_Time);
                Array.Reverse(bytesDate);
                Buffer.BlockCopy(bytesDate, 0, bytesDate_Time, position, 4);
                position += 4;

                byte[] bytesTime = BitConverter.GetBytes(requestObj.timeZone);
                Array.Reverse(bytesTime);
                Buffer.BlockCopy(bytesTime, 0, bytesDate_Time, position, 2);
                position += 2;

                // Copying position bytes copies exactly the six stamp bytes.
                Buffer.BlockCopy(bytesDate_Time, 0, bytes, 0, position);
                Buffer.BlockCopy(bytescert, 0, bytes, position, bytescert.Length);
                // This is the root SM coda. The 6-byte stamp followed by the certificate is
                // unchanged from the other senders.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SajectRootSMCertificateToSMValidation, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);

                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // The reply type is shared with the AI and VMI senders.
                SMSendPublicCertificateResponseO emptyObj = new SMSendPublicCertificateResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMSend_iEKA_Root_SM_Certificate() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSend_iEKA_Root_SM_Certificate error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSend_VMI_CRT error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }


        /// <summary>
        /// Sign document in security module.
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string SMSignDoc(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMSignDoc({0})", requestJson);
                // Parsing comes before the port check, so a malformed request fails without any
                // serial traffic.
                ApSignDocumentRequestO objRequest = JsonConvert.DeserializeObject<ApSignDocumentRequestO>(requestJson);

                EFCommunicationUtils.CheckEFCryptPortIsOpen();


                // position walks the 71-byte body, and the offsets named below are where each
                // field starts.
                int position = 0x00;
                // The request body is 71 bytes, laid out as follows: register number (4), person
                // code (8), document type (1), document number (4), number in fiscal day (4),
                // date-time (6), tax (4), sales (4), payout (4), and hash (32). Each field's
                // position must match this offset sum.
                byte[] bytes = new byte[71];

                // The register number fills bytes 0 to 3.
                byte[] bytescashRegisterRegistrationNo = BitConverter.GetBytes(objRequest.cashRegisterRegistrationNo);
                Array.Reverse(bytescashRegisterRegistrationNo);
                Buffer.BlockCopy(bytescashRegisterRegistrationNo, 0, bytes, position, 4); //verified
                position += 4;

                // The person code fills bytes 4 to 11, big-endian as in SMSetIDs.
                byte[] bytespersonCode = BitConverter.GetBytes(objRequest.personCode);
                Array.Reverse(bytespersonCode);
                Buffer.BlockCopy(bytespersonCode, 0, bytes, position, 8); //verified
                position += 8;

                byte[] bytesdocumentType = BitConverter.GetBytes(objRequest.documentType);
                // Only the first byte of documentType is copied, with no reversal, so values above
                // 255 are cut to their low byte on little-endian hosts.
                Buffer.BlockCopy(bytesdocumentType, 0, bytes, position, 1); //verified
                position += 1;

                // The document number fills bytes 13 to 16, after the single type byte at 12.
                byte[] bytesdocumentNumber = BitConverter.GetBytes(objRequest.documentNumber);
                Array.Reverse(bytesdocumentNumber);
                Buffer.BlockCopy(bytesdocumentNumber, 0, bytes, position, 4); //verified
                position += 4;

                // The in-day number occupies bytes 17 to 20. It is built in a separate 4-byte
                // array and then copied in.
                byte[] documentNumberInFiscalDay = new byte[4];
                // For every type other than 1, the 4-byte in-day number is two bytes from reversed
                // Z_Nr followed by two bytes from reversed Dok_pam_Nr.
                if (objRequest.documentType != 1)
                {
                    // Example, assuming ushort fields: Z_Nr = 3 and Dok_pam_Nr = 5 give 00 03 00
                    // 05.
                    byte[] bytesZ = BitConverter.GetBytes(objRequest.Z_Nr);
                    Array.Reverse(bytesZ);
                    Buffer.BlockCopy(bytesZ, 0, documentNumberInFiscalDay, 0, 2); //verified
                    byte[] bytesDOk = BitConverter.GetBytes(objRequest.Dok_pam_Nr);
                    Array.Reverse(bytesDOk);
                    Buffer.BlockCopy(bytesDOk, 0, documentNumberInFiscalDay, 2, 2); // pridedau 2 prie pozicijos
                    // Both branches copy exactly 4 bytes to offset 17 and move the offset to 21.
                    Buffer.BlockCopy(documentNumberInFiscalDay, 0, bytes, position, 4);
                    position += 4;
                }
                else
                {
                    // For type 1, the first two bytes are always zero and the Z_Nr bytes go in the
                    // last two. For example, Z_Nr = 7 as a ushort gives 00 00 00 07.
                    byte[] bytesFrist = new byte[2];
                    Buffer.BlockCopy(bytesFrist, 0, documentNumberInFiscalDay, 0, 2); //verified

                    byte[] bytesZ = BitConverter.GetBytes(objRequest.Z_Nr);
                    Array.Reverse(bytesZ);
                    Buffer.BlockCopy(bytesZ, 0, documentNumberInFiscalDay, 2, 2);
                    Buffer.BlockCopy(documentNumberInFiscalDay, 0, bytes, position, 4);
                    position += 4;
                }

                // The stamp fills bytes 21 to 26: 4 bytes of date_Time, then 2 of timeZone, built
                // in its own array.
                byte[] documentDateTime = new byte[6];
                byte[] bytesdate = BitConverter.GetBytes(objRequest.date_Time);
                Array.Reverse(bytesdate);
                Buffer.BlockCopy(bytesdate, 0, documentDateTime, 0, 4);
                byte[] bytestimeZone = BitConverter.GetBytes(objRequest.timeZone);
                Array.Reverse(bytestimeZone);
                Buffer.BlockCopy(bytestimeZone, 0, documentDateTime, 4, 2);
                Buffer.BlockCopy(documentDateTime, 0, bytes, position, 6); //verified

                position += 6;

                // The tax amount fills bytes 27 to 30.
                byte[] bytestotalSalesTaxAmount = BitConverter.GetBytes(objRequest.totalSalesTaxAmount);
                Array.Reverse(bytestotalSalesTaxAmount);
                Buffer.BlockCopy(bytestotalSalesTaxAmount, 0, bytes, position, 4); //verified
                position += 4;

                // The sales amount fills bytes 31 to 34.
                byte[] bytestotalSalesAmount = BitConverter.GetBytes(objRequest.totalSalesAmount);
                Array.Reverse(bytestotalSalesAmount);

                Buffer.BlockCopy(bytestotalSalesAmount, 0, bytes, position, 4); //verified
                position += 4;


                // The payout amount fills bytes 35 to 38, and the hash then fills bytes 39 to 70,
                // the end of the body.
                byte[] bytestotalPayoutAmount = BitConverter.GetBytes(objRequest.totalPayoutAmount);
                Array.Reverse(bytestotalPayoutAmount);
                Buffer.BlockCopy(bytestotalPayoutAmount, 0, bytes, position, 4); //verified
                position += 4;

                // The hash string is converted to bytes, and exactly 32 of them are copied. A
                // shorter result makes BlockCopy throw, and that surfaces as
                // EF_CRYPTO_ERROR_NOT_HANDLED.
                byte[] bytesdocumentHash = objRequest.documentHash.SHAStringToByteArray();
                // SHAStringToByteArray is an extension on the hash string, and any bytes past the
                // first 32 are not sent.
                Buffer.BlockCopy(bytesdocumentHash, 0, bytes, position, 32);

                position += 32;

                // Class byte 0x71 is used only by this signing command. The other groups here use
                // 0x70 to 0x76 and 0x85.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x71, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SignDoc, 0x00, 0x00, bytes, 590);
                // The reply length asked for is 590, which is the 582 bytes parsed below plus 8.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                // No error check runs before the reply is parsed here, unlike in the reader
                // methods.
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                ApSignDocumentResponseO response = new ApSignDocumentResponseO();

                int Position = 0x00;
                // The reply is parsed only when data came back. Otherwise the arrays stay as the
                // response object created them, and only errorCode and status change.
                if (decoded.LaData != null)
                {
                    // The reply layout is: info block (256), signature (256), short signature
                    // (16), code (16), date-time (4+2), Liko_KV_sk (4), Liko_Z_sk (4), Liko_NF_sk
                    // (4), and SM_CRT_ID (20).
                    for (int i = 0; i < 256; i++)
                    {
                        // The info block is reply bytes 0 to 255.
                        response.documentInfoBlockCrypto[i] = decoded.LaData[Position + i];
                    }
                    Position += 256;

                    for (int i = 0; i < 256; i++)
                    {
                        // The signature is reply bytes 256 to 511.
                        response.documentSignature[i] = decoded.LaData[Position + i];
                    }
                    Position += 256;

                    // The short signature starts at 512 and the code at 528, each 16 bytes decoded
                    // as UTF-8 without trimming.
                    response.documentShortSignature = Encoding.UTF8.GetString(decoded.LaData, Position, 16);
                    Position += 16;

                    response.documentCode = Encoding.UTF8.GetString(decoded.LaData, Position, 16);
                    Position += 16;

                    // The date-time sits at 544 and the zone at 548.
                    response.date_Time = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                    Position += 4;
                    response.timeZone = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt16(decoded.LaData, Position));
                    Position += 2;

                    // The three counters sit at 550, 554 and 558.
                    response.Liko_KV_sk = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                    Position += 4;

                    response.Liko_Z_sk = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                    Position += 4;



                    response.Liko_NF_sk = EFUtilities.EFUtilities.ReverseBytes(BitConverter.ToUInt32(decoded.LaData, Position));
                    Position += 4;

                    for (int i = 0; i < 20; i++)
                    {
                        // SM_CRT_ID is reply bytes 562 to 581. A shorter non-null LaData throws in
                        // one of these reads, so a partial parse is never returned.
                        response.SM_CRT_ID[i] = decoded.LaData[Position + i];
                    }

                }
                // The check runs only after the parse. If it throws, the parsed values are
                // discarded and the error JSON is returned instead.
                response.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                response.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(response);
                EFLogger.log.Info("SMSignDoc() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSignDoc error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSignDoc error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Sends a VMI Crypto to the crypto module for decryption and signature validation.
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string SMSendCryptoFromVMI(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMSendCryptoFromVMI({0})", requestJson);
                // The request is parsed before the port check, so bad JSON or bad Base64 fails
                // without traffic on the port.
                VMICrytpoToSMSendRequestO requestobj = JsonConvert.DeserializeObject<VMICrytpoToSMSendRequestO>(requestJson);

                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                int position = 0x00;
                // 518 bytes: date-time (6), cryptogram (256), signature (256).
                byte[] bytes = new byte[518];

                byte[] bytesDate_Time = new byte[6];

                // The stamp goes to bytes 0 to 5, reversed as in the certificate senders.
                byte[] bytesDate = BitConverter.GetBytes(requestobj.date_Time);
                Array.Reverse(bytesDate);
                Buffer.BlockCopy(bytesDate, 0, bytesDate_Time, position, 4);
                position += 4;

                byte[] bytesTime = BitConverter.GetBytes(requestobj.timeZone);
                Array.Reverse(bytesTime);
                Buffer.BlockCopy(bytesTime, 0, bytesDate_Time, position, 2);
                position += 2;

                Buffer.BlockCopy(bytesDate_Time, 0, bytes, 0, position);

                // Both values must be Base64 that decodes to at least 256 bytes. A shorter result
                // makes BlockCopy throw, and any bytes past 256 are not sent.
                var cryptogram = Convert.FromBase64String(requestobj.settingsCryptogram);
                // Both strings are decoded before the body is filled. An invalid Base64 string
                // throws FormatException and returns EF_CRYPTO_ERROR_NOT_HANDLED before anything
                // is sent.
                var signature = Convert.FromBase64String(requestobj.settingsCryptogramSignature);



                // The cryptogram fills bytes 6 to 261.
                Buffer.BlockCopy(cryptogram, 0, bytes, position, 256);
                position += 256;
                // The signature fills bytes 262 to 517 and ends the 518-byte body.
                Buffer.BlockCopy(signature, 0, bytes, position, 256);
                position += 256;

                // This uses class 0x72, as the settings request does, with a reply length of 8, so
                // only the result comes back.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x72, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SendToDecryptVMISettings, 0x00, 0x00, bytes, 8);
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // Only errorCode and status are set on the response.
                VMICrytpoToSMSendResponseO response = new VMICrytpoToSMSendResponseO();
                response.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                response.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(response);
                EFLogger.log.Info("SMSendCryptoFromVMI() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSendCryptoFromVMI error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSendCryptoFromVMI error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Sets hardware and software numbers of the crypto module.
        /// </summary>
        /// <param name="requestJson"></param>
        internal static string SMSetHardwareSoftware(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMSetHardwareSoftware({0})", requestJson);

                // The request is parsed before the port check, as in SMSetIDs.
                SMSetSoftwareHardwareRequestO objRequest = JsonConvert.DeserializeObject<SMSetSoftwareHardwareRequestO>(requestJson);
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Two 4-byte big-endian numbers fill the first 8 bytes of the 12-byte buffer, and
                // the remaining 4 bytes are sent as zeros.
                byte[] bytes = new byte[12];
                int position = 0x00;
                // The hardware number fills bytes 0 to 3.
                byte[] bytesKodas = BitConverter.GetBytes(objRequest.securityModuleHardware);
                Array.Reverse(bytesKodas);
                Buffer.BlockCopy(bytesKodas, 0, bytes, position, 4);
                position += 4;

                // The software number fills bytes 4 to 7. The offset is not advanced because
                // nothing else is written.
                byte[] bytessecurityModuleSoftware = BitConverter.GetBytes(objRequest.securityModuleSoftware);
                Array.Reverse(bytessecurityModuleSoftware);
                Buffer.BlockCopy(bytessecurityModuleSoftware, 0, bytes, position, 4);

                // This is class 0x73 with the 12-byte body and a status-only reply.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x73, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SetSMHardwareDataManual, 0x00, 0x00, bytes, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                SetSMIDResponseO response = new SetSMIDResponseO();
                response.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                response.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(response);
                EFLogger.log.Info("SMSetHardwareSoftware() RC={0}", jsonR);
                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMSetHardwareSoftware error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMSetHardwareSoftware error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Resets COM port speed from crypto module to touch terminal.
        /// </summary>
        /// <returns></returns>
        internal static int SMReset()
        {
            // The return value is the module's status-word result, or an error code, rather than
            // JSON.
            try
            {
                int response = 0x90;

                EFLogger.log.Info("SMReset()");

                // The port is closed and rebuilt from the settings DB before anything is sent, so
                // the reset always starts at the stored port number, speed, and timeout.
                EFCryptoCommunicationLib.cryptoSerialPort.Close();

                // The port is set to eight data bits, no parity, one stop bit and no handshake.
                EFCryptoCommunicationLib.cryptoSerialPort.Parity = Parity.None;
                EFCryptoCommunicationLib.cryptoSerialPort.DataBits = 8;
                EFCryptoCommunicationLib.cryptoSerialPort.StopBits = StopBits.One;
                EFCryptoCommunicationLib.cryptoSerialPort.Handshake = Handshake.None;
                // The read buffer is set large so that big replies are not cut off at the default
                // buffer size.
                EFCryptoCommunicationLib.cryptoSerialPort.ReadBufferSize = 20960000;
                // RTS and DTR are both held low.
                EFCryptoCommunicationLib.cryptoSerialPort.RtsEnable = false;
                EFCryptoCommunicationLib.cryptoSerialPort.DtrEnable = false;

                // The shared settings object is replaced by a fresh DB read before any value is
                // taken from it.
                EFCryptoDB.EFCryptoDBLib.efCryptoCOMSettings = EFCryptoDB.EFCryptoDBLib.EFCryptoCOMSettingsDBRead();

                // SerialPort.ReadTimeout is in milliseconds, so the stored timeout is used as a
                // millisecond count.
                EFCryptoCommunicationLib.cryptoSerialPort.ReadTimeout = EFCryptoDB.EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMTimeout;
                // The port name is built from the stored number. For example, a stored 3
                // gives COM3 (/dev/ttyS2 on Unix).
                EFCryptoCommunicationLib.cryptoSerialPort.PortName = EFCryptoSerialPort.PortNameOf(EFCryptoDB.EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMPort);
                // The baud rate comes from the DB, which SMChangeSpeed updates only after the
                // module accepts a change.
                EFCryptoCommunicationLib.cryptoSerialPort.BaudRate = EFCryptoDB.EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMBaudRate;

                // The shared field points at EFCryptoSerialPort.Instance before Open, so the port
                // opened here is the one every later command uses.
                EFCryptoCommunicationLib.cryptoSerialPort = EFCryptoSerialPort.Instance;
                EFCryptoCommunicationLib.cryptoSerialPort.Open();

                // The port is checked again after Open. A throw here ends in a catch, and that
                // code is returned as an int.
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // The reset is the single raw byte 0x06, sent without the usual request framing.
                byte[] SendCommand = new byte[1];
                SendCommand[0] = 0x06;

                // The single reset byte goes through the same exchange and decoder as the framed
                // commands.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // The int returned by the error check is what the method returns on success.
                response = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                // The settings are read again after the reset, so the cached copy matches the DB.
                EFCryptoDB.EFCryptoDBLib.efCryptoCOMSettings = EFCryptoDB.EFCryptoDBLib.EFCryptoCOMSettingsDBRead();

                return response;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMReset error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                // Error paths return the int code directly, with no JSON around it.
                return ex.efCryptoErrorCode;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMReset error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                return (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED;
            }
        }

        /// <summary>
        /// Change COM port speed of crypto module and touch terminal.
        /// </summary>
        /// <param name="speed"></param>
        /// <returns></returns>
        internal static int SMChangeSpeed(ushort speed)
        {
            // The return value is the status-word result on success, or EF_CRYPTO_ERROR_PORT_SPEED
            // when the module refuses the new speed.
            try
            {
                int response = 0x90;

                EFLogger.log.Info("SMChangeSpeed()");
                // The port has to pass the check at the old speed before it is switched.
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // speedBytes holds exactly two bytes because speed is a ushort.
                byte[] speedBytes = BitConverter.GetBytes(speed);
                // The frame starts with 0x44 0x03 0x02, followed by the speed in big-endian order.
                // BitConverter gives the bytes little-endian, so index 1 is the high byte. For
                // example, 9600 = 0x2580 is sent as 25 80. Because the parameter is a ushort,
                // speeds above 65535 can't be sent.
                byte[] SendCommand = { 0x44, 0x03, 0x02, speedBytes[1], speedBytes[0] };

                // The local port is switched to the new speed before the command is sent. The
                // module's reply is therefore read at the new rate.
                EFCryptoCommunicationLib.cryptoSerialPort.Close();
                // BaudRate is changed while the port is closed and takes effect when it is
                // reopened below.
                EFCryptoCommunicationLib.cryptoSerialPort.BaudRate = speed;
                EFCryptoCommunicationLib.cryptoSerialPort = EFCryptoSerialPort.Instance;
                EFCryptoCommunicationLib.cryptoSerialPort.Open();


                // The reply is not passed to the decoder, and only its first byte is examined.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);


                // Only a first reply byte of 0x01 counts as accepted. In that case the new rate is
                // stored in the settings DB, so later resets reopen at this speed.
                if (received[0] == EFCommunicationUtils.ACK)
                {
                    // The cached settings are updated first and then written, so the cache and the
                    // DB hold the same rate.
                    EFCryptoDB.EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMBaudRate = speed;
                    EFCryptoDB.EFCryptoDBLib.EFCryptoCOMSettingsDBUpdate(EFCryptoDB.EFCryptoDBLib.efCryptoCOMSettings);
                }
                else
                {
                    // On refusal, the port goes back to the last stored rate and the method
                    // returns EF_CRYPTO_ERROR_PORT_SPEED instead of a module status.
                    Console.WriteLine(EFCryptoCommunicationLib.cryptoSerialPort.BaudRate);
                    EFCryptoCommunicationLib.cryptoSerialPort.Close();
                    // The fallback rate is the cached value. It still holds the last accepted
                    // speed, because only the accept branch changes it.
                    EFCryptoCommunicationLib.cryptoSerialPort.BaudRate = EFCryptoDB.EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMBaudRate;
                    EFCryptoCommunicationLib.cryptoSerialPort = EFCryptoSerialPort.Instance;
                    EFCryptoCommunicationLib.cryptoSerialPort.Open();
                    return (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_PORT_SPEED;
                }
                // On acceptance this returns 0x90, the value response was given at the start. No
                // status word is decoded from the reply.
                return response;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMChangeSpeed error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                return ex.efCryptoErrorCode;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMChangeSpeed error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                return (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED;
            }
        }

        /// <summary>
        /// Returns the date and status of the crypto module.
        /// </summary>
        /// <returns></returns>
        internal static string SMGetStatus()
        {
            // This method returns decoded flags rather than the raw status bits that the other
            // methods include.
            try
            {
                EFLogger.log.Info("SMGetStatus()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This is a status-only request: class 0x70 with a read length of 8.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x70, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_GetStatus, 0x00, 0x00, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                // No separate error check runs before the bits are mapped, so the flags are filled
                // even when SW reports an error.
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);
                // The status word comes from BitConverter.GetBytes, which gives bytes in host
                // order. On little-endian hosts, index 0 is the lowest bit of the lowest byte, so
                // statusBits[n] is bit n of decoded.Status. The mapping below depends on that
                // indexing.
                var statusBits = new BitArray(BitConverter.GetBytes(decoded.Status));

                EFCryptoAPDUObjects.CryptoModuleStatus Status = new EFCryptoAPDUObjects.CryptoModuleStatus();

                // Bits 0 to 15 map one to one onto the flags below, and bits 16 to 27 are not
                // read.
                Status.sm_blokuotas = statusBits[0];
                Status.ai_id = statusBits[1];
                Status.Root_DP_CRT = statusBits[2];
                Status.vmi_CRT = statusBits[3];
                Status.Root_SM_CRT = statusBits[4];
                Status.id = statusBits[5];
                Status.ai_CRT = statusBits[6];
                Status.RSA_raktai = statusBits[7];
                Status.sm_CRT = statusBits[8];
                Status.vmi_nustatymai = statusBits[9];
                Status.AES_raktai = statusBits[10];
                Status.neregistruotas = statusBits[11];
                Status.sm_deaktyvuotas = statusBits[12];
                Status.sm_settings_RQ = statusBits[13];
                Status.Privalomas_Z = statusBits[14];
                Status.Pasirasyta_Z = statusBits[15];

                // Bits 31 down to 28 of the status word form a 4-bit number, with bit 31 as its
                // most significant bit. Four zeros are put in front so the 8-character binary
                // string parses into a byte. For example, bits 31,30,29,28 = 0,1,0,1 give
                // "00000101", so AP_status = 5.
                string apStatusBits = "0000" + Convert.ToInt32(statusBits[31]).ToString() + Convert.ToInt32(statusBits[30]).ToString() + Convert.ToInt32(statusBits[29]).ToString() + Convert.ToInt32(statusBits[28]).ToString();
                // Convert.ToByte with base 2 parses the binary string, so the result lies between
                // 0 and 15.
                Status.AP_status = Convert.ToByte(apStatusBits, 2);

                // Only errorCode is added, and no raw status BitArray is stored in this object.
                Status.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                var jsonR = JsonConvert.SerializeObject(Status);
                EFLogger.log.Info("SMGetStatus() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMGetStatus error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMGetStatus error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Generates RSA keys in the crypto module.
        /// </summary>
        /// <returns></returns>
        internal static string SMGenerateRSAKeys()
        {
            try
            {
                EFLogger.log.Info("SMGenerateRSAKeys()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // The request carries no data and uses a read length of 8, so only the result code
                // and status come back.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_GenerateRSAKeys, 0x00, 0x00, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                // The response gets the same two members as the other status-only commands.
                SMGenerateRSAKeysResponseO response = new SMGenerateRSAKeysResponseO();
                response.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                response.status = new BitArray(BitConverter.GetBytes(decoded.Status));

                var jsonR = JsonConvert.SerializeObject(response);
                EFLogger.log.Info("SMGenerateRSAKeys() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMGenerateRSAKeys error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMGenerateRSAKeys error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Generates AES keys in the crypto module.
        /// </summary>
        /// <param name="requestJson"></param>
        /// <returns></returns>
        internal static string SMGenerateAESKeys(string requestJson)
        {
            try
            {
                EFLogger.log.Info("SMGenerateAESKeys()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // The request is parsed after the port check, unlike SMSetIDs and SMSignDoc.
                GenerateAESKeysRequestO objRequest = JsonConvert.DeserializeObject<GenerateAESKeysRequestO>(requestJson);
                int position = 0x00;

                // The 6-byte body is the date-time stamp only. The reply is expected to be 1032
                // bytes, which is four 256-byte blocks plus 8.
                byte[] bytes = new byte[6];
                // The stamp is built in a helper array and then copied into the 6-byte body.
                byte[] bytesDate_Time = new byte[6];

                byte[] bytesDate = BitConverter.GetBytes(objRequest.date_Time);
                Array.Reverse(bytesDate);
                Buffer.BlockCopy(bytesDate, 0, bytesDate_Time, position, 4);
                position += 4;

                byte[] bytesTime = BitConverter.GetBytes(objRequest.timeZone);
                Array.Reverse(bytesTime);
                Buffer.BlockCopy(bytesTime, 0, bytesDate_Time, position, 2);
                position += 2;

                Buffer.BlockCopy(bytesDate_Time, 0, bytes, 0, position);

                // Class 0x75 is shared with SMGetLastSignedDocData.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequest(0x75, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_GenerateSymmetricKeys, 0x00, 0x00, bytes, 1032);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);
                // The return value is dropped. If the check throws, the copies below are skipped.
                EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);

                SMGenerateAESKeysResponseO response = new SMGenerateAESKeysResponseO();
                int Position = 0x00;

                // The reply holds four consecutive 256-byte blocks: receipt key, its signature,
                // pre-order key, and its signature. All four target arrays must already have 256
                // elements.
                for (int i = 0; i < 256; i++)
                {
                    // The receipt key is reply bytes 0 to 255.
                    response.symmetricKeyReceiptDocuments[i] = decoded.LaData[Position + i];
                }

                Position += 256;
                for (int i = 0; i < 256; i++)
                {
                    // Its signature is reply bytes 256 to 511.
                    response.symmetricKeyReceiptDocumentsSignature[i] = decoded.LaData[Position + i];
                }

                Position += 256;
                for (int i = 0; i < 256; i++)
                {
                    // The pre-order key is reply bytes 512 to 767.
                    response.symmetricKeyFiscalPreOrderDocument[i] = decoded.LaData[Position + i];
                }

                Position += 256;
                for (int i = 0; i < 256; i++)
                {
                    // Its signature is reply bytes 768 to 1023. A reply shorter than 1024 bytes
                    // throws in one of these loops and returns EF_CRYPTO_ERROR_NOT_HANDLED.
                    response.symmetricKeyFiscalPreOrderDocumentSignature[i] = decoded.LaData[Position + i];
                }
                Position += 256;

                // errorCode and status are set only after all four blocks have been copied.
                response.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                response.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(response);
                EFLogger.log.Info("SMGenerateAESKeys() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMGenerateAESKeys error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMGenerateAESKeys error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Updates Root_SM_CA certificate.
        /// </summary>
        /// <returns></returns>
        internal static string SMStart_ROOT_SM_CRT_Update()
        {
            try
            {
                EFLogger.log.Info("SMStart_ROOT_SM_CRT_Update()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Commands with no data and only a status reply ask for 8 bytes.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x76, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SetRootSMCertificateToUpdate, 0x00, 0x00, 8);

                // The reply is decoded only for SW and Status.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMStart_ROOT_SM_CRT_Update() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMStart_ROOT_SM_CRT_Update error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMStart_ROOT_SM_CRT_Update error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }
        /// <summary>
        /// Updates Root_DP_CA certificate.
        /// </summary>
        /// <returns></returns>
        internal static string SMStart_ROOT_DP_CRT_Update()
        {
            try
            {
                EFLogger.log.Info("SMStart_ROOT_DP_CRT_Update()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This is the same status-only 0x76 frame as the root SM update, and only the coda
                // differs.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x76, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SetRootDPCertificateToUpdate, 0x00, 0x00, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);
                // The response is filled the same way as in the other update starters.
                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMStart_ROOT_DP_CRT_Update() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMStart_ROOT_SM_CRT_Update error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMStart_ROOT_DP_CRT_Update error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Updates VMI_CRT certificate.
        /// </summary>
        /// <returns></returns>
        internal static string SMStart_VMI_CRT_Update()
        {
            try
            {
                EFLogger.log.Info("SMStart_VMI_CRT_Update()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This is the status-only 0x76 frame with the VMI coda.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x76, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SetVMICertificateToUpdate, 0x00, 0x00, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMStart_VMI_CRT_Update() RC={0}", jsonR);

                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMStart_VMI_CRT_Update error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMStart_VMI_CRT_Update error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }
        /// <summary>
        /// Updates AI_CA certificate.
        /// </summary>
        /// <returns></returns>
        internal static string SMStart_AI_CRT_Update()
        {
            try
            {
                EFLogger.log.Info("SMStart_AI_CRT_Update()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This is the status-only 0x76 frame with the AI coda.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x76, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SetAICertificateToUpdate, 0x00, 0x00, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMStart_AI_CRT_Update() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMStart_AI_CRT_Update error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMStart_AI_CRT_Update error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Updates SM_CRT certificate.
        /// </summary>
        /// <returns></returns>
        internal static string SMStart_SM_CRT_Update()
        {
            try
            {
                EFLogger.log.Info("SMStart_SM_CRT_Update()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This is the status-only 0x76 frame with the SM coda, the last of the five update
                // starters that share this frame shape.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x76, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SetSMCertificateToUpdate, 0x00, 0x00, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMStart_SM_CRT_Update() RC={0}", jsonR);

                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMStart_SM_CRT_Update error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMStart_SM_CRT_Update error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Suspends or resumes the security module operation.
        /// </summary>
        /// <returns></returns>
        internal static string SMStart_Suspend()
        {
            try
            {
                EFLogger.log.Info("SMStart_Suspend()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // This sends the same command each time, and the module switches between suspended
                // and running. Read the status afterwards to learn which state is now in effect.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x76, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_SuspendToggle, 0x00, 0x00, 8);

                // The reply holds no state field of its own, so only its result code and status
                // are passed on.
                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMStart_Suspend() RC={0}", jsonR);

                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMStart_Suspend error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMStart_Suspend error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Sends a command to deregister the security module.
        /// </summary>
        /// <returns></returns>
        internal static string SMStart_Deregister()
        {
            try
            {
                EFLogger.log.Info("SMStart_Deregister()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();


                // Deregister uses the same status-only 0x76 frame as suspend, with no body.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x76, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_Deregister, 0x00, 0x00, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);

                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMStart_Deregister() RC={0}", jsonR);

                return jsonR;

            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMStart_Deregister error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMStart_Deregister error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }

        /// <summary>
        /// Confirms new symmetric keys.
        /// </summary>
        /// <returns></returns>
        internal static string SMConfirm_AES_Keys()
        {
            try
            {
                EFLogger.log.Info("SMConfirm_AES_Keys()");
                EFCommunicationUtils.CheckEFCryptPortIsOpen();

                // Unlike the 0x76 group, confirming AES keys uses class 0x74, as SMGenerateRSAKeys
                // does.
                byte[] SendCommand = EFCommunicationUtils.FormatEFCryptoSendRequestWithoutData(0x74, (byte)EFCryptoAPDUCoda.EF_CASH_REGISTER_ConfirmSymmetricKeys, 0x00, 0x00, 8);

                var received = EFCommunicationUtils.EFCryptoSendReceive(SendCommand);
                var decoded = EFCommunicationUtils.DecodeEFCryptoResponset(received);



                // Only the result code and status are returned, because no data comes back.
                EmptySMResponseO emptyObj = new EmptySMResponseO();
                emptyObj.errorCode = EFCommunicationUtils.EFCryptoResponseErrorsCheck(decoded.SW);
                emptyObj.status = new BitArray(BitConverter.GetBytes(decoded.Status));


                var jsonR = JsonConvert.SerializeObject(emptyObj);
                EFLogger.log.Info("SMConfirm_AES_Keys() RC={0}", jsonR);

                return jsonR;
            }
            catch (EFCryptoException ex)
            {
                EFLogger.log.Error("SMConfirm_AES_Keys error:{0}, {1}", ex.efCryptoErrorCode, ex.Message);
                string jsonR = "{\"errorCode\":" + ex.efCryptoErrorCode.ToString() + "}";
                return jsonR;
            }
            catch (Exception ex)
            {
                EFLogger.log.Fatal("SMConfirm_AES_Keys error:{0}, {1}", (int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED, ex.Message);
                string jsonR = "{\"errorCode\":" + ((int)EFCryptoPrivateErrors.EF_CRYPTO_ERROR_NOT_HANDLED).ToString() + "}";
                return jsonR;
            }
        }
    }
}
