// Stand-in for Microsoft SQL Server used only for local runs/tests: TDS 7.4 framing, tokens and value coding.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Sütun tipleri (istemciye giden COLMETADATA ve gelen parametre/bulk değerleri için).</summary>
enum SqlType { TinyInt, SmallInt, Int, BigInt, Bit, Float, NVarChar, DateTime, DateTime2 }

sealed class Column
{
    public string Name = "";
    public SqlType Type;
    public int MaxChars = -1;   // NVarChar: -1 = MAX
    public bool Identity;
}

/// <summary>TDS paketlerini okur/yazar (8 baytlık başlık, EOM bitine kadar birleştirir).</summary>
sealed class TdsPackets
{
    private readonly NetworkStream _s;
    public int PacketSize = 4096;
    public TdsPackets(NetworkStream s) => _s = s;

    public (byte Type, byte[] Data)? Read()
    {
        var ms = new MemoryStream();
        byte type = 0;
        var head = new byte[8];
        while (true)
        {
            if (!ReadExact(head)) return null;
            type = head[0];
            int len = (head[2] << 8) | head[3];
            var body = new byte[len - 8];
            if (!ReadExact(body)) return null;
            ms.Write(body);
            if ((head[1] & 1) != 0) break;
        }
        return (type, ms.ToArray());
    }

    private bool ReadExact(byte[] buf)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = _s.Read(buf, off, buf.Length - off);
            if (n <= 0) return false;
            off += n;
        }
        return true;
    }

    public void Write(byte type, byte[] data)
    {
        int max = PacketSize - 8, off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            // The SPID field (bytes 4 and 5) is fixed at 51 for every connection and the window
            // byte is 0, whereas real SQL Server puts the session's own SPID in each packet
            // header.
            var head = new byte[] { type, (byte)(off + n >= data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, id++, 0 };
            _s.Write(head);
            _s.Write(data, off, n);
            off += n;
        } while (off < data.Length);
        _s.Flush();
    }
}

/// <summary>Yanıt belirteçlerini (token) biriktirir.</summary>
sealed class TokenWriter
{
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public const string CollationName = "SQL_Latin1_General_CP1_CI_AS";

    private readonly MemoryStream _ms = new();
    public byte[] ToArray() => _ms.ToArray();

