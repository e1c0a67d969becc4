namespace EFCryptoCommunication
{
    /// <summary>
    /// Container for the request and response shapes exchanged with the security module; the nested
    /// types hold data only and carry no logic.
    /// </summary>
    class EFCryptoAPDUObjects
    {
        public EFCryptoAPDUObjects() { }

         internal class SMSetIDsRequestO
        {
            public uint securityModuleRegistrationNo { get; set; }
            public uint cashRegisterRegistrationNo { get; set; }
            public ulong personCode { get; set; }
        }

        internal class APChangeCompanyCodeRequestO
        {
            public ulong personCode { get; set; }
        }

        internal class APChangePOSDataRequestO
        {
            public ulong mm_kodas { get; set; }
            public uint mm_pav_ilgis { get; set; }
            public string mm_pav { get; set; }
            public uint mm_adr_ilgis { get; set; }
            public string mm_adresas { get; set; }
        }

        /// <summary>
        /// Snapshot of the module's full state: identity, certificate validity windows, AES key
        /// time, remaining document counts, last receipt, fiscal day and non-fiscal document,
        /// running totals, error code and status bits.
        /// </summary>
        internal class SMDataGetResponseO
        {
            //      |=======================KONF INFO=========================|================================LIKE VALIOS GYVAVIMO TRUKME===================================================|====PO================================================================================================================================================================================================================================================|============Statusas===========|
            //      |==========================================SM INFO=========================================||-----------Root SMCRT----------||-----------Root DPCRT-----------||-----------VMI CRT-------------||-------------AI CRT-------------||-------------SM CRT-------------||---------AES---------||=====================================FISKALINES YPATYBES=============================||======LIKO DOK========||======FD======||======DP======||=================FN===================||==========================ATS=========================|
            public string securityModuleSeriesNo { get; set; }// uint32   uint32  uint32   uint32 uint32 uint24|uint32(From)  uint16(TZ) |uint32(To)  uint16(TZ) |uint32(From) uint16(TZ) |uint32(To) uint16(TZ) |uint32(From) uint16(TZ)|uint32(To)  uint16(TZ) |uint32(From) uint16(TZ)|uint32(To) uint16(TZ) |uint32(From) uint16(TZ)|uint32(To) uint16(TZ) |uint32 |uint16   |uint20(S/N) uint16(ID) |uint32(CRT) uint16(TZ)|uint20(EKP) uint256(PKP) |uint20(PC) uint256(A0)| uint256(SKD) uint32(CRT) uint16(TZ) |uint24| uint32 |uint16|uint32(CRT) uint16(TZ)|| uint24|
            public uint securityModuleHardwareVersionID { get; set; }
            public uint securityModuleSoftwareVersionID { get; set; }
            public string securityModuleIdentificationNo { get; set; }
            public uint securityModuleRegistrationNo { get; set; }
            public uint cashRegisterRegistrationNo { get; set; }
            public ulong personCode { get; set; }
            /// <summary>
            /// Each certificate validity bound is a uint32 Unix time paired with a uint16 time
            /// zone, matching the uint32(From) uint16(TZ) pairs in the diagram.
            /// </summary>
            public uint RootSmCRT_From_Unix { get; set; }
            public ushort RootSmCRT_From_TimeZone { get; set; }
            public uint RootSmCRT_To_Unix { get; set; }
            public ushort RootSmCRT_To_TimeZone { get; set; }
            public uint RootDpCRT_From_Unix { get; set; }
            public ushort RootDpCRT_From_TimeZone { get; set; }
            public uint RootDpCRT_To_Unix { get; set; }
            public ushort RootDpCRT_To_TimeZone { get; set; }
            public uint VmiCRT_From_Unix { get; set; }
            public ushort VmiCRT_From_TimeZone { get; set; }
            public uint VmiCRT_To_Unix { get; set; }
            public ushort VmiCRT_To_TimeZone { get; set; }
            public uint AICRT_From_Unix { get; set; }
            public ushort AICRT_From_TimeZone { get; set; }
            public uint AICRT_To_Unix { get; set; }
            public ushort AICRT_To_TimeZone { get; set; }
            public uint SM_CRT_From_Unix { get; set; }
            public ushort SM_CRT_From_TimeZone { get; set; }
            public uint SM_CRT_To_Unix { get; set; }
            public ushort SM_CRT_To_TimeZone { get; set; }
            /// <summary>
            /// Time the AES keys were set, stored as the same Unix time plus time zone pair.
            /// </summary>
            public uint AES_laikas_Unix { get; set; }
            public ushort AES_laikas_TimeZone { get; set; }
            /// <summary>
            /// Document counters are uint; fields that are uint24 on the wire can only hold values
            /// up to 16777215.
            /// </summary>
            public uint receiptQuantity { get; set; }
            public uint fiscalDayQuantity { get; set; }
            public uint nonFiscalDocumentQuantity { get; set; }
            public uint receiptDocumentNumber { get; set; }
            public uint receiptNumberInFiscalDay { get; set; }
            public uint receiptDateTime_Unix { get; set; }
            public ushort receiptDateTime_TimeZone { get; set; }
            public uint receiptTotalSalesTaxAmount { get; set; }
            public uint receiptTotalSalesAmount { get; set; }
            public uint receiptTotalPayoutAmount { get; set; }
            public uint fiscalDayDocumentNumber { get; set; }
            public uint fiscalDayNumber { get; set; }
            public uint fiscalDayDateTime_Unix { get; set; }
            public ushort fiscalDayDateTime_TimeZone { get; set; }
            public uint fiscalDayTotalSalesTaxAmount { get; set; }
            public uint fiscalDayTotalSalesAmount { get; set; }
            public uint fiscalDayTotalPayoutAmount { get; set; }
            public uint nonFiscalDocumentNumber { get; set; }
            public uint nonFiscalDocumentNumberInFiscalDay { get; set; }
            public uint nonFiscalDocumentDateTime_Unix { get; set; }
            public ushort nonFiscalDocumentDateTime_TimeZone { get; set; }
            public uint TotalSalesTaxAmount { get; set; }
            public uint TotalSalesAmount { get; set; }
            public uint TotalPayoutAmount { get; set; }
            /// <summary>
            /// Grand totals use ulong, wider than the uint per-document and per-day sums, so they
            /// can keep accumulating past the uint32 range.
            /// </summary>
            public ulong gtSalesTaxAmount { get; set; }
            public ulong gtSales { get; set; }
            public ulong gtBuying { get; set; }
            public int errorCode { get; set; }
            /// <summary>
            /// Status flags as received; CryptoModuleStatus names the meaning of each bit position.
            /// </summary>
            public System.Collections.BitArray status { get; set; }
            /// <summary>
            /// The byte array lengths follow the layout: 6 bytes for a uint32 time plus a uint16
            /// zone, 20 bytes for a certificate ID and 32 bytes for a hash. They are preallocated,
            /// so they are never null unless replaced.
            /// </summary>
            public byte[] RootSmCRT_From { get; set; } = new byte[6];
            public byte[] RootSmCRT_To { get; set; } = new byte[6];
            public byte[] RootSmCRT_ID { get; set; } = new byte[20];
            public byte[] RootDpCRT_From { get; set; } = new byte[6];
            public byte[] RootDpCRT_To { get; set; } = new byte[6];
            public byte[] RootDpCRT_ID { get; set; } = new byte[20];
            public byte[] VmiCRT_From { get; set; } = new byte[6];
            public byte[] VmiCRT_To { get; set; } = new byte[6];
            public byte[] VmiCRT_ID { get; set; } = new byte[20];
            public byte[] AICRT_From { get; set; } = new byte[6];
            public byte[] AICRT_To { get; set; } = new byte[6];
            public byte[] AICRT_ID { get; set; } = new byte[20];
            public byte[] SM_CRT_From { get; set; } = new byte[6];
            public byte[] SM_CRT_To { get; set; } = new byte[6];
            public byte[] SM_CRT_ID { get; set; } = new byte[20];
            public byte[] AES_laikas { get; set; } = new byte[6];
            public byte[] receiptDateTime { get; set; } = new byte[6];
            public byte[] receiptHash { get; set; } = new byte[32];
            public byte[] fiscalDayDateTime { get; set; } = new byte[6];
            public byte[] fiscalDayHash { get; set; } = new byte[32];
            public byte[] nonFiscalDocumentDateTime { get; set; } = new byte[6];
            public byte[] nonFiscalDocumentHash { get; set; } = new byte[32];
        }


        /// <summary>
        /// Offline limits still left before the module needs contact: a time limit and the
        /// remaining document counts for each kind.
        /// </summary>
        internal class OffLineParamsGetResponseO
        {
            public uint date_Time_left { get; set; } // uint32 //left
            public ushort timeZone_left { get; set; } //u16 //left
            /// <summary>
            /// Remaining counts are u24 on the wire, so they range from 0 to 16777215.
            /// </summary>
            public uint Liko_KV_sk { get; set; } // u24 //left
            public uint Liko_Z_sk { get; set; } // u24 //left
            public uint Liko_Nf_sk { get; set; } // u24 //left
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }

        }

        internal class SetSMIDResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        internal class SetPOSDataResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        internal class ChangePOSDataResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        /// <summary>
        /// The certificate request types carry a path to the certificate file plus the time and
        /// zone at which it is sent. Here the zone is a signed short, while the response types use
        /// ushort.
        /// </summary>
        internal class PublicKeySendRequestO
        {
            public string sertPath { get; set; }
            public uint date_Time { get; set; }
            public short timeZone { get; set; }
        }

        internal class SendSMCertificateRequestO
        {
            public string sertPath { get; set; }
            public uint date_Time { get; set; }
            public short timeZone { get; set; }
        }

        internal class GenerateAESKeysRequestO
        {
            public uint date_Time { get; set; }
            public short timeZone { get; set; }
        }

        internal class SendPartnerCertificateRequestO
        {
            public string sertPath { get; set; }
            public uint date_Time { get; set; }
            public short timeZone { get; set; }
        }

        internal class SMGetCertificateResponseO
        {
            public string strSertUzkl { get; set; }
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        /// <summary>
        /// Unlike the path-based requests, this one carries the certificate bytes themselves.
        /// </summary>
        internal class SMCertificateSendRequestO
        {
            public byte[] strSert { get; set; }
        }

        internal class EmptySMResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        internal class SMSendPublicCertificateResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        internal class SMSendSMCertificateResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        internal class SMGenerateRSAKeysResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        /// <summary>
        /// The four 256-byte buffers hold the AES keys for receipt and pre-order documents, each
        /// with its signature.
        /// </summary>
        internal class SMGenerateAESKeysResponseO
        {
            public System.Collections.BitArray status { get; set; }
            public int errorCode { get; set; }
            public byte[] symmetricKeyReceiptDocuments { get; set; } = new byte[256];
            public byte[] symmetricKeyReceiptDocumentsSignature { get; set; } = new byte[256];
            public byte[] symmetricKeyFiscalPreOrderDocument { get; set; } = new byte[256];
            public byte[] symmetricKeyFiscalPreOrderDocumentSignature { get; set; } = new byte[256];
        }

        /// <summary>
        /// Settings cryptogram and its signature are passed as strings, while the matching response
        /// returns them as fixed 256-byte arrays.
        /// </summary>
        internal class VMICrytpoToSMSendRequestO
        {
            public string settingsCryptogram { get; set; }
            public string settingsCryptogramSignature { get; set; }
            public uint date_Time { get; set; }
            public short timeZone { get; set; }
        }

        internal class VMICrytpoToSMSendResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }

        internal class SMCrytpoToVMISendResponseO
        {
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
            public byte[] settings { get; set; } = new byte[256];
            public byte[] settingsSignature { get; set; } = new byte[256];
        }


        /// <summary>
        /// Input for signing one document; the comments give each field's wire width, so values
        /// must fit, for example documentType below 16777216 and Z_Nr below 65536.
        /// </summary>
        internal class ApSignDocumentRequestO
        {
            public uint cashRegisterRegistrationNo { get; set; }
            public ulong personCode { get; set; }
            public uint documentType { get; set; } // Dok_tipas -> u24
            public uint documentNumber { get; set; } // Dok_Nr -> u32
            public ushort Z_Nr { get; set; } // Z -> u16
            public uint date_Time { get; set; }
            public short timeZone { get; set; }
            /// <summary>
            /// Defaults to 0 when the caller does not set it.
            /// </summary>
            public ushort Dok_pam_Nr { get; set; } = 0; // -> u16, uzkl
            public uint totalSalesTaxAmount { get; set; }// SUM_PVM -> u32, uzkl
            public uint totalSalesAmount { get; set; } // SUM -> u32, uzkl
            public uint totalPayoutAmount { get; set; } // isSu -> u32, uzkl
            /// <summary>
            /// Hash is sent as a hex string of a 256-bit value, so it should be 64 hex characters.
            /// </summary>
            public string documentHash { get; set; } // Hash -> huint256
        }

        /// <summary>
        /// The short signature and document code are hex strings of 48-bit values, 12 hex
        /// characters each; the remaining counts show how much offline capacity is left after this
        /// signing.
        /// </summary>
        internal class ApSignDocumentResponseO
        {
            public string documentShortSignature { get; set; } // huint48
            public string documentCode { get; set; } // huint48
            public byte[] documentInfoBlockCrypto { get; set; } = new byte[256];
            public byte[] documentSignature { get; set; } = new byte[256];
            public byte[] SM_CRT_ID { get; set; } = new byte[20];
            public uint date_Time { get; set; } // uint32
            public ushort timeZone { get; set; } // u16
            public uint Liko_KV_sk { get; set; } // u24
            public uint Liko_Z_sk { get; set; } // u24
            public uint Liko_NF_sk { get; set; } // u24
            public System.Collections.BitArray status { get; set; }
            public int errorCode { get; set; }
        }

        /// <summary>
        /// The first group of fields repeats what the module stored for the last signed document.
        /// The *_left fields describe current remaining limits and are filled only by reading
        /// commands.
        /// </summary>
        internal class LastAPSignedDocResponseO
        {
            public uint documentType { get; set; } // Dok_tipas -> u24
            public uint documentNumber { get; set; } // Dok_Nr -> u32
            public uint documentNumberInFiscalDay { get; set; } // Dok_Nr_DV -> u32
            public uint date_Time { get; set; } // Laikas
            public ushort timeZone { get; set; } // ZoneL
            public uint totalSalesTaxAmount { get; set; }// SUM_PVM -> u32, uzkl
            public uint totalSalesAmount { get; set; } // SUM -> u32, uzkl
            public uint totalPayoutAmount { get; set; } // isSu -> u32, uzkl
            public string documentShortSignature { get; set; } // Short_Sig -> huint48
            public string documentCode { get; set; } // Kodas -> huint48
            public uint date_Time_left { get; set; } // Only for reading commands, not stored in card //left
            public ushort timeZone_left { get; set; } // Only for reading commands, not stored in card //left
            public uint Liko_KV_sk { get; set; } //Only for reading commands, not stored in card //left -> u24
            public uint Liko_Z_sk { get; set; } //Only for reading commands, not stored in card //left -> u24
            public uint Liko_NF_sk { get; set; } //Only for reading commands, not stored in card //left -> u24
            public int errorCode { get; set; }
            public byte[] documentHash { get; set; } = new byte[32]; // huint256
            public byte[] documentInfoBlockCrypto { get; set; } = new byte[256];
            public byte[] documentSignature { get; set; } = new byte[256];
            public byte[] SM_CRT_ID { get; set; } = new byte[20]; // uint160
            public System.Collections.BitArray status { get; set; }
        }

        /// <summary>
        /// Decoded form of the status bit array, one field per bit in the order given by the
        /// comments; AP_status and errorCode are set separately from those bits.
        /// </summary>
        internal class CryptoModuleStatus
        {
            public bool sm_blokuotas;  // bit 0 - 0 - Saugos modulis aktyvus 1 - Saugos modulis blokuotas (gresmes susisieti ). 
            public bool ai_id;   // bit 1 - 1 - turi skaitytis norint gauti AI duomenis(AI CRT,AI vieša dalis).
            public bool Root_DP_CRT; // bit 2 - DP šakninis sertifikatas
            public bool vmi_CRT; // bit 3 - VMI CRT
            public bool Root_SM_CRT; // bit 4 - 0 - Tinkamas DP sertifikatas 1 - Privalomas DP šakninio sertifikato nustatymas (skaitantis privalo turėti galimybę nustatyti DP šakninio sertifikato duomenis)
            public bool id;   // bit 5
            public bool ai_CRT;  // bit 6 - 0 - Tinkamas AI sertifikatas 1 - Privalomas AI šakninio sertifikato nustatymus (skaitantis privalo turėti galimybęnustatyti DP šakninio sertifikato duomenis)
            public bool RSA_raktai; // bit 7 - 0 - Yra RSA saugos modulio raktai 1 - privalomas RSA rakt🇧rta nustatymas (skaitantis privalo turėti galimyb🇧 nustatyti RSA raktus)
            public bool sm_CRT;  // bit 8 - 0 - tinkamas(esamuose nustatymuose) saugos modulioCRT 1 - Privalomas DP sertifikato nustatymas(skaitantis privalo tureti galimybe nustatyti DP kompanijo sertifikatą i saugos modulio CRT1
            public bool vmi_nustatymai; //bit 9 - 0 - nustatymai suvesti j saugos moduli ir yra tinkami rasymui I saugos moduli 1 - privalomas vmimb nustatymu nuskaitymas ir ivedimas j saugos modulį, taip pat gali buti ir pakeistos komopanijos duomenys
            public bool AES_raktai; //bit 10 - 0-   AE_{1,} AES raktai sugeneruoti 1 - Privalomas AES raktu generavimas
            public bool neregistruotas;//bit 11 - 0 - Saugos modulis u🇧s registruotas 1- Saugos modulis neregistruotas kasos aparate
            public bool sm_deaktyvuotas;//bit 12 - 0 - Saugos modulis registruotas3 1 - atjugus(atjungta)
            public bool sm_settings_RQ; //bit 13 - 0 - tinkami opecracine. sisteems is OC sifojimui 1 - privalomas opcracines sistenmos nustatymu nuskaitymas
            public bool Privalomas_Z; //bit 14 -0 - suformuoti "13" tipo dokumentai, kurie nėra apmokestinti atvežyti į saugos modulį. 1 - suformuoti nepasirašyti Z ataskaitos
            public bool Pasirasyta_Z; //Saugos modulyje suformuotos Z ataskaitos pasirašytos
            public byte AP_status; // KASOS aparato statusas
            public int errorCode = 0;
        }

        internal class SMSetSoftwareHardwareRequestO
        {
            public uint securityModuleSoftware { get; set; }
            public uint securityModuleHardware { get; set; }
        }

        /// <summary>
        /// The comments give the wire widths: the hardware code is uint24 and the software code is
        /// uint16.
        /// </summary>
        internal class SMHardwareDataGetResponseO
        {
            public uint securityModuleHardwarCode { get; set; } // Saugos modulio spausdintuvo hardware kodas spausdintuvas uint24
            public ushort securityModuleSoftwareCode { get; set; } // Saugos modulio spausdintuvo software kodas uint16
            public string securityModuleSeriesNo { get; set; } //  Saugos modulio spausdintuvo serijinių numerių gr.reikšmė uint32
            public uint securityModuleHardwareVersionID { get; set; } // Saugos modulio spausdintuvo hardware id, dabartiniai - vienas uint32
            public uint securityModuleSoftwareVersionID { get; set; } // Saugos modulio spausdintuvo software id, dabartiniai - vienas  uint32
            public int errorCode { get; set; }
            public System.Collections.BitArray status { get; set; }
        }
    }
}
