// Stands in for the security module device (the cash register's crypto module) at the other end
// of the serial line. Joined to a pty by socat (run-socat.sh), it speaks the link contract of
// EFCommunicationUtils on its standard input and output:
//   request  44 01 LL LL APDU CRC16(APDU)   APDU = CLA INS P1 P2 Lc(2) data Le(2)
//   reply    01 BB BB body CRC16(body)      body = data Status(4) SW1 SW2, or 15 (NAK) alone
//   reset    06                 -> ACK reply frame
//   speed    44 03 02 SS SS      -> ACK reply frame for a usual serial rate, else NAK
// All numbers big-endian; CRC-16/ARC (poly 0xA001 reflected, init 0), high byte first.
// Every reply is computed from what the module holds and is sent, in the byte layouts that
// EFCryptoCommands parses. Module state lives for the run of the process.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var input = Console.OpenStandardInput();
var output = Console.OpenStandardOutput();
var module = new SecurityModule();
int[] usualRates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600 };
try
{
    while (true)
    {
        int lead = input.ReadByte();
        if (lead < 0) break;
        byte[] reply = { 0x15 };
        if (lead == 0x06)
            reply = Link.Frame(module.Reply(Array.Empty<byte>(), SecurityModule.OK));
        else if (lead == 0x44)
        {
            int kind = input.ReadByte();
            if (kind == 0x01)
            {
                var apdu = Link.Read(input, Link.U16(Link.Read(input, 2), 0));
                if (Link.U16(Link.Read(input, 2), 0) == Link.Crc16(apdu))
                    reply = Link.Frame(module.Handle(apdu));
            }
            else if (kind == 0x03)
            {
                var speed = Link.Read(input, 3);
                if (speed[0] == 0x02 && usualRates.Contains(Link.U16(speed, 1)))
                    reply = Link.Frame(module.Reply(Array.Empty<byte>(), SecurityModule.OK));
            }
        }
        output.Write(reply);
        output.Flush();
    }
}
catch (EndOfStreamException) { }