    public void Byte(byte b) => _ms.WriteByte(b);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); _ms.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _ms.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); _ms.Write(b); }
    public void Bytes(byte[] b) => _ms.Write(b);
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Uzunluk önekli bir belirteç: gövde ayrı yazılıp boyu başa konur.</summary>
    private void Sized(byte token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        var b = inner.ToArray();
        Byte(token); U16(b.Length); Bytes(b);
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
        Sized(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue) =>
        Sized(0xE3, w => { w.Byte(type); w.Byte((byte)newValue.Length); w.Bytes(newValue); w.Byte((byte)oldValue.Length); w.Bytes(oldValue); });

    public void LoginAck() => Sized(0xAD, w =>
    {
        // LOGINACK always sends the same TDS version, program name and server version bytes,
        // whatever the client asked for, whereas real SQL Server reports its own version and the
        // TDS version it agreed on.
        w.Byte(1);
        w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.BVarChar("Microsoft SQL Server");
        w.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
    });

    public void Message(bool error, int number, byte cls, string text) => Sized(error ? (byte)0xAA : (byte)0xAB, w =>
    {
        w.I32(number); w.Byte(1); w.Byte(cls);
        // Every message carries the fixed server name SqlServerStandIn, an empty procedure name
        // and line number 1, whereas real SQL Server fills these from the statement that raised
        // the message.
        w.UsVarChar(text); w.BVarChar("SqlServerStandIn"); w.BVarChar(""); w.I32(1);
    });

    public void DoneToken(byte token, ushort status, ushort curCmd, long count)
    {
        Byte(token); U16(status); U16(curCmd); I64(count);
    }

    public void ReturnStatus(int value) { Byte(0x79); I32(value); }

    public void ColMetadata(IReadOnlyList<Column> cols)
    {
        Byte(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            I32(0);
            // Mono'nun istemcisi NOT NULL INTN değerini yanlış okuyor: her sütun nullable bildirilir.
            U16(0x0001 | (c.Identity ? 0x0010 : 0x0008));
            switch (c.Type)
            {
                case SqlType.TinyInt: Byte(0x26); Byte(1); break;
                case SqlType.SmallInt: Byte(0x26); Byte(2); break;
                case SqlType.Int: Byte(0x26); Byte(4); break;
                case SqlType.BigInt: Byte(0x26); Byte(8); break;
                case SqlType.Bit: Byte(0x68); Byte(1); break;
                case SqlType.Float: Byte(0x6D); Byte(8); break;
                case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                // DATETIME2 columns are always described with scale 7 and sent as 8 bytes, since
                // Column has no scale, whereas real SQL Server uses the scale the column was
                // declared with.
                case SqlType.DateTime2: Byte(0x2A); Byte(7); break;
                // Every NVARCHAR column gets the one fixed collation, whereas real SQL Server
                // sends each column's own collation.
                default: Byte(0xE7); U16(c.MaxChars < 0 ? 0xFFFF : c.MaxChars * 2); Bytes(Collation); break;
            }
            BVarChar(c.Name);
        }
    }

    public void Row(IReadOnlyList<Column> cols, object[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i], values[i]);
    }

    private void Value(Column c, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (c.Type)
        {
            case SqlType.TinyInt: case SqlType.SmallInt: case SqlType.Int: case SqlType.BigInt:
                {
                    int size = c.Type == SqlType.TinyInt ? 1 : c.Type == SqlType.SmallInt ? 2 : c.Type == SqlType.Int ? 4 : 8;
                    if (isNull) { Byte(0); break; }
                    long l = Convert.ToInt64(v);
                    Byte((byte)size);
                    if (size == 1) Byte((byte)l); else if (size == 2) U16((ushort)(short)l); else if (size == 4) I32((int)l); else I64(l);
                    break;
                }
            case SqlType.Bit:
                if (isNull) Byte(0); else { Byte(1); Byte(Convert.ToInt64(v) != 0 ? (byte)1 : (byte)0); }
                break;
            case SqlType.Float:
                if (isNull) Byte(0); else { Byte(8); I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); }
                break;
            case SqlType.DateTime:
                if (isNull) { Byte(0); break; }
                {
                    var d = (DateTime)v;
                    int days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                    long ticks = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
                    if (ticks >= 25920000) ticks = 25919999;
                    Byte(8); I32(days); I32((int)ticks);
                }
                break;
            case SqlType.DateTime2:
                if (isNull) { Byte(0); break; }
                {
                    var d = (DateTime)v;
                    long time = d.TimeOfDay.Ticks;
                    int days = (int)(d.Date.Ticks / TimeSpan.TicksPerDay);
                    Byte(8);
                    for (int i = 0; i < 5; i++) Byte((byte)(time >> (8 * i)));
                    for (int i = 0; i < 3; i++) Byte((byte)(days >> (8 * i)));
                }
                break;
            default:
                {
                    var bytes = isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    if (c.MaxChars >= 0)
                    {
                        if (bytes == null) U16(0xFFFF); else { U16(bytes.Length); Bytes(bytes); }
                    }
                    else if (bytes == null) I64(-1);
                    else
                    {
                        // PLP: toplam uzunluk, tek parça, sonlandırıcı
                        I64(bytes.Length);
                        if (bytes.Length > 0) { I32(bytes.Length); Bytes(bytes); }
                        I32(0);
                    }
                    break;
                }
        }
    }
}

/// <summary>İstemciden gelen veriyi okur: tip bilgisi (TYPE_INFO) ve değerler.</summary>
sealed class TdsReader
{
    private readonly byte[] _d;
    public int Pos;
    public TdsReader(byte[] d, int pos = 0) { _d = d; Pos = pos; }
    public bool End => Pos >= _d.Length;

