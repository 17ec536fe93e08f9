// TdsServer: a stand-in for SQL Server that hands each stored-procedure call to the MariaDB
// procedure of the same name. It speaks just enough TDS 7.4 for System.Data.SqlClient: PRELOGIN
// (no TLS), LOGIN7 (the user, password and database open a MariaDB connection with MySqlConnector),
// and RPC calls (parameters matched by name, result sets, output parameters, errors). Every answer
// comes from MariaDB on localhost.
// Usage:       dotnet TdsServer.dll        (listens on 127.0.0.1:1433)
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

static class Program
{
    static int spid = 50;

    static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        Log("listening on 127.0.0.1:1433");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var s = new Session(client, (ushort)Interlocked.Increment(ref spid));
            Task.Factory.StartNew(s.Run, TaskCreationOptions.LongRunning);
        }
    }

    public static void Log(string s) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}");
}

/// <summary>A TDS TYPE_INFO: the type byte, its length (-1 = fixed), PLP (MAX) or not, and for a
/// client's parameter the raw bytes as sent, so that an output value goes back in the same type.</summary>
class TypeInfo
{
    public byte Type; public int Len; public bool Plp; public byte[] Raw;
}

/// <summary>Little-endian token writer.</summary>
class W
{
    public readonly MemoryStream S = new();
    public W U8(int v) { S.WriteByte((byte)v); return this; }
    public W U16(int v) { U8(v); return U8(v >> 8); }
    public W U32(long v) { U16((int)v); return U16((int)(v >> 16)); }
    public W U64(ulong v) { U32((long)(v & 0xFFFFFFFF)); return U32((long)(v >> 32)); }
    public W Bytes(byte[] b) { S.Write(b); return this; }
    public W BVar(string s) { U8(s.Length); return Bytes(Encoding.Unicode.GetBytes(s)); }
    public W UsVar(string s) { U16(s.Length); return Bytes(Encoding.Unicode.GetBytes(s)); }
    public byte[] ToArray() => S.ToArray();
    /// <summary>Writes a token with a USHORT length before its body.</summary>
    public W Token(int token, Action<W> body) { var b = new W(); body(b); var a = b.ToArray(); U8(token).U16(a.Length); return Bytes(a); }
    public W Done(int token, int status, int curCmd, long count) => U8(token).U16(status).U16(curCmd).U64((ulong)count);
    public W Error(int number, byte cls, string msg, string proc) => Token(0xAA, t =>
        t.U32(number).U8(1).U8(cls).UsVar(msg).BVar("TdsServer").BVar(proc ?? "").U32(1));
    public W EnvChange(int type, string newV, string oldV) => Token(0xE3, t => t.U8(type).BVar(newV).BVar(oldV));
}

