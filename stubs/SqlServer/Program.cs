// Stand-in for SQL Server, for the tests and the example: it listens on 127.0.0.1:1433, answers as
// much of the TDS protocol as HiSql's calls use (strings up to 4000 characters), and runs the SQL
// on SQLite, one file per Initial Catalog in its working folder.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

static void Serve(TcpClient client)
{
    using var s = client.GetStream();
    using var db = new SqliteConnection();
    string bulkTable = null;
    try
    {
        while (true)
        {
            var (type, m) = Read(s);
            var o = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            try
            {
                Answer(type, m, o, db, ref bulkTable);
            }
            catch (SqliteException e)
            {
                // ERROR, then DONE with its error bit.
                o.Write((byte)0xAA);
                o.Write((short)(14 + 2 * e.Message.Length));
                o.Write(new byte[] { 0x50, 0xC3, 0, 0, 1, 16 });
                o.Write((short)e.Message.Length);
                o.Write(e.Message.ToCharArray());
                o.Write(new byte[6]);
                Done(o, 2, 0);
            }
            Send(s, ((MemoryStream)o.BaseStream).ToArray());
        }
    }
    catch (IOException)
    {
    }
}

static void Answer(int type, byte[] m, BinaryWriter o, SqliteConnection db, ref string bulkTable)
{
    var r = new BinaryReader(new MemoryStream(m), Encoding.Unicode);
    if (type == 0x12)
    {
        // PRELOGIN: VERSION, and ENCRYPTION not supported.
        o.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
        return;
    }
    if (type == 0x10)
    {
        // LOGIN7: LOGINACK, the collation, DONE.
        r.BaseStream.Position = 68;
        db.ConnectionString = "Data Source=" + Encoding.Unicode.GetString(m, r.ReadUInt16(), r.ReadUInt16() * 2) + ".db";
        db.Open();
        o.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0, 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
        Done(o, 0, 0);
        return;
    }
    if (type == 0x06)
    {
        // Attention.
        Done(o, 0x20, 0);
        return;
    }
    if (type == 0x07)
    {
        // Bulk load into the last "insert bulk" table, all NVARCHAR.
        r.ReadByte();
        var names = new string[r.ReadUInt16()];
        for (int i = 0; i < names.Length; i++)
        {
            r.ReadBytes(14);
            r.ReadChars(r.ReadByte());
            names[i] = "@p" + i;
        }
        var insert = new SqliteCommand("INSERT INTO " + bulkTable + " VALUES (" + string.Join(",", names) + ")", db);
        int count = 0;
        for (; r.ReadByte() == 0xD1; count++)
        {
            insert.Parameters.Clear();
            foreach (var name in names)
                insert.Parameters.AddWithValue(name, Value(r, false) ?? DBNull.Value);
            insert.ExecuteNonQuery();
        }
        Done(o, 0x10, count);
        return;
    }
    // SQL batch, or RPC of sp_executesql: statement, declarations, parameters.
    r.BaseStream.Position = r.ReadInt32();
    var c = new SqliteCommand(type == 0x01 ? Encoding.Unicode.GetString(r.ReadBytes(m.Length)) : null, db);
    if (type == 0x03)
    {
        r.ReadBytes(6);
        for (int i = 0; r.BaseStream.Position < m.Length; i++)
        {
            string name = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            object v = Value(r, true);
            if (i == 0) c.CommandText = (string)v;
            else if (i > 1) c.Parameters.AddWithValue(name, v ?? DBNull.Value);
        }
    }
    var bulk = Regex.Match(c.CommandText, @"^insert bulk (.+?) \(");
    var format = Regex.Match(c.CommandText, @"FMTONLY ON select \* from (.+) SET");
    if (bulk.Success)
    {
        bulkTable = bulk.Groups[1].Value;
        Done(o, 0, 0);
        return;
    }
    if (format.Success)
    {
        // SqlBulkCopy asks for @@trancount, the columns, their collations.
        c.CommandText = "select 0; select * from " + format.Groups[1].Value + " where 0; select name, 0, 0, null from pragma_table_info(@t)";
        c.Parameters.AddWithValue("@t", format.Groups[1].Value.Trim('[', ']'));
    }
    // A column whose first non-NULL value is an integer goes as INTN, others as NVARCHAR.
    using var reader = c.ExecuteReader();
    do
    {
        if (reader.FieldCount == 0) continue;
        var rows = new List<object[]>();
        while (reader.Read())
        {
            rows.Add(new object[reader.FieldCount]);
            reader.GetValues(rows[^1]);
        }
        var ints = new bool[reader.FieldCount];
        o.Write((byte)0x81);
        o.Write((short)ints.Length);
        for (int i = 0; i < ints.Length; i++)
        {
            ints[i] = rows.Select(v => v[i]).FirstOrDefault(v => v is not DBNull) is long;
            o.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
            o.Write(ints[i] ? new byte[] { 0x26, 4 } : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
            o.Write((byte)reader.GetName(i).Length);
            o.Write(reader.GetName(i).ToCharArray());
        }
        foreach (var row in rows)
        {
            o.Write((byte)0xD1);
            for (int i = 0; i < ints.Length; i++)
            {
                byte[] v = row[i] is DBNull ? null : ints[i] ? BitConverter.GetBytes(Convert.ToInt32(row[i])) : Encoding.Unicode.GetBytes(row[i].ToString());
                if (ints[i]) o.Write((byte)(v?.Length ?? 0));
                else o.Write((ushort)(v?.Length ?? 0xFFFF));
                o.Write(v ?? new byte[0]);
            }
        }
        // More follows, count valid, 0xC1 SELECT.
        Done(o, 0x11, rows.Count, 0xC1);
    } while (reader.NextResult());
    Done(o, reader.RecordsAffected < 0 ? 0 : 0x10, reader.RecordsAffected);
}

static void Done(BinaryWriter o, int status, long count, int command = 0)
{
    o.Write((byte)0xFD);
    o.Write((short)status);
    o.Write((short)command);
    o.Write(count);
}

// A value, after its TYPE_INFO where one is sent: INTN of an int, or NVARCHAR and its collation.
static object Value(BinaryReader r, bool typeInfo)
{
    if (typeInfo && r.ReadByte() == 0x26)
    {
        r.ReadByte();
        return r.ReadByte() == 0 ? null : r.ReadInt32();
    }
    r.ReadBytes(typeInfo ? 7 : 0);
    int n = r.ReadUInt16();
    return n == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(n));
}

static (int, byte[]) Read(Stream s)
{
    var m = new MemoryStream();
    var h = new byte[8];
    do
    {
        s.ReadExactly(h);
        var d = new byte[(h[2] << 8 | h[3]) - 8];
        s.ReadExactly(d);
        m.Write(d);
    } while ((h[1] & 1) == 0);
    return (h[0], m.ToArray());
}

// Packets of at most 4096 bytes.
static void Send(Stream s, byte[] d)
{
    for (int i = 0; i == 0 || i < d.Length; i += 4088)
    {
        int n = Math.Min(4088, d.Length - i);
        s.Write(new byte[] { 4, (byte)(i + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 0, 0 });
        s.Write(d, i, n);
    }
}
