// Stand-in for SQL Server, for running LanriZo's SqlDBb under Mono on a machine without one.
// It speaks the part of TDS 7.4 that the SqlClient of .NET Framework / Mono uses for SqlDBb's
// calls: pre-login (no encryption), login, SQL batches, RPC sp_executesql with parameters,
// transactions, result sets (with the browse-mode key information that SqlCommandBuilder asks
// for), row counts and errors. Every statement runs for real on a SQLite database file.
// Start: dotnet SqlServerStub.dll <port> <database file>; it listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program
{
    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string db = args[1];
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, db).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>Builds a TDS token stream (little-endian, UCS-2 strings).</summary>
class TdsWriter
{
    public readonly MemoryStream Buffer = new MemoryStream();
    public void U8(int v) { Buffer.WriteByte((byte)v); }
    public void U16(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
    public void I32(int v) { Bytes(BitConverter.GetBytes(v)); }
    public void I64(long v) { Bytes(BitConverter.GetBytes(v)); }
    public void Bytes(byte[] b) { Buffer.Write(b, 0, b.Length); }
    public void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public byte[] ToArray() { return Buffer.ToArray(); }
    /// <summary>Writes a token whose body starts with its 16-bit length.</summary>
    public void Token(int token, TdsWriter body) { U8(token); U16((int)body.Buffer.Length); Bytes(body.ToArray()); }
}

class SqlError : Exception
{
    public readonly int Number;
    public SqlError(int number, string message) : base(message) { Number = number; }
}

class Column
{
    public string Name, Table, BaseName;
    public bool Key;
    public int Kind; // 0 int, 1 bigint, 2 float, 3 text, 4 binary
}

class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // LCID 1033, default sort
    const byte INTN = 0x26, FLTN = 0x6D, BITN = 0x68, NVARCHAR = 0xE7, BIGVARBIN = 0xA5;

    readonly TcpClient client;
    readonly NetworkStream net;
    readonly SqliteConnection db;
    SqliteTransaction tran;
    long tranId;