class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);
    static readonly DateTime Base1900 = new(1900, 1, 1);
    const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;

    readonly TcpClient client; readonly NetworkStream ns; readonly ushort spid;
    int packetSize = 4096; byte packetId; MySqlConnection db; string who;

    public Session(TcpClient c, ushort id) { client = c; ns = c.GetStream(); spid = id; who = $"#{id} {c.Client.RemoteEndPoint}"; }

    public void Run()
    {
        try
        {
            while (ReadMessage(out var type, out var status, out var data))
            {
                var w = new W();
                if ((status & 0x18) != 0 && db != null) // reset connection: fresh MariaDB session state
                {
                    db.ResetConnectionAsync().GetAwaiter().GetResult();
                    w.Token(0xE3, t => t.U8(18).U8(0).U8(0));
                }
                switch (type)
                {
                    case 0x12: Send(PreLogin()); break;
                    case 0x10: if (!Login(data)) return; break;
                    // After login, only RPC requests are answered. A SQL batch, an attention
                    // signal or any other message gets error 50000 and a DONE, whereas SQL Server
                    // would run the batch or acknowledge the attention.
                    case 0x03 when db != null: Rpc(data, w); Send(w.ToArray()); break;
                    default:
                        Program.Log($"{who}: unsupported packet type {type}");
                        Send(w.Error(50000, 16, $"TdsServer: packet type {type} not supported here", null).Done(DONE, 0x02, 0, 0).ToArray());
                        break;
                }
            }
        }
        catch (Exception e) { Program.Log($"{who}: connection error: {e.GetType().Name}: {e.Message}"); }
        finally { db?.Dispose(); client.Dispose(); }
    }

    // ---- packets ----

    bool ReadFull(byte[] buf, int n)
    {
        for (int got = 0; got < n;) { int r = ns.Read(buf, got, n - got); if (r <= 0) return false; got += r; }
        return true;
    }

    /// <summary>Reads one message, joining its packets until the one with the EOM status bit.</summary>
    bool ReadMessage(out byte type, out byte status, out byte[] data)
    {
        var ms = new MemoryStream(); var h = new byte[8]; type = status = 0; data = null; bool first = true;
        while (true)
        {
            if (!ReadFull(h, 8)) return false;
            int len = h[2] << 8 | h[3];
            var body = new byte[len - 8];
            if (!ReadFull(body, body.Length)) return false;
            if (first) { type = h[0]; status = h[1]; first = false; }
            ms.Write(body);
            if ((h[1] & 1) != 0) { data = ms.ToArray(); return true; }
        }
    }

    /// <summary>Sends a tabular-result message, split into packets of the negotiated size.</summary>
    void Send(byte[] payload, byte type = 4)
    {
        int max = packetSize - 8, off = 0;
        do
        {
            int n = Math.Min(max, payload.Length - off);
            bool last = off + n >= payload.Length;
            var p = new byte[n + 8];
            p[0] = type; p[1] = (byte)(last ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = ++packetId;
            Buffer.BlockCopy(payload, off, p, 8, n);
            ns.Write(p);
            off += n;
        } while (off < payload.Length);
    }

    // ---- PRELOGIN and LOGIN7 ----

    static byte[] PreLogin()
    {
        // options: VERSION (16.0.4096.0), ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0, MARS = off
        var opts = new (byte id, byte[] val)[] { (0, new byte[] { 16, 0, 0x10, 0x00, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
        var w = new W(); int off = opts.Length * 5 + 1;
        foreach (var (id, val) in opts) { w.U8(id).U8(off >> 8).U8(off).U8(val.Length >> 8).U8(val.Length); off += val.Length; }
        w.U8(0xFF);
        foreach (var (_, val) in opts) w.Bytes(val);
        return w.ToArray();
    }

    bool Login(byte[] d)
    {
        int U16(int at) => d[at] | d[at + 1] << 8;
        string Str(int at) => Encoding.Unicode.GetString(d, U16(at), U16(at + 2) * 2);
        int size = BitConverter.ToInt32(d, 8);
        string user = Str(40), database = Str(68);
        var pwd = new byte[U16(46) * 2]; // obfuscated: each byte had its nibbles swapped, then XOR 0xA5
        for (int i = 0; i < pwd.Length; i++) { int b = d[U16(44) + i] ^ 0xA5; pwd[i] = (byte)((b & 0x0F) << 4 | b >> 4); }
        var csb = new MySqlConnectionStringBuilder
        {
            Server = "localhost", UserID = user, Password = Encoding.Unicode.GetString(pwd), Database = database,
            AllowUserVariables = true, GuidFormat = MySqlGuidFormat.None, ConvertZeroDateTime = true, DefaultCommandTimeout = 0,
        };
        var w = new W();
        try { db = new MySqlConnection(csb.ConnectionString); db.Open(); }
        catch (Exception e)
        {
            Program.Log($"{who}: login failed for '{user}' database '{database}': {e.Message}");
            db?.Dispose(); db = null;
            Send(w.Error(18456, 14, $"Login failed for user '{user}'. {e.Message}", null).Done(DONE, 0x02, 0, 0).ToArray());
            return false;
        }
        packetSize = size >= 512 && size <= 32767 ? size : 4096;
        who += $" {user}@{db.Database}";
        w.EnvChange(1, db.Database, "master");
        w.Token(0xE3, t => t.U8(7).U8(Collation.Length).Bytes(Collation).U8(0));
        w.EnvChange(4, packetSize.ToString(), "4096");
        // The LOGINACK always claims TDS 7.4 and server version 16.0 under the name Microsoft SQL
        // Server, whatever MariaDB server is behind it, so a client reading ServerVersion sees
        // those values.
        w.Token(0xAD, t => t.U8(1).U8(0x74).U8(0).U8(0).U8(4).BVar("Microsoft SQL Server").U8(16).U8(0).U8(0x10).U8(0));
        w.Done(DONE, 0, 0, 0);
        Send(w.ToArray());
        return true;
    }

    // ---- RPC ----

    class Param { public string Name; public byte Status; public TypeInfo Type; public object Value; }

    void Rpc(byte[] d, W w)
    {
        int p = (int)BitConverter.ToUInt32(d, 0); // skip ALL_HEADERS
        while (p < d.Length)
        {
            int nameLen = BitConverter.ToUInt16(d, p); p += 2;
            string name;
            // A procedure sent by well-known id is not mapped to the system procedure SQL Server
            // would run, such as sp_executesql. It becomes a name like sp_id10, which is then
            // looked up in MariaDB.
            if (nameLen == 0xFFFF) { name = "sp_id" + BitConverter.ToUInt16(d, p); p += 2; }
            else { name = Encoding.Unicode.GetString(d, p, nameLen * 2); p += nameLen * 2; }
            // The RPC option flags are skipped, so requests such as no-metadata or recompile have
            // no effect here, unlike on SQL Server.
            p += 2; // option flags
            var pars = new List<Param>();
            Exception parseError = null;
            try
            {
                while (p < d.Length && d[p] != 0x80 && d[p] != 0xFE && d[p] != 0xFF)
                {
                    var pr = new Param { Name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2) };
                    p += 1 + d[p] * 2;
                    pr.Status = d[p++];
                    pr.Type = ReadTypeInfo(d, ref p);
                    pr.Value = ReadValue(d, ref p, pr.Type);
                    pars.Add(pr);
                }
            }
            catch (Exception e) { parseError = e; p = d.Length; }
            bool more = p < d.Length; // another RPC follows the batch separator
            if (more) p++;
            int doneMore = more ? 0x01 : 0;
            try
            {
                if (parseError != null) throw parseError;
                Call(name, pars, w, doneMore);
            }
            catch (Exception e)
            {
                Program.Log($"{who}: {name}: {e.Message}");
                // Every procedure failure, including errors raised by MariaDB, is reported as
                // number 50000 with severity 16. SqlException.Number therefore never carries the
                // server's own error code as it would from SQL Server.
                w.Error(50000, 16, e.Message, name).Done(DONEPROC, 0x02 | doneMore, 0xE0, 0);
            }
        }
    }

    static TypeInfo ReadTypeInfo(byte[] d, ref int p)
    {
        int start = p; var t = new TypeInfo { Type = d[p++] };
        switch (t.Type)
        {
            case 0x30: case 0x32: t.Len = -1; break;                       // INT1, BIT
            case 0x34: t.Len = -2; break;                                 // INT2
            case 0x38: t.Len = -4; break;                                 // INT4
            case 0x7F: case 0x3E: t.Len = -8; break;                      // INT8, FLT8
            case 0x26: case 0x68: case 0x6D: case 0x6F: t.Len = d[p++]; break; // INTN BITN FLTN DATETIMN
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:                   // (N)VARCHAR, (N)CHAR
                t.Len = BitConverter.ToUInt16(d, p); p += 7; t.Plp = t.Len == 0xFFFF; break;
            case 0xA5: case 0xAD: t.Len = BitConverter.ToUInt16(d, p); p += 2; t.Plp = t.Len == 0xFFFF; break; // VARBINARY, BINARY
            case 0xF1:                                                    // XML
                t.Plp = true;
                if (d[p++] == 1) { p += 1 + d[p] * 2; p += 1 + d[p] * 2; p += 2 + BitConverter.ToUInt16(d, p) * 2; }
                break;
            default: throw new NotSupportedException($"TdsServer: parameter type 0x{t.Type:X2} not supported");
        }
        t.Raw = d[start..p];
        return t;
    }

    static object ReadValue(byte[] d, ref int p, TypeInfo t)
    {
        byte[] v;
        if (t.Plp)
        {
            ulong total = BitConverter.ToUInt64(d, p); p += 8;
            if (total == ulong.MaxValue) return DBNull.Value;
            var ms = new MemoryStream();
            for (int n; (n = (int)BitConverter.ToUInt32(d, p)) != 0; p += 4 + n) ms.Write(d, p + 4, n);
            p += 4; v = ms.ToArray();
        }
        else
        {
            int n;
            if (t.Len < 0) n = -t.Len;
            else if (t.Type is 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD) { n = BitConverter.ToUInt16(d, p); p += 2; if (n == 0xFFFF) return DBNull.Value; }
            else { n = d[p++]; if (n == 0) return DBNull.Value; }
            v = d[p..(p + n)]; p += n;
        }
        switch (t.Type)
        {
            case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                return v.Length switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => (object)BitConverter.ToInt64(v) };
            case 0x32: case 0x68: return v[0] != 0;
            case 0x3E: case 0x6D: return v.Length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
            case 0x6F:
                return v.Length == 4
                    ? Base1900.AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
                    : Base1900.AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0));
            case 0xA7: case 0xAF: return Cp1252.GetString(v);
            case 0xE7: case 0xEF: case 0xF1: return Encoding.Unicode.GetString(v).TrimStart('\uFEFF');
            default: return v; // binary
        }
    }

    static List<(string name, string mode)> ProcParams(MySqlConnection db, string proc)
    {
        var list = new List<(string, string)>();
        using var c = new MySqlCommand("SELECT PARAMETER_NAME, PARAMETER_MODE FROM information_schema.PARAMETERS " +
            "WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @proc AND ROUTINE_TYPE = 'PROCEDURE' " +
            "AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", db);
        c.Parameters.AddWithValue("@proc", proc);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    void Call(string name, List<Param> pars, W w, int doneMore)
    {
        string proc = name.Split('.')[^1].Trim('[', ']');
        var mp = ProcParams(db, proc);
        var bound = new Param[mp.Count];
        var outVar = new Dictionary<Param, string>();
        for (int i = 0; i < pars.Count; i++)
        {
            var pr = pars[i];
            int k = pr.Name.Length == 0 ? i : mp.FindIndex(m => string.Equals(m.name, pr.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
            if (k < 0 || k >= mp.Count) throw new Exception($"Procedure or function '{proc}' has no parameter named '{pr.Name}'.");
            // A parameter flagged as default, like one never sent, reaches the MariaDB procedure
            // as NULL, whereas SQL Server would use the default declared on the procedure.
            if ((pr.Status & 0x02) == 0) bound[k] = pr; // 0x02: default value, treated as left out
        }
        using var cmd = new MySqlCommand { Connection = db };
        var args = new List<string>(); var sets = new List<string>();
        for (int k = 0; k < mp.Count; k++)
        {
            cmd.Parameters.AddWithValue("@_a" + k, bound[k]?.Value ?? DBNull.Value);
            if (mp[k].mode == "IN") { args.Add("@_a" + k); continue; }
            sets.Add($"@_o{k} = @_a{k}");
            args.Add("@_o" + k);
            if (bound[k] != null) outVar[bound[k]] = "@_o" + k;
        }
        cmd.CommandText = (sets.Count > 0 ? "SET " + string.Join(", ", sets) + "; " : "") +
                          $"CALL `{proc.Replace("`", "``")}`({string.Join(", ", args)})";
        using (var r = cmd.ExecuteReader()) WriteResults(r, w);

        var outs = pars.Where(x => (x.Status & 0x01) != 0).ToList();
        var values = outs.Select(x => x.Value).ToArray();
        var vars = outs.Select((x, i) => (x, i)).Where(t => outVar.ContainsKey(t.x)).ToList();
        if (vars.Count > 0)
        {
            using var sel = new MySqlCommand("SELECT " + string.Join(", ", vars.Select(t => outVar[t.x])), db);
            using var r = sel.ExecuteReader();
            r.Read();
            for (int j = 0; j < vars.Count; j++) values[vars[j].i] = r.GetValue(j);
        }
        var rv = new W(); // values are converted first, so a failed conversion ends as an error, not half a token
        for (int j = 0; j < outs.Count; j++)
        {
            var o = outs[j];
            rv.U8(0xAC).U16(pars.IndexOf(o)).BVar(o.Name).U8(0x01).U32(0).U16(0).Bytes(o.Type.Raw);
            WriteValue(rv, o.Type, values[j]);
        }
        // The return status is always 0 here. SQL Server sends the value of the procedure's RETURN
        // statement, so a caller's ReturnValue parameter always reads 0.
        w.U8(0x79).U32(0); // RETURNSTATUS 0
        w.Bytes(rv.ToArray());
        w.Done(DONEPROC, doneMore, 0xE0, 0);
    }

    // ---- result sets ----

    /// <summary>Sends each result set with columns (COLMETADATA, ROWs, a DONE token with a count).
    /// Rows are read in full first, so a MariaDB error never leaves half a result set.</summary>
    static void WriteResults(MySqlDataReader r, W w)
    {
        do
        {
            int n = r.FieldCount;
            if (n == 0) continue;
            var rows = new List<object[]>();
            while (r.Read()) { var a = new object[n]; r.GetValues(a); rows.Add(a); }
            var schema = r.GetColumnSchema();
            var types = new TypeInfo[n];
            for (int i = 0; i < n; i++) types[i] = ColumnType(r.GetFieldType(i), schema[i], rows.Select(x => x[i]).Where(x => x is not DBNull));
            w.U8(0x81).U16(n);
            // Every column is reported as nullable with user type 0, whatever MariaDB's schema
            // says about it.
            for (int i = 0; i < n; i++) w.U32(0).U16(0x0009).Bytes(types[i].Raw).BVar(r.GetName(i));
            foreach (var row in rows)
            {
                w.U8(0xD1);
                for (int i = 0; i < n; i++) WriteValue(w, types[i], row[i]);
            }
            w.Done(DONEINPROC, 0x11, 0xC1, rows.Count);
        } while (r.NextResult());
    }

    static TypeInfo ColumnType(Type t, System.Data.Common.DbColumn col, IEnumerable<object> vals)
    {
        TypeInfo Fixed(byte type, int len) => new() { Type = type, Len = len, Raw = new[] { type, (byte)len } };
        TypeInfo Var(byte type, int maxBytes)
        {
            bool plp = vals.Any(v => (v is byte[] b ? b.Length : ToStr(v).Length * 2) > maxBytes);
            var tw = new W().U8(type).U16(plp ? 0xFFFF : maxBytes);
            if (type == 0xE7) tw.Bytes(Collation);
            return new() { Type = type, Len = plp ? 0xFFFF : maxBytes, Plp = plp, Raw = tw.ToArray() };
        }
        if (t == typeof(bool) || (t == typeof(ulong) && col.DataTypeName == "BIT" && col.ColumnSize == 1)) return Fixed(0x68, 1);
        if (t == typeof(byte)) return Fixed(0x26, 1);
        if (t == typeof(sbyte)) return Fixed(0x26, vals.Any(v => (sbyte)v < 0) ? 2 : 1); // SQL tinyint is 0..255
        if (t == typeof(short)) return Fixed(0x26, 2);
        if (t == typeof(ushort) || t == typeof(int)) return Fixed(0x26, 4);
        if (t == typeof(uint) || t == typeof(long) || t == typeof(ulong)) return Fixed(0x26, 8);
        // Decimal columns go out as an 8-byte float instead of SQL Server's decimal type, so the
        // client reads them as double and may lose digits beyond double precision.
        if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) return Fixed(0x6D, 8);
        if (t == typeof(DateTime) || t == typeof(DateTimeOffset)) return Fixed(0x6F, 8);
        if (t == typeof(byte[])) return Var(0xA5, 8000);
        return Var(0xE7, 8000);
    }

    // ---- values ----

    static long ToLong(object v) => v switch
    {
        bool b => b ? 1 : 0, string s => long.Parse(s, CultureInfo.InvariantCulture), byte[] b => long.Parse(Encoding.UTF8.GetString(b)),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture)
    };
    static bool ToBool(object v) => v switch
    {
        bool b => b, string s when bool.TryParse(s, out var x) => x, _ => ToLong(v) != 0
    };
    static DateTime ToDate(object v) => v switch
    {
        DateTime d => d, DateTimeOffset o => o.DateTime, MySqlDateTime m => m.GetDateTime(),
        byte[] b => DateTime.Parse(Encoding.UTF8.GetString(b), CultureInfo.InvariantCulture),
        _ => DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
    };
    static string ToStr(object v) => v switch
    {
        string s => s, byte[] b => Encoding.UTF8.GetString(b), DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0", _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    /// <summary>Writes one value (a ROW column or a RETURNVALUE) in the given TDS type.</summary>
    static void WriteValue(W w, TypeInfo t, object v)
    {
        if (v is DBNull) v = null;
        switch (t.Type)
        {
            case 0x26:
                if (v == null) { w.U8(0); break; }
                long x = ToLong(v); w.U8(t.Len);
                for (int i = 0; i < t.Len; i++) w.U8((int)(x >> (8 * i)));
                break;
            case 0x68: if (v == null) w.U8(0); else w.U8(1).U8(ToBool(v) ? 1 : 0); break;
            case 0x6D:
                if (v == null) { w.U8(0); break; }
                double f = v is string fs ? double.Parse(fs, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
                w.U8(t.Len).Bytes(t.Len == 4 ? BitConverter.GetBytes((float)f) : BitConverter.GetBytes(f));
                break;
            case 0x6F:
                if (v == null) { w.U8(0); break; }
                var dt = ToDate(v); int days = (dt.Date - Base1900).Days;
                if (t.Len == 4) { w.U8(4).U16(days).U16((int)dt.TimeOfDay.TotalMinutes); break; }
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 0.3 / TimeSpan.TicksPerMillisecond);
                if (ticks >= 25920000) { days++; ticks = 0; }
                w.U8(8).U32(days).U32(ticks);
                break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xF1: case 0xA5: case 0xAD:
                byte[] b = v == null ? null : t.Type is 0xA5 or 0xAD ? (v as byte[] ?? Encoding.UTF8.GetBytes(ToStr(v)))
                    : t.Type is 0xA7 or 0xAF ? Cp1252.GetBytes(ToStr(v)) : Encoding.Unicode.GetBytes(ToStr(v));
                if (t.Plp)
                {
                    if (b == null) { w.U64(ulong.MaxValue); break; }
                    w.U64((ulong)b.Length);
                    if (b.Length > 0) w.U32(b.Length).Bytes(b);
                    w.U32(0);
                }
                else if (b == null) w.U16(0xFFFF);
                else { if (b.Length > t.Len) b = b[..t.Len]; w.U16(b.Length).Bytes(b); }
                break;
            default: throw new NotSupportedException($"TdsServer: output type 0x{t.Type:X2} not supported");
        }
    }
}
