// Stand-in for Microsoft SQL Server used only for local runs/tests: speaks enough TDS for the project's
// SqlClient/Dapper calls and keeps the data in SQLite files (one per database name).
// Kullanım: dotnet SqlServerStandIn.dll --port 14330 --data <klasör> --user sa --password Stub_Pass1
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
        int port = int.Parse(opt.GetValueOrDefault("port", "14330"));
        var data = Path.GetFullPath(opt.GetValueOrDefault("data", "sqldata"));
        Directory.CreateDirectory(data);
        var user = opt.GetValueOrDefault("user", "sa");
        var password = opt.GetValueOrDefault("password", "");

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SqlServerStandIn 127.0.0.1:{port}, veri: {data}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, data, user, password).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>Bir istemci bağlantısı: PRELOGIN, LOGIN7, ardından SQL/RPC/işlem/bulk istekleri.</summary>
sealed class Session
{
    private readonly TcpClient _client;
    private readonly TdsPackets _io;
    private readonly string _data, _user, _password;
    private Executor _exec;

    public Session(TcpClient client, string data, string user, string password)
    {
        _client = client; _data = data; _user = user; _password = password;
        _io = new TdsPackets(client.GetStream());
    }

    public void Run()
    {
        try
        {
            while (_io.Read() is var (type, data))
            {
                var w = new TokenWriter();
                switch (type)
                {
                    case 0x12: _io.Write(0x04, PreLoginReply()); continue;
                    case 0x10:
                        if (!Login(data, w)) { _io.Write(0x04, w.ToArray()); return; }
                        continue;
                    case 0x01:
                        {
                            var rd = new TdsReader(data);
                            rd.SkipAllHeaders();
                            _exec.Run(Encoding.Unicode.GetString(data, rd.Pos, data.Length - rd.Pos), new(), w, false);
                            break;
                        }
                    case 0x03: Rpc(data, w); break;
                    case 0x0E:
                        {
                            var rd = new TdsReader(data);
                            rd.SkipAllHeaders();
                            _exec.Transaction(rd.U16(), w);
                            break;
                        }
                    case 0x07: _exec.BulkLoad(data, w); break;
                    case 0x06: w.DoneToken(TokenWriter.Done, TokenWriter.DoneAttn, 0, 0); break;
                    default: return;
                }
                _io.Write(0x04, w.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception ex) { Console.Error.WriteLine(ex); }
        finally { _exec?.Dispose(); _client.Dispose(); }
    }

    /// <summary>Şifreleme desteklenmiyor (ENCRYPT_NOT_SUP), MARS kapalı.</summary>
    private static byte[] PreLoginReply()
    {
        var opts = new (byte Token, byte[] Data)[]
        {
            (0x00, new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }),
            (0x01, new byte[] { 0x02 }),
            (0x02, new byte[] { 0x00 }),
            (0x04, new byte[] { 0x00 })
        };
        var ms = new MemoryStream();
        int off = opts.Length * 5 + 1;
        foreach (var (token, d) in opts)
        {
            ms.Write(new[] { token, (byte)(off >> 8), (byte)off, (byte)(d.Length >> 8), (byte)d.Length });
            off += d.Length;
        }
        ms.WriteByte(0xFF);
        foreach (var (_, d) in opts) ms.Write(d);
        return ms.ToArray();
    }

    private bool Login(byte[] d, TokenWriter w)
    {
        string Field(int at, bool password = false)
        {
            int off = BitConverter.ToUInt16(d, at), len = BitConverter.ToUInt16(d, at + 2);
            var b = d.AsSpan(off, len * 2).ToArray();
            if (password)
                for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
            return Encoding.Unicode.GetString(b);
        }
        int packetSize = BitConverter.ToInt32(d, 8);
        string user = Field(40), password = Field(44, true), database = Field(68);
        // Only the single user and password given on the command line are accepted; SQL Server
        // checks the name and password against its configured logins instead.
        if (user != _user || password != _password)
        {
            w.Message(true, 18456, 14, $"Login failed for user '{user}'.");
            w.DoneToken(TokenWriter.Done, TokenWriter.DoneError, 0, 0);
            return false;
        }
        // An empty database name falls back to master here, whereas SQL Server opens the login's
        // default database.
        if (string.IsNullOrEmpty(database)) database = "master";
        _exec = new Executor(_data, database);
        w.EnvChange(1, database, "master");
        w.EnvChangeBytes(7, TokenWriter.Collation, Array.Empty<byte>());
        w.LoginAck();
        if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.DoneToken(TokenWriter.Done, 0, 0, 0);
        _io.Write(0x04, w.ToArray());
        _io.PacketSize = packetSize;
        return true;
    }

    /// <summary>RPC: yalnızca sp_executesql (Dapper'ın parametreli komutları).</summary>
    private void Rpc(byte[] data, TokenWriter w)
    {
        var rd = new TdsReader(data);
        rd.SkipAllHeaders();
        int nameLen = rd.U16();
        // Only sp_executesql is served, either by ProcID 10 or by name. Any other procedure gets
        // error 2812 here, even those that SQL Server itself provides.
        string proc = nameLen == 0xFFFF ? (rd.U16() == 10 ? "sp_executesql" : "?") : rd.Unicode(nameLen);
        rd.U16();
        var values = new List<(string Name, object Value)>();
        while (!rd.End)
        {
            string name = rd.BVarChar();
            rd.Byte();
            var ti = rd.ReadTypeInfo();
            values.Add((name, rd.ReadValue(ti)));
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
        {
            w.Message(true, 2812, 16, $"Could not find stored procedure '{proc}'.");
            w.DoneToken(TokenWriter.DoneProc, TokenWriter.DoneError, 0, 0);
            return;
        }
        var prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values.Skip(2)) prms[name.StartsWith('@') ? name : "@" + name] = value;
        _exec.Run((string)values[0].Value, prms, w, true);
    }
}
