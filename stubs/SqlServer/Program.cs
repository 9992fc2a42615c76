// A stand-in for SQL Server for the KJA data service, written for this project.
// It speaks the subset of the TDS protocol that Mono's System.Data.SqlClient uses
// (PRELOGIN without encryption, LOGIN7, SQL batches, sp_executesql RPCs, attention,
// begin/commit/rollback of a local transaction)
// and passes each statement to PostgreSQL through Npgsql.
// Usage: SqlServer <port> "<Npgsql connection string>" [-v]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStub
{
    class Program
    {
        public static string PgConnectionString;
        public static bool Verbose;
        private static int nextSpid = 51;

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> \"<Npgsql connection string>\" [-v]");
                Environment.Exit(2);
            }
            int port = int.Parse(args[0]);
            PgConnectionString = args[1];
            Verbose = args.Length > 2 && args[2] == "-v";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new Session(client, Interlocked.Increment(ref nextSpid));
                var thread = new Thread(session.Run);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public static void Log(string text)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }
    }

    // One client connection with its own PostgreSQL connection.
    class Session
    {
        private const int DoneMore = 0x01;
        private const int DoneError = 0x02;
        private const int DoneCount = 0x10;
        private static readonly Regex TopRegex = new Regex(@"^(\s*)SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase);
        private static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

        private readonly TcpClient client;
        private readonly TdsStream tds;
        private readonly int spid;
        private NpgsqlConnection pg;

        public Session(TcpClient client, int spid)
        {
            this.client = client;
            this.spid = spid;
            client.NoDelay = true;
            tds = new TdsStream(client.GetStream(), spid);
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] payload;
                while (tds.ReadMessage(out type, out payload))
                {
                    if (type == 0x12)
                    {
                        tds.WriteMessage(0x04, PreloginResponse());
                    }
                    else if (type == 0x10)
                    {
                        Login(payload);
                    }
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(payload, 0);
                        string sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
                        Execute(sql, new List<NpgsqlParameter>(), false);
                    }
                    else if (type == 0x03)
                    {
                        Rpc(payload);
                    }
                    else if (type == 0x0E)
                    {
                        Transaction(payload);
                    }
                    else if (type == 0x06)
                    {
                        // An attention is answered with a DONE that carries the attention flag,
                        // but nothing is cancelled. Unlike SQL Server, each statement here has
                        // already run to completion before the next message is read.
                        Program.Log("spid " + spid + " attention");
                        var w = new TokenWriter();
                        w.Done(0xFD, 0x20, 0, 0);
                        tds.WriteMessage(0x04, w.ToArray());
                    }
                    else
                    {
                        SendError("Request type 0x" + type.ToString("X2") + " is not supported by this stand-in", 0xFD);
                    }
                }
            }
            catch (Exception e)
            {
                Program.Log("spid " + spid + ": " + e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                if (pg != null)
                {
                    pg.Dispose();
                }
                client.Close();
                if (Program.Verbose)
                {
                    Program.Log("spid " + spid + " closed");
                }
            }
        }

        // PRELOGIN answer: VERSION and ENCRYPTION = NOT_SUP, so the login is not wrapped in TLS.
        private static byte[] PreloginResponse()
        {
            return new byte[]
            {
                0x00, 0x00, 0x0B, 0x00, 0x06,   // VERSION at offset 11, 6 bytes
                0x01, 0x00, 0x11, 0x00, 0x01,   // ENCRYPTION at offset 17, 1 byte
                0xFF,
                0x10, 0x00, 0x07, 0xD0, 0x00, 0x00,   // version 16.0.2000.0
                0x02                            // ENCRYPT_NOT_SUP
            };
        }

        // LOGIN7: any user and password is accepted; opens the PostgreSQL connection.
        private void Login(byte[] payload)
        {
            int packetSize = BitConverter.ToInt32(payload, 8);
            int dbOffset = BitConverter.ToUInt16(payload, 68);
            int dbLength = BitConverter.ToUInt16(payload, 70);
            string database = Encoding.Unicode.GetString(payload, dbOffset, dbLength * 2);
            if (database.Length == 0)
            {
                database = "master";
            }
            try
            {
                // The requested database name is only echoed back in the ENVCHANGE. SQL Server
                // switches the session to that database, whereas every session here opens the same
                // PostgreSQL connection string whatever database was asked for.
                pg = new NpgsqlConnection(Program.PgConnectionString);
                pg.Open();
            }
            catch (Exception e)
            {
                SendError("Login failed: cannot reach PostgreSQL: " + e.Message, 0xFD);
                return;
            }
            if (packetSize < 512 || packetSize > 32767)
            {
                packetSize = 4096;
            }
            var w = new TokenWriter();
            w.EnvChange(1, database, "master");
            var collation = new TokenWriter();
            collation.Byte(7);
            collation.Byte(5);
            collation.Bytes(TokenWriter.Collation);
            collation.Byte(0);
            w.Token(0xE3, collation);
            var ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });   // TDS 7.4
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
            w.Token(0xAD, ack);
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0xFD, 0, 0, 0);
            tds.WriteMessage(0x04, w.ToArray());
            tds.PacketSize = packetSize;
            if (Program.Verbose)
            {
                Program.Log("spid " + spid + " logged in, database " + database + ", packet size " + packetSize);
            }
        }

        // Transaction manager request: begin, commit and rollback become BEGIN, COMMIT and ROLLBACK
        // on PostgreSQL; the answer is the ENVCHANGE that SqlClient waits for, with the spid as the
        // transaction descriptor.
        private void Transaction(byte[] payload)
        {
            int request = BitConverter.ToUInt16(payload, BitConverter.ToInt32(payload, 0));
            // The isolation level and transaction name carried in a begin request are ignored, so
            // PostgreSQL's default isolation applies. SQL Server would apply the requested
            // isolation level.
            string sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
            if (sql == null)
            {
                SendError("Transaction request " + request + " is not supported by this stand-in", 0xFD);
                return;
            }
            if (Program.Verbose)
            {
                Program.Log("spid " + spid + " transaction: " + sql);
            }
            try
            {
                using (var cmd = new NpgsqlCommand(sql, pg))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                SendError(e.Message, 0xFD);
                return;
            }
            byte[] descriptor = BitConverter.GetBytes((long)spid);
            var body = new TokenWriter();
            body.Byte(request == 5 ? 8 : request == 7 ? 9 : 10);
            body.Byte(request == 5 ? 8 : 0);
            body.Bytes(request == 5 ? descriptor : new byte[0]);
            body.Byte(request == 5 ? 0 : 8);
            body.Bytes(request == 5 ? new byte[0] : descriptor);
            var w = new TokenWriter();
            w.Token(0xE3, body);
            w.Done(0xFD, 0, 0, 0);
            tds.WriteMessage(0x04, w.ToArray());
        }

        // RPC: only sp_executesql (proc id 10) is supported.
        private void Rpc(byte[] payload)
        {
            var r = new TdsReader(payload, BitConverter.ToInt32(payload, 0));
            int nameLength = r.UShort();
            string proc;
            if (nameLength == 0xFFFF)
            {
                proc = "#" + r.UShort();
            }
            else
            {
                proc = Encoding.Unicode.GetString(r.Bytes(nameLength * 2));
            }
            r.UShort();   // option flags
            if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                SendError("Procedure " + proc + " is not supported by this stand-in", 0xFE);
                return;
            }
            string sql = null;
            var parameters = new List<NpgsqlParameter>();
            var types = new StringBuilder();
            try
            {
                for (int index = 0; !r.AtEnd; index++)
                {
                    string name = r.BVarChar();
                    r.Byte();   // status flags
                    string typeInfo;
                    object value = r.TypedValue(out typeInfo);
                    types.Append(" " + (name.Length > 0 ? name : "#" + index) + ":" + typeInfo);
                    // Argument 0 is the statement text. Argument 1, the parameter declaration
                    // list, is read and dropped. SQL Server takes parameter types from that list,
                    // whereas here each type comes from the TDS value through MakeParameter.
                    if (index == 0)
                    {
                        sql = value as string;
                    }
                    else if (index > 1)
                    {
                        parameters.Add(MakeParameter(name, value));
                    }
                }
            }
            catch (Exception e)
            {
                SendError("Bad RPC request: " + e.Message, 0xFE);
                return;
            }
            if (Program.Verbose)
            {
                Program.Log("spid " + spid + " rpc" + types);
            }
            Execute(sql ?? "", parameters, true);
        }

        // Maps a TDS parameter value to an Npgsql parameter; strings go as Unknown so PostgreSQL converts them.
        private static NpgsqlParameter MakeParameter(string name, object value)
        {
            var p = new NpgsqlParameter();
            p.ParameterName = name;
            p.Value = value;
            if (value is short) p.NpgsqlDbType = NpgsqlDbType.Smallint;
            else if (value is int) p.NpgsqlDbType = NpgsqlDbType.Integer;
            else if (value is long) p.NpgsqlDbType = NpgsqlDbType.Bigint;
            else if (value is float) p.NpgsqlDbType = NpgsqlDbType.Real;
            else if (value is double) p.NpgsqlDbType = NpgsqlDbType.Double;
            else if (value is bool) p.NpgsqlDbType = NpgsqlDbType.Boolean;
            else if (value is decimal) p.NpgsqlDbType = NpgsqlDbType.Numeric;
            else if (value is DateTime) p.NpgsqlDbType = NpgsqlDbType.Timestamp;
            else if (value is DateOnly) p.NpgsqlDbType = NpgsqlDbType.Date;
            else if (value is byte[]) p.NpgsqlDbType = NpgsqlDbType.Bytea;
            else p.NpgsqlDbType = NpgsqlDbType.Unknown;   // strings and nulls
            return p;
        }

        // Runs the statement(s) on PostgreSQL and sends the results back as one response.
        private void Execute(string sql, List<NpgsqlParameter> parameters, bool isRpc)
        {
            byte doneToken = isRpc ? (byte)0xFF : (byte)0xFD;
            var w = new TokenWriter();
            if (Program.Verbose)
            {
                Program.Log("spid " + spid + " sql: " + (sql.Length > 300 ? sql.Substring(0, 300) + "..." : sql));
            }
            try
            {
                if (pg.State != System.Data.ConnectionState.Open)
                {
                    pg.Dispose();
                    pg = new NpgsqlConnection(Program.PgConnectionString);
                    pg.Open();
                }
                using (var cmd = new NpgsqlCommand(RewriteTop(sql), pg))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                WriteResultSet(w, reader, doneToken);
                            }
                        }
                        while (reader.NextResult());
                        // One DONE with its row count per INSERT/UPDATE/DELETE (Statements is marked obsolete but works).