static class Link
{
    public static ushort U16(byte[] b, int o) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(o));
    public static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
    public static ulong U64(byte[] b, int o) => BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(o));

    public static byte[] Read(Stream s, int n)
    {
        var b = new byte[n];
        s.ReadExactly(b);
        return b;
    }

    public static ushort Crc16(byte[] data)
    {
        ushort crc = 0;
        foreach (var b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    public static byte[] Frame(byte[] body) =>
        new W().U8(0x01).U16((uint)body.Length).B(body, body.Length).U16(Crc16(body)).A;
}

/// <summary>Big-endian reply writer; fixed-width fields are cut or filled to their width.</summary>
sealed class W
{
    readonly MemoryStream m = new();
    public byte[] A => m.ToArray();
    public W U8(uint v) { m.WriteByte((byte)v); return this; }
    public W U16(uint v) => U8(v >> 8).U8(v);
    public W U32(uint v) => U16(v >> 16).U16(v & 0xFFFF);
    public W U64(ulong v) => U32((uint)(v >> 32)).U32((uint)v);
    public W B(byte[] b, int n)
    {
        var x = new byte[n];
        if (b != null) Array.Copy(b, x, Math.Min(n, b.Length));
        m.Write(x);
        return this;
    }
    public W T(string s, int n) => B(Encoding.UTF8.GetBytes((s ?? "").PadRight(n)), n);
}

/// <summary>A certificate the module holds: its zone as sent, and whether an update was started.</summary>
sealed class Crt
{
    public X509Certificate2 C;
    public ushort Tz;
    public bool Update;
    public bool Required => C == null || Update;
    public byte[] Id => C?.GetCertHash();
    static uint Unix(DateTime t) => (uint)new DateTimeOffset(t).ToUnixTimeSeconds();
    public W To(W w) => C == null ? w.B(null, 32) : w.U32(Unix(C.NotBefore)).U16(Tz).U32(Unix(C.NotAfter)).U16(Tz).B(Id, 20);
}

/// <summary>A signed document as the module keeps it.</summary>
sealed class Doc
{
    public byte Type;
    public uint Number, InDay, Time, Tax, Sales, Payout;
    public ushort Tz;
    public byte[] Hash, Info, Sig;
    public string Short, Code;
}

sealed class SWException(ushort sw) : Exception { public ushort SW = sw; }

sealed class SecurityModule
{
    public const ushort OK = 0x9000;
    const ushort WrongState = 0x6985, BadData = 0x6A80, BadSignature = 0x6982, BadLength = 0x6700,
        BadIns = 0x6D00, BadCla = 0x6E00;
    // Device constants, set at manufacture.
    const string Series = "EFSM-STANDIN-000001";
    const byte HardwareCode = 0x01;
    const ushort SoftwareCode = 0x0100;
    // Offline limits granted at each contact with VMI (AES keys confirmed, VMI settings taken).
    const uint OfflineSeconds = 30 * 86400, OfflineReceipts = 5000, OfflineZ = 31, OfflineNonFiscal = 5000;
    // CLA of each INS 0x01..0x1E, as EFCryptoCommands sends them.
    static readonly byte[] Cla = { 0, 0x70, 0x70, 0x70, 0x70, 0x75, 0x71, 0x72, 0x72, 0x73, 0x73, 0x73,
        0x74, 0x74, 0x74, 0x74, 0x74, 0x74, 0x74, 0x74, 0x74, 0x75, 0x76, 0x76, 0x76, 0x76, 0x76, 0x76, 0x76, 0x76, 0x85 };

    readonly Crt rootSm = new(), rootDp = new(), vmi = new(), ai = new(), sm = new();
    readonly Crt[] slots;
    bool ids, deregistered, suspended, vmiSettings, settingsRq = true, zDue, zSigned;
    uint smRegNo, crRegNo, hwVersion, swVersion;
    ulong personCode, posCode;
    string aiId, posName, posAddress;
    RSA key;
    byte[] aesReceipt, aesPreOrder, newReceipt, newPreOrder;
    uint aesTime, newTime, limitTime, leftKv, leftZ, leftNf, receipts, zReports, nonFiscal, totTax, totSales, totPayout;
    ushort aesTz, newTz, limitTz;
    ulong gtTax, gtSales, gtPayout;
    Doc last, lastReceipt = new(), lastZ = new(), lastNf = new();

    public SecurityModule() => slots = new[] { rootSm, rootDp, vmi, ai, sm };

    /// <summary>Status bits at the positions SMGetStatus reads (1 = that step is still required).</summary>
    uint Status()
    {
        bool[] bits = { suspended, aiId == null, rootDp.Required, vmi.Required, rootSm.Required, !ids, ai.Required,
            key == null, sm.Required, !vmiSettings, aesReceipt == null, !ids || deregistered, deregistered, settingsRq, zDue, zSigned };
        uint s = 0;
        for (int i = 0; i < bits.Length; i++)
            if (bits[i]) s |= 1u << i;
        return s;
    }

    public byte[] Reply(byte[] data, ushort sw) => new W().B(data, data.Length).U32(Status()).U16(sw).A;

    public byte[] Handle(byte[] a)
    {
        if (a.Length < 8 || Link.U16(a, 4) + 8 != a.Length) return Reply(Array.Empty<byte>(), BadLength);
        byte ins = a[1];
        if (ins == 0 || ins >= Cla.Length) return Reply(Array.Empty<byte>(), BadIns);
        if (a[0] != Cla[ins]) return Reply(Array.Empty<byte>(), BadCla);
        var d = a[6..^2];
        try
        {
            var data = Run(ins, d);
            return data.Length + 8 > Link.U16(a, a.Length - 2) ? Reply(Array.Empty<byte>(), BadLength) : Reply(data, OK);
        }
        catch (SWException e) { return Reply(Array.Empty<byte>(), e.SW); }
        catch (Exception e) when (e is CryptographicException || e is ArgumentException)
        {
            Console.Error.WriteLine("security module stand-in: INS {0:X2}: {1}", ins, e.Message);
            return Reply(Array.Empty<byte>(), BadData);
        }
    }

    static void Need(bool ok, ushort sw = WrongState)
    {
        if (!ok) throw new SWException(sw);
    }

    bool Active => ids && !deregistered;

    W Limits(W w) => w.U32(limitTime).U16(limitTz).U32(leftKv).U32(leftZ).U32(leftNf);

    void Renew(uint time, ushort tz)
    {
        (limitTime, limitTz) = (time + OfflineSeconds, tz);
        (leftKv, leftZ, leftNf) = (OfflineReceipts, OfflineZ, OfflineNonFiscal);
    }

    byte[] Sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    byte[] Run(byte ins, byte[] d)
    {
        var none = Array.Empty<byte>();
        switch (ins)
        {
            case 0x01: return none; // status only
            case 0x02: return SMData();
            case 0x03: return new W().U8(HardwareCode).U16(SoftwareCode).T(Series, 24).U32(hwVersion).U32(swVersion).A;
            case 0x04: return Limits(new W()).A;
            case 0x05:
                Need(last != null);
                return Limits(new W().U8(last.Type).U32(last.Number).U32(last.InDay).U32(last.Time).U16(last.Tz)
                    .U32(last.Tax).U32(last.Sales).U32(last.Payout).B(last.Hash, 32).B(last.Info, 256).B(last.Sig, 256)
                    .T(last.Short, 16).T(last.Code, 16)).B(sm.Id, 20).A;
            case 0x06: return SignDoc(d);
            case 0x07:
            {
                Need(Active && key != null && vmi.C != null);
                var plain = new W().U32(smRegNo).U32(crRegNo).U64(personCode).T(aiId, 32).B(sm.Id, 20).A;
                var enc = vmi.C.GetRSAPublicKey().Encrypt(plain, RSAEncryptionPadding.OaepSHA1);
                settingsRq = false;
                return new W().B(enc, 256).B(Sign(enc), 256).A;
            }
            case 0x08:
            {
                Need(d.Length == 518, BadData);
                Need(!deregistered && key != null && vmi.C != null);
                var enc = d[6..262];
                Need(vmi.C.GetRSAPublicKey().VerifyData(enc, d[262..], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), BadSignature);
                key.Decrypt(enc, RSAEncryptionPadding.OaepSHA1);
                vmiSettings = true;
                Renew(Link.U32(d, 0), Link.U16(d, 4));
                return none;
            }
            case 0x09:
                Need(d.Length == 16, BadData);
                (smRegNo, crRegNo, personCode) = (Link.U32(d, 0), Link.U32(d, 4), Link.U64(d, 8));
                (ids, deregistered, settingsRq) = (true, false, true);
                return none;
            case 0x0A:
                Need(d.Length == 32, BadData);
                aiId = Encoding.ASCII.GetString(d);
                return none;
            case 0x0B:
                Need(d.Length == 12, BadData);
                (hwVersion, swVersion) = (Link.U32(d, 0), Link.U32(d, 4));
                return none;
            case 0x0C:
                Need(!deregistered);
                key = RSA.Create(2048);
                sm.C = null; // a new key needs a new module certificate
                return none;
            case 0x0D:
                Need(key != null);
                return new CertificateRequest($"CN={Series}, O={personCode}", key, HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1).CreateSigningRequest();
            case 0x0E:
                Need(sm.C != null);
                return sm.C.RawData;
            case >= 0x0F and <= 0x13: return TakeCertificate(slots[ins - 0x0F], ins == 0x13, ins == 0x11, d);
            case 0x14:
                Need(newReceipt != null && !deregistered);
                (aesReceipt, aesPreOrder, aesTime, aesTz) = (newReceipt, newPreOrder, newTime, newTz);
                newReceipt = newPreOrder = null;
                Renew(aesTime, aesTz);
                return none;
            case 0x15:
            {
                Need(d.Length == 6, BadData);
                Need(Active && key != null && vmi.C != null);
                (newReceipt, newPreOrder) = (RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32));
                (newTime, newTz) = (Link.U32(d, 0), Link.U16(d, 4));
                var pub = vmi.C.GetRSAPublicKey();
                var r = pub.Encrypt(newReceipt, RSAEncryptionPadding.OaepSHA1);
                var p = pub.Encrypt(newPreOrder, RSAEncryptionPadding.OaepSHA1);
                return new W().B(r, 256).B(Sign(r), 256).B(p, 256).B(Sign(p), 256).A;
            }
            case >= 0x16 and <= 0x1A:
                Need(slots[ins - 0x16].C != null && !deregistered);
                slots[ins - 0x16].Update = true;
                return none;
            case 0x1B:
                Need(Active);
                suspended = !suspended;
                return none;
            case 0x1C:
                Need(Active);
                (deregistered, suspended) = (true, false);
                return none;
            case 0x1D:
                Need(d.Length == 20, BadData);
                Need(Active);
                (personCode, settingsRq) = (Link.U64(d, 0), true);
                return none;
            default: // 0x1E: point of sale code, name and address, each string with a one-byte length
                Need(d.Length >= 10 && d.Length >= 10 + d[8] && d.Length >= 10 + d[8] + d[9 + d[8]], BadData);
                posCode = Link.U64(d, 0);
                posName = Encoding.UTF8.GetString(d, 9, d[8]);
                posAddress = Encoding.UTF8.GetString(d, 10 + d[8], d[9 + d[8]]);
                return none;
        }
    }

    byte[] TakeCertificate(Crt slot, bool own, bool partner, byte[] d)
    {
        Need(d.Length > 6, BadData);
        Need(slot.Required && !deregistered);
        var cert = X509CertificateLoader.LoadCertificate(d[6..]);
        using var pub = cert.GetRSAPublicKey();
        Need(pub != null && (!partner || pub.KeySize == 2048), BadData);
        if (own)
        {
            // The module's certificate must carry its own key and chain to the Root SM CA it holds.
            Need(key != null && rootSm.C != null);
            Need(pub.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo()), BadData);
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(rootSm.C);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            Need(chain.Build(cert), BadData);
        }
        (slot.C, slot.Tz, slot.Update) = (cert, Link.U16(d, 4), false);
        return Array.Empty<byte>();
    }

    byte[] SignDoc(byte[] d)
    {
        // cash register no (4), person code (8), type (1), number (4), number in day (4),
        // date-time (4+2), tax (4), sales (4), payout (4), hash (32)
        Need(d.Length == 71, BadData);
        Need(Active && !suspended && key != null && sm.C != null && !sm.Update && aesReceipt != null);
        Need(Link.U32(d, 0) == crRegNo && Link.U64(d, 4) == personCode, BadData);
        var doc = new Doc
        {
            Type = d[12], Number = Link.U32(d, 13), InDay = Link.U32(d, 17), Time = Link.U32(d, 21), Tz = Link.U16(d, 25),
            Tax = Link.U32(d, 27), Sales = Link.U32(d, 31), Payout = Link.U32(d, 35), Hash = d[39..71]
        };
        // type 1 is a Z report (its number in day is the Z number), 2 a receipt, others non-fiscal
        ref uint left = ref (doc.Type == 1 ? ref leftZ : ref (doc.Type == 2 ? ref leftKv : ref leftNf));
        Need(left > 0 && doc.Time <= limitTime);
        left--;

        var block = new byte[256];
        d.CopyTo(block, 0);
        using (var aes = Aes.Create())
        {
            aes.Key = aesReceipt;
            doc.Info = aes.EncryptCbc(block, new byte[16], PaddingMode.None);
        }
        doc.Sig = Sign(d);
        doc.Short = Convert.ToHexString(doc.Sig, 0, 6);
        doc.Code = Convert.ToHexString(SHA256.HashData(doc.Sig), 0, 6);

        if (doc.Type == 1)
        {
            (lastZ, zDue, zSigned) = (doc, false, true);
            zReports++;
            totTax = totSales = totPayout = 0;
        }
        else if (doc.Type == 2)
        {
            (lastReceipt, zDue, zSigned) = (doc, true, false);
            receipts++;
            totTax += doc.Tax; totSales += doc.Sales; totPayout += doc.Payout;
            gtTax += doc.Tax; gtSales += doc.Sales; gtPayout += doc.Payout;
        }
        else
        {
            lastNf = doc;
            nonFiscal++;
        }
        last = doc;
        return Limits(new W().B(doc.Info, 256).B(doc.Sig, 256).T(doc.Short, 16).T(doc.Code, 16)).B(sm.Id, 20).A;
    }

    byte[] SMData()
    {
        var w = new W().T(Series, 24).U32(hwVersion).U32(swVersion).T(aiId, 32).U32(smRegNo).U32(crRegNo).U64(personCode);
        foreach (var c in slots) c.To(w);
        w.U32(aesTime).U16(aesTz).U32(receipts).U32(zReports).U32(nonFiscal);
        var (r, z, n) = (lastReceipt, lastZ, lastNf);
        w.U32(r.Number).U32(r.InDay).U32(r.Time).U16(r.Tz).U32(r.Tax).U32(r.Sales).U32(r.Payout).B(r.Hash, 32);
        w.U32(z.Number).U32(z.InDay).U32(z.Time).U16(z.Tz).U32(z.Tax).U32(z.Sales).U32(z.Payout).B(z.Hash, 32);
        w.U32(n.Number).U32(n.InDay).U32(n.Time).U16(n.Tz).B(n.Hash, 32);
        return w.U32(totTax).U32(totSales).U32(totPayout).U64(gtTax).U64(gtSales).U64(gtPayout).A;
    }
}
