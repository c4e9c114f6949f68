// Stand-in for SQL Server, written for this project: a small TDS (MS-TDS 7.4) server on a loopback
// port that executes the T-SQL it receives on a SQLite database through Microsoft.Data.Sqlite.
// It speaks as much of the protocol as System.Data.SqlClient needs for the plug-in: PRELOGIN
// (no encryption), LOGIN7 (any login is accepted), SQL batches, RPC calls of sp_executesql,
// result sets, row counts and errors. Start: dotnet run --project stubs/SqlServer -- PORT FILE.db
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: SqlServer PORT FILE.db");
                return 2;
            }
            var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(args[1]) }.ToString();
            CreateSchema(connectionString);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                listener.Stop();
            };
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            var spid = 50;
            try
            {
                while (true)
                {
                    var session = new Session(listener.AcceptTcpClient(), connectionString, Interlocked.Increment(ref spid));
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                Console.WriteLine("stopped");
            }
            return 0;
        }

        // A new (missing or empty) file gets the tables of every *.sql file beside the program.
        private static void CreateSchema(string connectionString)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var count = connection.CreateCommand();
            count.CommandText = "SELECT count(*) FROM sqlite_master";
            if ((long)count.ExecuteScalar() != 0)
            {
                return;
            }
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
            {
                using var command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(file);
                command.ExecuteNonQuery();
                Console.WriteLine("created the tables of " + Path.GetFileName(file));
            }
        }
    }

    // Datetimes are stored, bound and compared as text "yyyy-MM-dd HH:mm:ss.fff" on SQL Server's
    // 1/300 s grid, so a value read through TDS and sent back as a parameter gives the same text.
    internal static class Dates
    {
        public const string Form = "yyyy-MM-dd HH:mm:ss.fff";
        public static readonly Regex Pattern = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        public static (int Days, int Ticks) ToTds(DateTime time)
        {
            var days = (int)(time.Date - Epoch).TotalDays;
            var ticks = (int)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
            return ticks == 300 * 86400 ? (days + 1, 0) : (days, ticks);
        }

        public static string Text(int days, int ticks)
        {
            return Epoch.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0)).ToString(Form, CultureInfo.InvariantCulture);
        }

        public static string Text(DateTime time)
        {
            var (days, ticks) = ToTds(time);
            return Text(days, ticks);
        }
    }

    // Writes a TDS token stream (little-endian).
    internal sealed class Tds
    {
        private readonly MemoryStream data = new MemoryStream();

        public Tds B(int value)
        {
            data.WriteByte((byte)value);
            return this;
        }

        public Tds U16(int value) => B(value).B(value >> 8);
        public Tds I32(long value) => U16((int)value).U16((int)(value >> 16));
        public Tds I64(long value) => I32(value).I32(value >> 32);
        public Tds BStr(string text) => B(text.Length).Bytes(Encoding.Unicode.GetBytes(text));
        public Tds UsStr(string text) => U16(text.Length).Bytes(Encoding.Unicode.GetBytes(text));
        public Tds Done(int token, int status, int command, long count) => B(token).U16(status).U16(command).I64(count);
        public byte[] ToArray() => data.ToArray();

        public Tds Bytes(params byte[] bytes)
        {
            data.Write(bytes, 0, bytes.Length);
            return this;
        }

        // A token whose body starts with its USHORT length (ENVCHANGE, LOGINACK, ERROR).
        public Tds Token(int token, Tds body)
        {
            var bytes = body.ToArray();
            return B(token).U16(bytes.Length).Bytes(bytes);
        }

        public Tds Error(string message)
        {
            return Token(0xAA, new Tds().I32(50000).B(1).B(16).UsStr(message).BStr("SqlServer stand-in").BStr("").I32(1));
        }
    }

    // A result column with the TDS type of its declared SQL type.
    internal sealed class Column
    {
        public byte Type;
        public int Length;
        public byte Precision;
        public byte Scale;

        // datetime -> DATETIMN(8), bigint/integer -> INTN(8), other int -> INTN(4), decimal(p,s) ->
        // DECIMALN(p,s), float/real -> FLTN(8), anything else -> NVARCHAR(4000).
        public static Column For(string declared)
        {
            var type = declared.ToLowerInvariant();
            // A date column is sent here as DATETIMN with a midnight time. SQL Server sends date
            // as its own DATENTYPE.
            if (type.StartsWith("datetime") || type == "date")
            {
                return new Column { Type = 0x6F, Length = 8 };
            }
            if (type.Contains("int"))
            {
                return new Column { Type = 0x26, Length = type.StartsWith("bigint") || type.StartsWith("integer") ? 8 : 4 };
            }
            if (type.StartsWith("decimal") || type.StartsWith("numeric"))
            {
                var size = Regex.Match(type, @"\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)");
                var precision = size.Success ? Math.Clamp(int.Parse(size.Groups[1].Value), 1, 38) : 18;
                // The scale is capped at 28, since values go through System.Decimal. SQL Server
                // allows a scale up to the precision, at most 38.
                var scale = size.Groups[2].Success ? Math.Min(int.Parse(size.Groups[2].Value), Math.Min(precision, 28)) : 0;
                var length = precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;
                return new Column { Type = 0x6A, Length = length, Precision = (byte)precision, Scale = (byte)scale };
            }
            if (type.StartsWith("float") || type.StartsWith("real") || type.StartsWith("double"))
            {
                return new Column { Type = 0x6D, Length = 8 };
            }
            // bit, binary, uniqueidentifier and every other unmatched type are sent as NVARCHAR
            // text here. SQL Server sends each in its own TDS type.
            return new Column { Type = 0xE7, Length = 8000 };
        }

        public void WriteInfo(Tds tds, string name, byte[] collation)
        {
            tds.I32(0).U16(1).B(Type);
            if (Type == 0xE7)
            {
                tds.U16(Length).Bytes(collation);
            }
            else
            {
                tds.B(Length);
                if (Type == 0x6A)
                {
                    tds.B(Precision).B(Scale);
                }
            }
            tds.BStr(name);
        }

        public void WriteValue(Tds tds, object value)
        {
            var culture = CultureInfo.InvariantCulture;
            if (value is DBNull)
            {
                _ = Type == 0xE7 ? tds.U16(0xFFFF) : tds.B(0);
                return;
            }
            switch (Type)
            {
                case 0x26:
                    _ = Length == 4 ? tds.B(4).I32(Convert.ToInt32(value, culture)) : tds.B(8).I64(Convert.ToInt64(value, culture));
                    break;
                case 0x6D:
                    tds.B(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value, culture)));
                    break;
                case 0x6F:
                    var (days, ticks) = Dates.ToTds(DateTime.Parse(Convert.ToString(value, culture), culture));
                    tds.B(8).I32(days).I32(ticks);
                    break;
                case 0x6A:
                    var number = Math.Round(Convert.ToDecimal(value, culture), Scale);
                    var magnitude = new BigInteger(Math.Abs(number) * (decimal)Math.Pow(10, Scale)).ToByteArray(true);
                    tds.B(Length).B(number < 0 ? 0 : 1).Bytes(magnitude).Bytes(new byte[Length - 1 - magnitude.Length]);
                    break;
                default:
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value, culture));
                    tds.U16(text.Length).Bytes(text);
                    break;
            }
        }
    }

    // Reads an RPC request: the procedure, then each parameter's name, type and value.
    internal sealed class RpcReader
    {
        private readonly byte[] data;
        private int pos;

        public RpcReader(byte[] data)
        {
            this.data = data;
            pos = BitConverter.ToInt32(data, 0); // past ALL_HEADERS
        }

        public bool More => pos < data.Length;
        public int B() => data[pos++];
        public int U16() => B() | B() << 8;

        public int I32()
        {
            pos += 4;
            return BitConverter.ToInt32(data, pos - 4);
        }

        public string Str(int chars)
        {
            pos += chars * 2;
            return Encoding.Unicode.GetString(data, pos - chars * 2, chars * 2);
        }

        public string Procedure()
        {
            var length = U16();
            // Of procedures sent by id, only 10 is named. Any other id becomes "?" and is then
            // rejected in Rpc, whereas SQL Server runs the other special procedures as well.
            var name = length == 0xFFFF ? (U16() == 10 ? "sp_executesql" : "?") : Str(length);
            U16(); // option flags
            return name;
        }

        public (string Name, object Value) Parameter()
        {
            var name = Str(B());
            B(); // status flags
            var type = B();
            switch (type)
            {
                case 0xE7: // NVARCHAR, PLP when its maximum length is 0xFFFF
                {
                    var max = U16();
                    pos += 5;
                    if (max == 0xFFFF)
                    {
                        return (name, Plp());
                    }
                    var length = U16();
                    return (name, length == 0xFFFF ? null : Str(length / 2));
                }
                case 0x63: // NTEXT, sent for a long statement
                {
                    pos += 4 + 5;
                    var length = I32();
                    return (name, length == -1 ? null : Str(length / 2));
                }
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                {
                    B();
                    var length = B();
                    pos += length;
                    var at = pos - length;
                    object value = length == 0 ? null
                        : type == 0x68 ? data[at]
                        : type == 0x6D ? (length == 4 ? BitConverter.ToSingle(data, at) : BitConverter.ToDouble(data, at))
                        : type == 0x6F ? Dates.Text(BitConverter.ToInt32(data, at), BitConverter.ToInt32(data, at + 4))
                        : length == 8 ? BitConverter.ToInt64(data, at)
                        : length == 4 ? BitConverter.ToInt32(data, at)
                        : length == 2 ? BitConverter.ToInt16(data, at) : data[at];
                    return (name, value);
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    B();
                    B();
                    var scale = (byte)B();
                    var length = B();
                    pos += length;
                    var at = pos - length;
                    if (length == 0)
                    {
                        return (name, null);
                    }
                    int Part(int i) => length > 1 + 4 * i ? BitConverter.ToInt32(data, at + 1 + 4 * i) : 0;
                    return (name, (double)new decimal(Part(0), Part(1), Part(2), data[at] == 0, scale));
                }
                default:
                    throw new NotSupportedException($"parameter {name}: TDS type 0x{type:X2} is not supported by the stand-in");
            }
        }

        private string Plp()
        {
            if (BitConverter.ToInt64(data, pos) == -1)
            {
                pos += 8;
                return null;
            }
            pos += 8;
            var text = new MemoryStream();
            for (int length; (length = I32()) != 0; pos += length)
            {
                text.Write(data, pos, length);
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }
    }

    // One client connection: reads its messages and answers each one.
    internal sealed class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        private static readonly Regex HashNames = new Regex(@"'(?:[^']|'')*'|\[[^\]]*\]|\b\w+#\w*");
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string connectionString;
        private readonly int spid;
        private int packetSize = 4096;
        private SqliteConnection db;

        public Session(TcpClient client, string connectionString, int spid)
        {
            this.client = client;
            this.connectionString = connectionString;
            this.spid = spid;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                using (client)
                using (db = new SqliteConnection(connectionString))
                {
                    db.Open();
                    // GETDATE returns text on the 1/300 s grid, which SQL Server does not. SQL
                    // Server returns a datetime value. The result column gets the datetime type
                    // only through DeclaredType's check of the first value against Dates.Pattern.
                    db.CreateFunction("GETDATE", () => Dates.Text(DateTime.Now));
                    while (ReadMessage(out var type, out var body))
                    {
                        Send(type switch
                        {
                            0x12 => PreLogin(),
                            0x10 => Login(body),
                            0x01 => Batch(body),
                            0x03 => Rpc(body),
                            0x06 => new Tds().Done(0xFD, 0x20, 0, 0), // attention acknowledged
                            _ => new Tds().Error($"TDS message type 0x{type:X2} is not supported by the stand-in").Done(0xFD, 2, 0, 0),
                        });
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("connection " + spid + ": " + e);
            }
        }

        // A message is one or more packets; the last has the EOM bit in its status.
        private bool ReadMessage(out int type, out byte[] body)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            body = null;
            while (true)
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return false;
                }
                type = header[0];
                var part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                message.Write(part);
                if ((header[1] & 1) != 0)
                {
                    body = message.ToArray();
                    return true;
                }
            }
        }

        // Sends a response as packets of type 4 no longer than the negotiated packet size.
        private void Send(Tds tds)
        {
            var data = tds.ToArray();
            var room = packetSize - 8;
            byte id = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(room, data.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + length >= data.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = id++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            }
            while (offset < data.Length);
        }

        // Options VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, MARS (off), then their data.
        private static Tds PreLogin()
        {
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] options = { 0, 1, 2, 4 };
            var tds = new Tds();
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                tds.B(options[i]).B(offset >> 8).B(offset).B(0).B(values[i].Length);
                offset += values[i].Length;
            }
            tds.B(0xFF);
            foreach (var value in values)
            {
                tds.Bytes(value);
            }
            return tds;
        }

        // LOGIN7: any login is accepted; the database and packet size asked for are taken.
        private Tds Login(byte[] body)
        {
            var size = BitConverter.ToInt32(body, 8);
            packetSize = size >= 512 && size <= 32767 ? size : 4096;
            // The database name is taken as given and never checked, and every name works on the
            // same SQLite file. SQL Server rejects a login to a database that does not exist.
            var database = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 68), BitConverter.ToUInt16(body, 70) * 2);
            var tds = new Tds()
                .Token(0xE3, new Tds().B(1).BStr(database.Length > 0 ? database : "master").BStr("master"))
                .Token(0xE3, new Tds().B(7).B(5).Bytes(Collation).B(0))
                .Token(0xE3, new Tds().B(4).BStr(packetSize.ToString(CultureInfo.InvariantCulture)).BStr("4096"))
                .Token(0xAD, new Tds().B(1).Bytes(0x74, 0, 0, 4).BStr("SqlServer stand-in").Bytes(15, 0, 0x07, 0xD0));
            return tds.Done(0xFD, 0, 0, 0);
        }

        // A SQL batch: ALL_HEADERS, then the statement text.
        private Tds Batch(byte[] body)
        {
            var start = BitConverter.ToInt32(body, 0);
            return Execute(Encoding.Unicode.GetString(body, start, body.Length - start), null);
        }

        // An RPC of sp_executesql: statement, parameter declarations, then the named parameters.
        private Tds Rpc(byte[] body)
        {
            try
            {
                var reader = new RpcReader(body);
                var procedure = reader.Procedure();
                if (!procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException("procedure " + procedure + " is not supported by the stand-in");
                }
                var parameters = new List<(string Name, object Value)>();
                while (reader.More)
                {
                    parameters.Add(reader.Parameter());
                }
                // The declaration string, the second parameter, is skipped. Values are bound with
                // the types they were sent in. SQL Server converts each value to the type declared
                // for it.
                return Execute((string)parameters[0].Value, parameters.Skip(2).ToList());
            }
            catch (Exception e)
            {
                return new Tds().Error(e.Message).Done(0xFE, 2, 0, 0);
            }
        }

        // Runs a batch (parameters null) or an sp_executesql call on SQLite and writes its results:
        // per result set COLMETADATA, ROWs and DONE with the row count, for DML the rows affected.
        private Tds Execute(string sql, List<(string Name, object Value)> parameters)
        {
            var rpc = parameters != null;
            var token = rpc ? 0xFF : 0xFD;
            var more = rpc ? 1 : 0;
            var tds = new Tds();
            try
            {
                using var command = db.CreateCommand();
                command.CommandText = HashNames.Replace(sql, m => m.Value[0] != '\'' && m.Value[0] != '[' && m.Value.Contains('#') ? "[" + m.Value + "]" : m.Value);
                foreach (var (name, value) in parameters ?? new List<(string Name, object Value)>())
                {
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                using var reader = command.ExecuteReader();
                long rows = -1;
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        if (rows >= 0)
                        {
                            tds.Done(token, 0x11, 0xC1, rows);
                        }
                        rows = WriteResultSet(tds, reader);
                    }
                }
                while (reader.NextResult());
                var affected = reader.RecordsAffected;
                if (rows >= 0)
                {
                    tds.Done(token, 0x10 | (affected >= 0 ? 1 : more), 0xC1, rows);
                }
                if (rows < 0 || affected >= 0)
                {
                    tds.Done(token, (affected >= 0 ? 0x10 : 0) | more, 0xC5, Math.Max(affected, 0));
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("connection " + spid + ": " + e.Message);
                return new Tds().Error(e.Message).Done(rpc ? 0xFE : 0xFD, 2, 0, 0);
            }
            return rpc ? tds.B(0x79).I32(0).Done(0xFE, 0, 0, 0) : tds;
        }

        private long WriteResultSet(Tds tds, SqliteDataReader reader)
        {
            var schema = reader.GetSchemaTable();
            var hasRow = reader.Read();
            var columns = new Column[reader.FieldCount];
            tds.B(0x81).U16(columns.Length);
            for (var i = 0; i < columns.Length; i++)
            {
                columns[i] = Column.For(DeclaredType(schema.Rows[i], hasRow ? reader.GetValue(i) : DBNull.Value));
                columns[i].WriteInfo(tds, reader.GetName(i), Collation);
            }
            long count = 0;
            for (; hasRow; hasRow = reader.Read(), count++)
            {
                tds.B(0xD1);
                for (var i = 0; i < columns.Length; i++)
                {
                    columns[i].WriteValue(tds, reader.GetValue(i));
                }
            }
            return count;
        }

        // The declared type of the table column a result column comes from (also through an alias);
        // an expression (GETDATE () among them) is typed by its first value: integer -> bigint,
        // real -> float, text in the datetime form -> datetime, anything else -> nvarchar.
        private string DeclaredType(DataRow column, object first)
        {
            if (column["BaseTableName"] is string table && table.Length > 0 && column["BaseColumnName"] is string name && name.Length > 0
                && raw.sqlite3_table_column_metadata(db.Handle, null, table, name, out string type, out _, out _, out _, out _) == 0
                && !string.IsNullOrEmpty(type))
            {
                return type;
            }
            return first is long ? "bigint" : first is double ? "float" : first is string text && Dates.Pattern.IsMatch(text) ? "datetime" : "nvarchar";
        }
    }
}