#pragma warning disable CS0618
                        foreach (NpgsqlBatchCommand statement in reader.Statements)
#pragma warning restore CS0618
                        {
                            StatementType st = statement.StatementType;
                            if (st == StatementType.Insert || st == StatementType.Update || st == StatementType.Delete
                                || st == StatementType.Merge || st == StatementType.Copy)
                            {
                                int curCmd = st == StatementType.Insert ? 0xC3 : st == StatementType.Delete ? 0xC4 : 0xC5;
                                w.Done(doneToken, DoneMore | DoneCount, curCmd, (long)statement.Rows);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = e is PostgresException ? ((PostgresException)e).MessageText : e.Message;
                Program.Log("spid " + spid + " error: " + message);
                w.Error(message);
                FinishResponse(w, isRpc, DoneError);
                tds.WriteMessage(0x04, w.ToArray());
                return;
            }
            FinishResponse(w, isRpc, 0);
            tds.WriteMessage(0x04, w.ToArray());
        }

        private static void FinishResponse(TokenWriter w, bool isRpc, int status)
        {
            if (isRpc)
            {
                w.Byte(0x79);
                w.Int(0);
                w.Done(0xFE, status, 0, 0);
            }
            else
            {
                w.Done(0xFD, status, 0, 0);
            }
        }

        private void SendError(string message, byte doneToken)
        {
            Program.Log("spid " + spid + " error: " + message);
            var w = new TokenWriter();
            w.Error(message);
            w.Done(doneToken, DoneError, 0, 0);
            tds.WriteMessage(0x04, w.ToArray());
        }

        // Column kinds: the TDS type byte used for each result column.
        private const byte IntN = 0x26, FltN = 0x6D, BitN = 0x68, DateTimN = 0x6F, NumericN = 0x6C, NVarChar = 0xE7;

        // Buffers one result set, then writes COLMETADATA, ROWs and a DONE with the row count.
        private static void WriteResultSet(TokenWriter w, NpgsqlDataReader reader, byte doneToken)
        {
            int n = reader.FieldCount;
            var kinds = new byte[n];
            var sizes = new int[n];
            var intDigits = new int[n];
            for (int i = 0; i < n; i++)
            {
                Type t = reader.GetFieldType(i);
                // Unlike SQL Server, which describes each column with its own type, every column
                // is reported as nullable and numerics always have precision 38. A DateOnly goes
                // out as datetime rather than date, and any type not listed here is sent as
                // nvarchar.
                if (t == typeof(short)) { kinds[i] = IntN; sizes[i] = 2; }
                else if (t == typeof(int)) { kinds[i] = IntN; sizes[i] = 4; }
                else if (t == typeof(long)) { kinds[i] = IntN; sizes[i] = 8; }
                else if (t == typeof(float)) { kinds[i] = FltN; sizes[i] = 4; }
                else if (t == typeof(double)) { kinds[i] = FltN; sizes[i] = 8; }
                else if (t == typeof(bool)) { kinds[i] = BitN; sizes[i] = 1; }
                else if (t == typeof(DateTime) || t == typeof(DateOnly)) { kinds[i] = DateTimN; sizes[i] = 8; }
                else if (t == typeof(decimal)) { kinds[i] = NumericN; sizes[i] = 0; }
                else { kinds[i] = NVarChar; sizes[i] = 8000; }
            }

            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[n];
                reader.GetValues(values);
                for (int i = 0; i < n; i++)
                {
                    object v = values[i];
                    if (v is DBNull)
                    {
                        continue;
                    }
                    if (kinds[i] == NVarChar)
                    {
                        // A binary value is sent as "0x"-prefixed hex text in an nvarchar column,
                        // where SQL Server would return varbinary bytes.
                        string s = v is byte[] ? "0x" + Convert.ToHexString((byte[])v) : Convert.ToString(v, CultureInfo.InvariantCulture);
                        values[i] = s;
                        if (s.Length * 2 > 8000)
                        {
                            sizes[i] = 0xFFFF;
                        }
                    }
                    else if (v is DateOnly)
                    {
                        values[i] = ((DateOnly)v).ToDateTime(TimeOnly.MinValue);
                    }
                    else if (v is DateTime && ((DateTime)v).Kind == DateTimeKind.Utc)
                    {
                        values[i] = ((DateTime)v).ToLocalTime();
                    }
                    else if (kinds[i] == NumericN)
                    {
                        decimal d = (decimal)v;
                        sizes[i] = Math.Max(sizes[i], (decimal.GetBits(d)[3] >> 16) & 0xFF);
                        intDigits[i] = Math.Max(intDigits[i], Math.Truncate(Math.Abs(d)).ToString(CultureInfo.InvariantCulture).Length);
                    }
                }
                rows.Add(values);
            }
            for (int i = 0; i < n; i++)
            {
                if (kinds[i] == NumericN)
                {
                    // Column scale: the largest value scale that still keeps every value within 28 digits,
                    // so that the client can turn it into a System.Decimal.
                    sizes[i] = Math.Max(0, Math.Min(sizes[i], 28 - intDigits[i]));
                }
            }

            w.Byte(0x81);
            w.UShort(n);
            for (int i = 0; i < n; i++)
            {
                w.Int(0);         // user type
                w.UShort(0x0001); // flags: nullable
                w.Byte(kinds[i]);
                if (kinds[i] == NumericN)
                {
                    w.Byte(17);
                    w.Byte(38);
                    w.Byte(sizes[i]);
                }
                else if (kinds[i] == NVarChar)
                {
                    w.UShort(sizes[i]);
                    w.Bytes(TokenWriter.Collation);
                }
                else
                {
                    w.Byte(sizes[i]);
                }
                w.BVarChar(reader.GetName(i));
            }

            foreach (object[] values in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < n; i++)
                {
                    WriteValue(w, kinds[i], sizes[i], values[i]);
                }
            }
            w.Done(doneToken, DoneMore | DoneCount, 0xC1, rows.Count);
        }

        private static void WriteValue(TokenWriter w, byte kind, int size, object v)
        {
            bool isNull = v is DBNull;
            if (kind == NVarChar)
            {
                byte[] bytes = isNull ? null : Encoding.Unicode.GetBytes((string)v);
                if (size != 0xFFFF)
                {
                    w.UShort(isNull ? 0xFFFF : bytes.Length);
                    if (!isNull) w.Bytes(bytes);
                }
                else if (isNull)
                {
                    w.Long(-1);
                }
                else
                {
                    w.Long(bytes.Length);
                    if (bytes.Length > 0)
                    {
                        w.Int(bytes.Length);
                        w.Bytes(bytes);
                    }
                    w.Int(0);
                }
                return;
            }
            if (isNull)
            {
                w.Byte(0);
                return;
            }
            if (kind == IntN)
            {
                w.Byte(size);
                if (size == 2) w.UShort((short)v);
                else if (size == 4) w.Int((int)v);
                else w.Long((long)v);
            }
            else if (kind == FltN)
            {
                w.Byte(size);
                w.Bytes(size == 4 ? BitConverter.GetBytes((float)v) : BitConverter.GetBytes((double)v));
            }
            else if (kind == BitN)
            {
                w.Byte(1);
                w.Byte((bool)v ? 1 : 0);
            }
            else if (kind == DateTimN)
            {
                DateTime dt = (DateTime)v;
                int days = (dt.Date - Base1900).Days;
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300L * 86400)
                {
                    days++;
                    ticks = 0;
                }
                w.Byte(8);
                w.Int(days);
                w.Int((int)ticks);
            }
            else
            {
                int scale = size;
                decimal d = Math.Round((decimal)v, scale);
                int[] bits = decimal.GetBits(d);
                int valueScale = (bits[3] >> 16) & 0xFF;
                BigInteger mantissa = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
                mantissa *= BigInteger.Pow(10, scale - valueScale);
                var magnitude = new byte[16];
                byte[] raw = mantissa.ToByteArray(true, false);
                Buffer.BlockCopy(raw, 0, magnitude, 0, Math.Min(16, raw.Length));
                w.Byte(17);
                w.Byte(d < 0 ? 0 : 1);
                w.Bytes(magnitude);
            }
        }

        // SELECT TOP n ... becomes SELECT ... LIMIT n; every other statement is left as it is.
        private static string RewriteTop(string sql)
        {
            if (sql.IndexOf("TOP", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return sql;
            }
            List<string> statements = SplitStatements(sql);
            for (int i = 0; i < statements.Count; i++)
            {
                // TOP is recognised only right after the SELECT that opens a statement. A TOP
                // inside a subquery, or with PERCENT or WITH TIES, reaches PostgreSQL unchanged,
                // whereas SQL Server accepts all of these forms.
                Match m = TopRegex.Match(statements[i]);
                if (m.Success)
                {
                    string rest = statements[i].Substring(m.Length).TrimEnd();
                    statements[i] = m.Groups[1].Value + "SELECT " + rest + " LIMIT " + m.Groups[2].Value;
                }
            }
            return string.Join(";", statements);
        }

        // Splits at ';' outside quotes and comments.
        private static List<string> SplitStatements(string sql)
        {
            var result = new List<string>();
            int start = 0;
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    int end = sql.IndexOf(c, i + 1);
                    i = end < 0 ? sql.Length : end + 1;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    int end = sql.IndexOf('\n', i);
                    i = end < 0 ? sql.Length : end + 1;
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                }
                else if (c == ';')
                {
                    result.Add(sql.Substring(start, i - start));
                    start = ++i;
                }
                else
                {
                    i++;
                }
            }
            result.Add(sql.Substring(start));
            return result;
        }
    }
}
