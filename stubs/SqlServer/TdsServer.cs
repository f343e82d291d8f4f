// Stand-in for SQL Server, which can't be had here: speaks TDS 7.4 on 127.0.0.1 to the program's
// System.Data.SqlClient and hands the SQL on to SQLite. Database D is the file DIR/D.db. Any user
// and password are accepted; nothing is encrypted. Only what the program's SQL and its schema use is
// translated from T-SQL: IDENTITY(1,1) keys, ISNULL(a, b) and SET @x = @@IDENTITY.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer;

public sealed class TdsServer : IDisposable
{
    private readonly string dataDir;
    private readonly TcpListener listener;

    public TdsServer(string dataDir, int port)
    {
        this.dataDir = dataDir;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => new Session(dataDir, client).Run());
            }
        });
    }

    public void Dispose() => listener.Stop();

    /// <summary>
    /// Runs a T-SQL script, split at lines reading GO, into database D (its file is made if missing).
    /// </summary>
    public static void RunScript(string dataDir, string database, string script)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, database + ".db") }.ToString());
        conn.Open();
        foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            if (batch.Trim().Length == 0)
                continue;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Translate(batch, out _);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Turns the T-SQL that the program and its schema use into SQLite's; the targets of
    /// SET @x = @@IDENTITY are taken out and returned.
    /// </summary>
    internal static string Translate(string sql, out List<string> identityTargets)
    {
        var targets = new List<string>();
        sql = Regex.Replace(sql, @"\bSET\s+(@\w+)\s*=\s*@@IDENTITY\b", m => { targets.Add(m.Groups[1].Value); return string.Empty; }, RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        identityTargets = targets;
        return sql;
    }

    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

    private enum ColType { Int4, Int8, NVarChar, DateTime }

    private sealed record Param(string Name, bool Output, ColType Type, object Value);

    private sealed class Session(string dataDir, TcpClient client)
    {
        private const byte Sql2012Interface = 1;

        private readonly NetworkStream stream = client.GetStream();
        private int packetSize = 4096;
        private SqliteConnection db;
        private SqliteTransaction transaction;
        private long transactionId;

        public async Task Run()
        {
            try
            {
                while (true)
                {
                    var (type, body) = await ReadMessage();
                    if (type == 0)
                        break;
                    var reply = new Tokens();
                    switch (type)
                    {
                        case 0x12: PreLogin(reply); break;
                        case 0x10: Login(new Reader(body), reply); break;
                        case 0x01: Batch(new Reader(body), reply); break;
                        case 0x03: Rpc(new Reader(body), reply); break;
                        case 0x0E: TransactionManager(new Reader(body), reply); break;
                        // Other messages, the client's attention (cancel) message among them, get
                        // only an error reply, where SQL Server acts on them.
                        default: reply.Error(0, $"TDS message type {type} is not supported"); reply.Done(0xFD, 0x0002, 0, 0); break;
                    }
                    await Send(reply.ToArray());
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.Error.WriteLine("session ended: " + ex); }
            finally
            {
                transaction?.Dispose();
                db?.Dispose();
                client.Dispose();
            }
        }

        private async Task<(byte Type, byte[] Body)> ReadMessage()
        {
            var body = new MemoryStream();
            var header = new byte[8];
            byte type;
            do
            {
                if (!await ReadExactly(header))
                    return (0, null);
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!await ReadExactly(payload))
                    return (0, null);
                body.Write(payload);
            } while ((header[1] & 0x01) == 0);
            return (type, body.ToArray());
        }

        private async Task<bool> ReadExactly(byte[] buffer)
        {
            try { await stream.ReadExactlyAsync(buffer); return true; }
            catch (EndOfStreamException) { return false; }
        }

        /// <summary>Sends a reply cut into packets no longer than the packet size in force.</summary>
        private async Task Send(byte[] data)
        {
            int chunk = packetSize - 8, id = 1, offset = 0;
            do
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length == data.Length;
                var packet = new byte[length + 8];
                // Bytes 4 and 5 of the header stay zero, where SQL Server writes the session's
                // process id (SPID).
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = (byte)id++;
                Array.Copy(data, offset, packet, 8, length);
                await stream.WriteAsync(packet);
                offset += length;
            } while (offset < data.Length);
        }

        private static void PreLogin(Tokens reply)
        {
            // VERSION 12.0, ENCRYPTION not supported, INSTOPT ok, MARS off.
            byte[] options = { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF };
            reply.Bytes(options);
            reply.Bytes(new byte[] { 12, 0, 0, 0, 0, 0 });
            reply.Bytes(new byte[] { 0x02, 0x00, 0x00 });
        }

        private void Login(Reader login, Tokens reply)
        {
            // The packet size the client asks for is taken as it is; SQL Server allows only 512 to
            // 32767 bytes.
            packetSize = (int)BitConverter.ToUInt32(login.Data, 8);
            string database = login.StringAt(BitConverter.ToUInt16(login.Data, 68), BitConverter.ToUInt16(login.Data, 70));
            string file = Path.Combine(dataDir, database + ".db");
            // An empty database name is refused here, where SQL Server opens the login's default
            // database.
            if (database.Length == 0 || !File.Exists(file))
            {
                reply.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
                reply.Done(0xFD, 0x0002, 0, 0);
                return;
            }
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite }.ToString());
            db.Open();

            reply.EnvChange(1, Tokens.BVarChar(database), Tokens.BVarChar("master"));
            reply.EnvChange(7, Tokens.BVarByte(Collation), Tokens.BVarByte(Array.Empty<byte>()));
            var ack = new Tokens();
            ack.Byte(Sql2012Interface);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.Bytes(Tokens.BVarChar("Microsoft SQL Server"));
            ack.Bytes(new byte[] { 12, 0, 0, 0 });
            reply.Byte(0xAD);
            reply.UShort(ack.Length);
            reply.Bytes(ack.ToArray());
            reply.EnvChange(4, Tokens.BVarChar(packetSize.ToString(CultureInfo.InvariantCulture)), Tokens.BVarChar("4096"));
            reply.Done(0xFD, 0, 0, 0);
        }

        private void Batch(Reader request, Tokens reply)
        {
            request.SkipAllHeaders();
            string sql = request.Chars(request.Remaining / 2);
            try
            {
                Execute(sql, new List<Param>(), reply, 0xFD);
                reply.Done(0xFD, 0, 0, 0);
            }
            catch (Exception ex)
            {
                // Every failure becomes error 50000 carrying SQLite's own message, so
                // SqlException.Number and the text differ from what SQL Server would report.
                reply.Error(50000, ex.Message);
                reply.Done(0xFD, 0x0002, 0, 0);
            }
        }

        /// <summary>sp_executesql: the statement, the declarations, then the parameters by name.</summary>
        private void Rpc(Reader request, Tokens reply)
        {
            request.SkipAllHeaders();
            int nameLength = request.UShort();
            // Only sp_executesql is run, given by name or by procedure id 10; SQL Server would run
            // any other procedure too.
            string procedure = nameLength == 0xFFFF ? (request.UShort() == 10 ? "sp_executesql" : "?") : request.Chars(nameLength);
            request.UShort();
            var parameters = new List<Param>();
            while (request.Remaining > 0)
                parameters.Add(request.Parameter());
            try
            {
                if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count < 1)
                    throw new InvalidOperationException($"Could not find stored procedure '{procedure}'.");
                var values = Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), reply, 0xFF);
                reply.Byte(0x79);
                reply.Int(0);
                ushort ordinal = 0;
                foreach (Param p in parameters)
                {
                    if (!p.Output)
                    {
                        ordinal++;
                        continue;
                    }
                    reply.Byte(0xAC);
                    reply.UShort(ordinal++);
                    reply.Bytes(Tokens.BVarChar(p.Name));
                    reply.Byte(0x01);
                    reply.Int(0);
                    reply.UShort(0x0001);
                    reply.TypeInfo(p.Type);
                    // An output parameter comes back with the value the client sent unless SET @x
                    // = @@IDENTITY named it; SQL Server returns whatever the statement assigned.
                    reply.Value(p.Type, values.TryGetValue(p.Name, out object v) ? v : p.Value);
                }
                reply.Done(0xFE, 0, 0, 0);
            }
            catch (Exception ex)
            {
                reply.Error(50000, ex.Message);
                reply.Done(0xFE, 0x0002, 0, 0);
            }
        }

        /// <summary>
        /// Runs the SQL and writes each result set or row count closed by a done token of the given
        /// kind, more to follow. Returns the values that SET @x = @@IDENTITY gives.
        /// </summary>
        private Dictionary<string, object> Execute(string sql, List<Param> parameters, Tokens reply, byte doneToken)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = Translate(sql, out List<string> identityTargets);
            foreach (Param p in parameters)
                cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
            using (var reader = cmd.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    var types = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnType(reader, i, rows)).ToArray();
                    reply.Byte(0x81);
                    reply.UShort(types.Length);
                    for (int i = 0; i < types.Length; i++)
                    {
                        reply.Int(0);
                        reply.UShort(0x0001);
                        reply.TypeInfo(types[i]);
                        reply.Bytes(Tokens.BVarChar(reader.GetName(i)));
                    }
                    foreach (object[] row in rows)
                    {
                        reply.Byte(0xD1);
                        for (int i = 0; i < types.Length; i++)
                            reply.Value(types[i], row[i]);
                    }
                    reply.Done(doneToken, 0x0011, 0xC1, rows.Count);
                } while (reader.NextResult());
                if (reader.RecordsAffected >= 0)
                    reply.Done(doneToken, 0x0011, 0xC3, reader.RecordsAffected);
            }

            var values = new Dictionary<string, object>();
            if (identityTargets.Count > 0)
            {
                using var identity = db.CreateCommand();
                identity.Transaction = transaction;
                // @@IDENTITY is read once, after the whole command, as SQLite's last row id of the
                // connection: an insert into any table counts and it is 0 before any insert, where
                // SQL Server takes the value at the SET, counts identity columns only and gives
                // NULL when none was inserted.
                identity.CommandText = "SELECT last_insert_rowid()";
                object id = identity.ExecuteScalar();
                foreach (string target in identityTargets)
                    values[target] = id;
            }
            return values;
        }

        /// <summary>By the column's declared type; a column with none by its first value.</summary>
        private static ColType ColumnType(SqliteDataReader reader, int i, List<object[]> rows)
        {
            string declared;
            try { declared = reader.GetDataTypeName(i).ToUpperInvariant(); }
            catch (InvalidOperationException)
            {
                object first = rows.Select(r => r[i]).FirstOrDefault(v => v != DBNull.Value);
                declared = first is long ? "INTEGER" : "TEXT";
            }
            if (declared.Contains("DATE"))
                return ColType.DateTime;
            // Declared integer types other than INT, INTEGER included, go out as 8-byte values, so
            // the INTEGER key made from IDENTITY(1,1) reads back as Int64 where SQL Server sends
            // int.
            if (declared.Contains("INT"))
                return declared == "INT" ? ColType.Int4 : ColType.Int8;
            // Any other declared type, REAL, FLOAT, DECIMAL or BIT among them, goes out as
            // nvarchar text, unlike SQL Server, which sends each in its own TDS type.
            return ColType.NVarChar;
        }

        private void TransactionManager(Reader request, Tokens reply)
        {
            request.SkipAllHeaders();
            // Only the request type is read: the isolation level and name sent with a begin are
            // ignored, where SQL Server applies them.
            int kind = request.UShort();
            var descriptor = BitConverter.GetBytes(transactionId);
            switch (kind)
            {
                case 5: // begin
                    transaction = db.BeginTransaction();
                    descriptor = BitConverter.GetBytes(++transactionId);
                    reply.EnvChange(8, Tokens.BVarByte(descriptor), Tokens.BVarByte(Array.Empty<byte>()));
                    break;
                case 7: // commit
                case 8: // rollback
                    if (kind == 7)
                        transaction?.Commit();
                    else
                        transaction?.Rollback();
                    transaction?.Dispose();
                    transaction = null;
                    reply.EnvChange(kind == 7 ? (byte)9 : (byte)10, Tokens.BVarByte(Array.Empty<byte>()), Tokens.BVarByte(descriptor));
                    break;
                // Save-point, promote and distributed-transaction requests land here and are
                // refused, unlike SQL Server.
                default:
                    reply.Error(50000, $"Transaction request {kind} is not supported");
                    reply.Done(0xFD, 0x0002, 0, 0);
                    return;
            }
            reply.Done(0xFD, 0, 0, 0);
        }
    }

    /// <summary>Reads the little-endian values of a request.</summary>
    private sealed class Reader(byte[] data)
    {
        private int pos;
        public byte[] Data => data;
        public int Remaining => data.Length - pos;

        public byte Byte() => data[pos++];
        public int UShort() { int v = BitConverter.ToUInt16(data, pos); pos += 2; return v; }
        public byte[] Bytes(int n) { var b = data.AsSpan(pos, n).ToArray(); pos += n; return b; }
        public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));
        public string StringAt(int offset, int chars) => Encoding.Unicode.GetString(data, offset, chars * 2);
        public void SkipAllHeaders() => pos += BitConverter.ToInt32(data, pos);

        /// <summary>A parameter of an RPC request: name, status, type info and value.</summary>
        public Param Parameter()
        {
            string name = Chars(Byte());
            bool output = (Byte() & 0x01) != 0;
            byte type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                {
                    int max = Byte();
                    int length = Byte();
                    var bytes = Bytes(length);
                    object value = length == 0 ? null : length == 4 ? BitConverter.ToInt32(bytes) : BitConverter.ToInt64(bytes);
                    return new Param(name, output, max == 8 ? ColType.Int8 : ColType.Int4, value);
                }
                case 0x6F: // DATETIMN
                {
                    Byte();
                    var bytes = Bytes(Byte());
                    DateTime? value = bytes.Length == 0 ? null : Epoch.AddDays(BitConverter.ToInt32(bytes)).AddTicks(BitConverter.ToUInt32(bytes, 4) * TimeSpan.TicksPerSecond / 300);
                    return new Param(name, output, ColType.DateTime, value);
                }
                case 0xE7: // NVARCHAR
                {
                    UShort();
                    Bytes(5);
                    int length = UShort();
                    return new Param(name, output, ColType.NVarChar, length == 0xFFFF ? null : Encoding.Unicode.GetString(Bytes(length)));
                }
                case 0x63: // NTEXT, for a statement of over 4000 characters
                {
                    Bytes(4 + 5);
                    int length = BitConverter.ToInt32(Bytes(4));
                    return new Param(name, output, ColType.NVarChar, length == -1 ? null : Encoding.Unicode.GetString(Bytes(length)));
                }
                // Any other parameter type, such as BIT, FLOATN or VARBINARY, throws outside Rpc's
                // try, so Run ends the session, where SQL Server accepts every TDS type.
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
            }
        }
    }

    /// <summary>Writes the tokens of a reply.</summary>
    private sealed class Tokens
    {
        private readonly MemoryStream buffer = new MemoryStream();
        public int Length => (int)buffer.Length;
        public byte[] ToArray() => buffer.ToArray();

        public void Byte(byte b) => buffer.WriteByte(b);
        public void Bytes(byte[] b) => buffer.Write(b);
        public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
        public void Int(int v) => Bytes(BitConverter.GetBytes(v));

        public static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
        public static byte[] BVarByte(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();

        public void Done(byte token, int status, int command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(count));
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(1 + newValue.Length + oldValue.Length);
            Byte(type);
            Bytes(newValue);
            Bytes(oldValue);
        }

        public void Error(int number, string message, byte severity = 16)
        {
            var body = new Tokens();
            body.Int(number);
            body.Byte(1);
            body.Byte(severity);
            body.UShort(message.Length);
            body.Bytes(Encoding.Unicode.GetBytes(message));
            // The server name is always SqlServer and the line number 1, where SQL Server gives
            // its instance name and the line that failed.
            body.Bytes(BVarChar("SqlServer"));
            body.Bytes(BVarChar(string.Empty));
            body.Int(1);
            Byte(0xAA);
            UShort(body.Length);
            Bytes(body.ToArray());
        }

        public void TypeInfo(ColType type)
        {
            switch (type)
            {
                case ColType.Int4: Byte(0x26); Byte(4); break;
                case ColType.Int8: Byte(0x26); Byte(8); break;
                case ColType.DateTime: Byte(0x6F); Byte(8); break;
                default: Byte(0xE7); UShort(8000); Bytes(Collation); break;
            }
        }

        public void Value(ColType type, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                if (type == ColType.NVarChar)
                    UShort(0xFFFF);
                else
                    Byte(0);
                return;
            }
            switch (type)
            {
                case ColType.Int4: Byte(4); Int(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                case ColType.Int8: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture))); break;
                case ColType.DateTime:
                {
                    DateTime date = value as DateTime? ?? DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    Byte(8);
                    Int((date.Date - Epoch).Days);
                    Int((int)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                }
                default:
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    UShort(text.Length);
                    Bytes(text);
                    break;
                }
            }
        }
    }
}