    public Session(TcpClient client, string dbFile)
    {
        this.client = client;
        net = client.GetStream();
        db = new SqliteConnection("Data Source=" + dbFile + ";Default Timeout=30");
        db.Open();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                int type;
                byte[] msg = ReadMessage(out type);
                if (msg == null) break;
                TdsWriter w = new TdsWriter();
                try
                {
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(w); break;
                        case 0x01: Batch(msg, w); break;
                        case 0x03: Rpc(msg, w); break;
                        case 0x0E: TransactionRequest(msg, w); break;
                        case 0x06: Done(w, 0xFD, 0x20, 0); break; // attention
                        default: throw new SqlError(50000, "Request type " + type + " is not supported by this stand-in");
                    }
                }
                catch (Exception ex)
                {
                    w = new TdsWriter();
                    SqlError se = ex as SqlError;
                    Error(w, se != null ? se.Number : 50000, ex is SqliteException ? ((SqliteException)ex).Message : ex.Message);
                    Done(w, 0xFD, 0x02, 0);
                }
                Send(0x04, w.ToArray());
            }
        }
        catch (IOException) { }
        finally
        {
            if (tran != null) tran.Dispose();
            db.Dispose();
            client.Close();
        }
    }

    byte[] ReadMessage(out int type)
    {
        MemoryStream ms = new MemoryStream();
        type = 0;
        byte[] head = new byte[8];
        while (true)
        {
            if (!ReadFull(head, 8)) return null;
            type = head[0];
            int len = (head[2] << 8) | head[3];
            byte[] body = new byte[len - 8];
            if (!ReadFull(body, body.Length)) return null;
            ms.Write(body, 0, body.Length);
            if ((head[1] & 1) != 0) return ms.ToArray();
        }
    }

    bool ReadFull(byte[] b, int n)
    {
        for (int got = 0; got < n;)
        {
            int r = net.Read(b, got, n - got);
            if (r <= 0) return false;
            got += r;
        }
        return true;
    }

    void Send(int type, byte[] data)
    {
        const int size = 4096;
        int id = 1;
        for (int off = 0; off < data.Length || off == 0; off += size - 8)
        {
            int n = Math.Min(size - 8, data.Length - off);
            bool last = off + n >= data.Length;
            byte[] p = new byte[n + 8];
            p[0] = (byte)type; p[1] = (byte)(last ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[6] = (byte)id++;
            Array.Copy(data, off, p, 8, n);
            net.Write(p, 0, p.Length);
            if (last) break;
        }
    }

    // ---- login ----

    void PreLogin(TdsWriter w)
    {
        // Options: version, encryption (2 = not supported), instance, thread id, MARS; then the data.
        byte[][] data = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            w.U8(i); w.U8(offset >> 8); w.U8(offset); w.U8(data[i].Length >> 8); w.U8(data[i].Length);
            offset += data[i].Length;
        }
        w.U8(0xFF);
        foreach (byte[] d in data) w.Bytes(d);
    }

    void Login(TdsWriter w)
    {
        EnvChange(w, 1, "master", "");
        TdsWriter c = new TdsWriter();
        c.U8(7); c.U8(Collation.Length); c.Bytes(Collation); c.U8(0);
        w.Token(0xE3, c);
        EnvChange(w, 4, "4096", "4096");
        TdsWriter a = new TdsWriter();
        a.U8(1); a.Bytes(new byte[] { 0x74, 0, 0, 4 }); a.BVarChar("SqlServerStub"); a.Bytes(new byte[] { 16, 0, 0, 0 });
        w.Token(0xAD, a);
        Done(w, 0xFD, 0, 0);
    }

    static void EnvChange(TdsWriter w, int kind, string now, string old)
    {
        TdsWriter e = new TdsWriter();
        e.U8(kind); e.BVarChar(now); e.BVarChar(old);
        w.Token(0xE3, e);
    }

    // ---- transactions ----

    void TransactionRequest(byte[] msg, TdsWriter w)
    {
        int pos = (int)BitConverter.ToUInt32(msg, 0);
        int request = BitConverter.ToUInt16(msg, pos);
        byte[] id = BitConverter.GetBytes(tranId);
        TdsWriter e = new TdsWriter();
        if (request == 5)
        {
            tran = db.BeginTransaction();
            id = BitConverter.GetBytes(++tranId);
            e.U8(8); e.U8(8); e.Bytes(id); e.U8(0);
        }
        else if (request == 7 || request == 8)
        {
            if (tran == null) throw new SqlError(3902, "There is no transaction to end");
            if (request == 7) tran.Commit(); else tran.Rollback();
            tran.Dispose();
            tran = null;
            e.U8(request == 7 ? 9 : 10); e.U8(0); e.U8(8); e.Bytes(id);
        }
        else throw new SqlError(50000, "Transaction request " + request + " is not supported by this stand-in");
        w.Token(0xE3, e);
        Done(w, 0xFD, 0, 0);
    }

    // ---- statements ----

    void Batch(byte[] msg, TdsWriter w)
    {
        int pos = (int)BitConverter.ToUInt32(msg, 0);
        Execute(Encoding.Unicode.GetString(msg, pos, msg.Length - pos), new Dictionary<string, object>(), w, false);
    }

    void Rpc(byte[] msg, TdsWriter w)
    {
        int pos = (int)BitConverter.ToUInt32(msg, 0);
        int nameLen = BitConverter.ToUInt16(msg, pos); pos += 2;
        int proc = -1;
        if (nameLen == 0xFFFF) { proc = BitConverter.ToUInt16(msg, pos); pos += 2; }
        else pos += nameLen * 2;
        if (proc != 10) throw new SqlError(2812, "Only sp_executesql is supported by this stand-in");
        pos += 2; // option flags
        List<KeyValuePair<string, object>> ps = new List<KeyValuePair<string, object>>();
        while (pos < msg.Length && msg[pos] != 0x80 && msg[pos] != 0xFF)
        {
            int n = msg[pos++];
            string name = Encoding.Unicode.GetString(msg, pos, n * 2); pos += n * 2;
            pos++; // status
            ps.Add(new KeyValuePair<string, object>(name, ReadValue(msg, ref pos)));
        }
        Dictionary<string, object> values = new Dictionary<string, object>();
        for (int i = 2; i < ps.Count; i++) values[ps[i].Key] = ps[i].Value;
        Execute((string)ps[0].Value, values, w, true);
        w.U8(0x79); w.I32(0); // return status
        Done(w, 0xFE, 0, 0);
    }

    static object ReadValue(byte[] m, ref int pos)
    {
        byte type = m[pos++];
        switch (type)
        {
            case INTN: case BITN: case FLTN: case 0x6F: case 0x24:
                {
                    pos++; // max length
                    int len = m[pos++];
                    int at = pos; pos += len;
                    if (len == 0) return DBNull.Value;
                    if (type == INTN) return len == 1 ? m[at] : len == 2 ? BitConverter.ToInt16(m, at) : len == 4 ? BitConverter.ToInt32(m, at) : BitConverter.ToInt64(m, at);
                    if (type == BITN) return m[at] != 0;
                    if (type == FLTN) return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                    if (type == 0x24) { byte[] g = new byte[16]; Array.Copy(m, at, g, 0, 16); return new Guid(g).ToString(); }
                    DateTime day = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at));
                    return day.AddMilliseconds(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
            case 0x6A: case 0x6C:
                {
                    pos++; pos++; int scale = m[pos++];
                    int len = m[pos++];
                    int at = pos; pos += len;
                    if (len == 0) return DBNull.Value;
                    int[] bits = new int[4];
                    for (int i = 0; i < (len - 1) / 4; i++) bits[i] = BitConverter.ToInt32(m, at + 1 + i * 4);
                    return (double)new decimal(bits[0], bits[1], bits[2], m[at] == 0, (byte)scale);
                }
            case NVARCHAR: case 0xEF: case 0xA7: case 0xAF: case BIGVARBIN: case 0xAD:
                {
                    int max = BitConverter.ToUInt16(m, pos); pos += 2;
                    bool text = type != BIGVARBIN && type != 0xAD;
                    if (text) pos += 5;
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(m, pos); pos += 8;
                        if (total == ulong.MaxValue) return DBNull.Value;
                        MemoryStream ms = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(m, pos)) != 0;) { ms.Write(m, pos + 4, chunk); pos += 4 + chunk; }
                        pos += 4;
                        data = ms.ToArray();
                    }
                    else
                    {
                        int len = BitConverter.ToUInt16(m, pos); pos += 2;
                        if (len == 0xFFFF) return DBNull.Value;
                        data = new byte[len];
                        Array.Copy(m, pos, data, 0, len); pos += len;
                    }
                    if (!text) return data;
                    return type == NVARCHAR || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                }
            default:
                throw new SqlError(50000, "Parameter type 0x" + type.ToString("X2") + " is not supported by this stand-in");
        }
    }

    static readonly Regex SetOption = new Regex(@"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", RegexOptions.IgnoreCase);

    void Execute(string sql, Dictionary<string, object> values, TdsWriter w, bool inProc)
    {
        bool schemaOnly = false, browse = false;
        foreach (Match m in SetOption.Matches(sql))
        {
            bool on = m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
            if (m.Groups[1].Value.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase)) schemaOnly |= on; else browse |= on;
        }
        sql = SetOption.Replace(sql, " ").Trim();
        int doneToken = inProc ? 0xFF : 0xFD;
        if (sql.Length == 0) { Done(w, doneToken, 0, 0); return; }
        using (SqliteCommand cmd = db.CreateCommand())
        {
            cmd.Transaction = tran;
            cmd.CommandText = sql;
            foreach (KeyValuePair<string, object> p in values) cmd.Parameters.AddWithValue(p.Key, p.Value);
            using (SqliteDataReader r = cmd.ExecuteReader(browse ? CommandBehavior.KeyInfo : CommandBehavior.Default))
            {
                do
                {
                    if (r.FieldCount == 0) continue;
                    List<object[]> rows = new List<object[]>();
                    while (!schemaOnly && r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
                    List<Column> cols = Describe(r, rows, browse);
                    Results(w, cols, rows, browse);
                    Done(w, doneToken, 0x11, rows.Count);
                } while (r.NextResult());
                Done(w, doneToken, (r.RecordsAffected >= 0 ? 0x10 : 0) | (inProc ? 0x01 : 0), Math.Max(r.RecordsAffected, 0), 0xC3);
            }
        }
    }

    static List<Column> Describe(SqliteDataReader r, List<object[]> rows, bool browse)
    {
        DataTable schema = browse ? r.GetSchemaTable() : null;
        List<Column> cols = new List<Column>();
        for (int i = 0; i < r.FieldCount; i++)
        {
            Column c = new Column { Name = r.GetName(i) };
            string decl = (r.GetDataTypeName(i) ?? "").ToUpperInvariant();
            object sample = null;
            foreach (object[] row in rows) if (!(row[i] is DBNull)) { sample = row[i]; break; }
            if (decl.Contains("INT") || sample is long)
            {
                bool big = decl.Contains("BIGINT");
                foreach (object[] row in rows) if (row[i] is long && ((long)row[i] > int.MaxValue || (long)row[i] < int.MinValue)) big = true;
                c.Kind = big ? 1 : 0;
            }
            else if (decl.Contains("REAL") || decl.Contains("FLOA") || decl.Contains("DOUB") || sample is double) c.Kind = 2;
            else if (decl.Contains("BLOB") || decl.Contains("BINARY") || sample is byte[]) c.Kind = 4;
            else c.Kind = 3;
            if (schema != null)
            {
                DataRow s = schema.Rows[i];
                c.Table = s["BaseTableName"] as string;
                c.BaseName = s["BaseColumnName"] as string;
                c.Key = s["IsKey"] is bool && (bool)s["IsKey"];
            }
            cols.Add(c);
        }
        return cols;
    }

    static void Results(TdsWriter w, List<Column> cols, List<object[]> rows, bool browse)
    {
        w.U8(0x81); w.U16(cols.Count);
        foreach (Column c in cols)
        {
            w.I32(0);
            w.U16(0x0001 | 0x0008); // nullable, updatability unknown (not read-only)
            switch (c.Kind)
            {
                case 0: w.U8(INTN); w.U8(4); break;
                case 1: w.U8(INTN); w.U8(8); break;
                case 2: w.U8(FLTN); w.U8(8); break;
                case 3: w.U8(NVARCHAR); w.U16(8000); w.Bytes(Collation); break;
                default: w.U8(BIGVARBIN); w.U16(8000); break;
            }
            w.BVarChar(c.Name);
        }
        if (browse)
        {
            List<string> tables = new List<string>();
            foreach (Column c in cols) if (!string.IsNullOrEmpty(c.Table) && !tables.Contains(c.Table)) tables.Add(c.Table);
            TdsWriter t = new TdsWriter();
            foreach (string name in tables) { t.U8(1); t.UsVarChar(name); }
            w.Token(0xA4, t);
            TdsWriter ci = new TdsWriter();
            for (int i = 0; i < cols.Count; i++)
            {
                Column c = cols[i];
                int table = string.IsNullOrEmpty(c.Table) ? 0 : tables.IndexOf(c.Table) + 1;
                bool renamed = table != 0 && c.BaseName != null && c.BaseName != c.Name;
                ci.U8(i + 1); ci.U8(table);
                ci.U8((c.Key ? 0x08 : 0) | (table == 0 ? 0x04 : 0) | (renamed ? 0x20 : 0));
                if (renamed) ci.BVarChar(c.BaseName);
            }
            w.Token(0xA5, ci);
        }
        foreach (object[] row in rows)
        {
            w.U8(0xD1);
            for (int i = 0; i < cols.Count; i++)
            {
                object v = row[i];
                bool isNull = v is DBNull;
                switch (cols[i].Kind)
                {
                    case 0: if (isNull) w.U8(0); else { w.U8(4); w.I32((int)Convert.ToInt64(v)); } break;
                    case 1: if (isNull) w.U8(0); else { w.U8(8); w.I64(Convert.ToInt64(v)); } break;
                    case 2: if (isNull) w.U8(0); else { w.U8(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); } break;
                    case 3:
                        if (isNull) { w.U16(0xFFFF); break; }
                        byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        if (s.Length > 8000) throw new SqlError(50000, "Text longer than 4000 characters is not supported by this stand-in");
                        w.U16(s.Length); w.Bytes(s);
                        break;
                    default:
                        if (isNull) { w.U16(0xFFFF); break; }
                        byte[] b = v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v));
                        if (b.Length > 8000) throw new SqlError(50000, "Binary data longer than 8000 bytes is not supported by this stand-in");
                        w.U16(b.Length); w.Bytes(b);
                        break;
                }
            }
        }
    }

    // curcmd 0xC1 marks a SELECT, whose count is no "rows affected"; 0xC3 marks a change.
    static void Done(TdsWriter w, int token, int status, long count, int curcmd = 0xC1)
    {
        w.U8(token); w.U16(status); w.U16(curcmd); w.I64(count);
    }

    static void Error(TdsWriter w, int number, string message)
    {
        TdsWriter e = new TdsWriter();
        e.I32(number); e.U8(1); e.U8(16);
        e.UsVarChar(message); e.BVarChar("SqlServerStub"); e.BVarChar(""); e.I32(1);
        w.Token(0xAA, e);
    }
}