    public byte Byte() => _d[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_d.AsSpan(Pos)); Pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(_d.AsSpan(Pos)); Pos += 4; return v; }
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(_d.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = _d.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(_d, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Unicode(Byte());

    /// <summary>ALL_HEADERS bölümünü atlar (TDS 7.2+ SQLBatch, RPC, TM isteklerinde).</summary>
    public void SkipAllHeaders() { int total = BinaryPrimitives.ReadInt32LittleEndian(_d.AsSpan(Pos)); Pos += total; }

    public sealed class TypeInfo { public byte Type; public int Length; public byte Scale; }

    public TypeInfo ReadTypeInfo()
    {
        var t = new TypeInfo { Type = Byte() };
        switch (t.Type)
        {
            case 0x30: case 0x32: t.Length = 1; break;          // INT1, BIT
            case 0x34: t.Length = 2; break;                     // INT2
            case 0x38: case 0x3B: case 0x3A: case 0x7A: t.Length = 4; break;
            case 0x7F: case 0x3D: case 0x3E: case 0x3C: t.Length = 8; break;
            case 0x1F: t.Length = 0; break;
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: t.Length = Byte(); break;
            case 0x6A: case 0x6C: t.Length = Byte(); Byte(); t.Scale = Byte(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: t.Scale = Byte(); break;
            case 0xE7: case 0xA7: case 0xAF: case 0xEF: t.Length = U16(); Pos += 5; break;
            case 0xA5: case 0xAD: t.Length = U16(); break;
            case 0x63: case 0x23: t.Length = I32(); Pos += 5; break;
            case 0x22: t.Length = I32(); break;
            default: throw new NotSupportedException($"TDS tipi 0x{t.Type:X2} desteklenmiyor");
        }
        return t;
    }

    /// <summary>Bir değeri okur: tamsayılar long, tarihler DateTime, metinler string, NULL null.</summary>
    public object ReadValue(TypeInfo t)
    {
        switch (t.Type)
        {
            case 0x30: return (long)Byte();
            case 0x32: return (long)Byte();
            case 0x34: return (long)(short)U16();
            case 0x38: return (long)I32();
            case 0x7F: return I64();
            case 0x3D: return DateTimeFrom(Bytes(8));
            case 0x3E: return BitConverter.Int64BitsToDouble(I64());
            case 0x1F: return null;
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6A: case 0x6C:
            case 0x28: case 0x29: case 0x2A: case 0x2B: case 0x24: case 0x6E:
                {
                    int len = Byte();
                    if (len == 0) return null;
                    var b = Bytes(len);
                    return t.Type switch
                    {
                        0x26 or 0x68 => len switch { 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                        0x6D => len == 4 ? (double)BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                        0x6F => DateTimeFrom(b),
                        0x2A => DateTime2From(b, t.Scale),
                        0x28 => new DateTime(0).AddDays(b[0] | b[1] << 8 | b[2] << 16),
                        0x6A or 0x6C => DecimalFrom(b, t.Scale),
                        0x24 => new Guid(b).ToString(),
                        _ => throw new NotSupportedException($"TDS tipi 0x{t.Type:X2} desteklenmiyor")
                    };
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    byte[] b;
                    if (t.Length == 0xFFFF) { b = ReadPlp(); if (b == null) return null; }
                    else { int len = U16(); if (len == 0xFFFF) return null; b = Bytes(len); }
                    return t.Type switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(b), 0xA7 or 0xAF => Encoding.Latin1.GetString(b), _ => b };
                }
            case 0x63: case 0x23: case 0x22:
                {
                    int len = I32();
                    if (len == -1) return null;
                    var b = Bytes(len);
                    return t.Type == 0x63 ? Encoding.Unicode.GetString(b) : t.Type == 0x23 ? Encoding.Latin1.GetString(b) : b;
                }
            default: throw new NotSupportedException($"TDS tipi 0x{t.Type:X2} desteklenmiyor");
        }
    }

    private byte[] ReadPlp()
    {
        long total = I64();
        if (total == -1) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int chunk = I32();
            if (chunk == 0) break;
            ms.Write(_d, Pos, chunk);
            Pos += chunk;
        }
        return ms.ToArray();
    }

    private static DateTime DateTimeFrom(byte[] b)
    {
        int days = BitConverter.ToInt32(b, 0);
        uint ticks = BitConverter.ToUInt32(b, 4);
        return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * 10.0 / 3.0) * TimeSpan.TicksPerMillisecond);
    }

    private static DateTime DateTime2From(byte[] b, byte scale)
    {
        int timeLen = b.Length - 3;
        long time = 0;
        for (int i = timeLen - 1; i >= 0; i--) time = (time << 8) | b[i];
        for (int s = scale; s < 7; s++) time *= 10;
        int days = b[timeLen] | b[timeLen + 1] << 8 | b[timeLen + 2] << 16;
        return new DateTime(days * TimeSpan.TicksPerDay + time);
    }

    /// <summary>
    /// DECIMAL and NUMERIC values are turned into double here, so digits beyond double precision
    /// are lost, whereas real SQL Server keeps the exact decimal value.
    /// </summary>
    private static double DecimalFrom(byte[] b, byte scale)
    {
        decimal v = 0, mul = 1;
        for (int i = 1; i < b.Length; i++) { v += b[i] * mul; mul *= 256; }
        for (int i = 0; i < scale; i++) v /= 10;
        return (double)(b[0] == 1 ? v : -v);
    }
}
