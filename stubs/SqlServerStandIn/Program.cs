// A stand-in for SQL Server, which can't be had on these machines. It listens on 127.0.0.1,
// speaks enough of TDS 7.4 for System.Data.SqlClient, and hands every statement, as written, to
// MariaDB through MySql.Data: one MariaDB connection per client connection, whatever login the
// client gives. Usage: SqlServerStandIn PORT MARIADB_CONNECTION_STRING
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => new Session(client, args[1]).Run());
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages, answers each with one message of tokens.
    /// </summary>
    class Session
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const int PacketSize = 4096;

        readonly TcpClient client;
        readonly Stream net;
        readonly MySqlConnection db;
        MySqlTransaction trn;
        long trnId;

        public Session(TcpClient client, string mariaDb)
        {
            this.client = client;
            net = client.GetStream();
            db = new MySqlConnection(mariaDb);
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] payload;
                while ((payload = ReadMessage(out type, out status)) != null)
                {
                    // A pooled connection handed to a new user asks for a reset: an open
                    // transaction goes.
                    if ((status & 0x08) != 0 && trn != null) Transaction(8);
                    Send(Answer(type, payload));
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                db.Dispose();
                client.Dispose();
            }
        }

        byte[] Answer(byte type, byte[] payload)
        {
            switch (type)
            {
                case 0x12: return PreLogin();
                case 0x10:
                    db.Open();
                    return Login();
                case 0x01: return Run(Encoding.Unicode.GetString(payload, Headers(payload), payload.Length - Headers(payload)), null, false);
                case 0x03: return Rpc(new Reader(payload, Headers(payload)));
                case 0x0E: return Transaction(BitConverter.ToUInt16(payload, Headers(payload)));
                case 0x06: return Done(0xFD, 0x20, 0, 0);
                // Other message types, among them bulk load (0x07) and SSPI (0x11), get an error
                // token here, where SQL Server handles them.
                default: return Error("Message type " + type + " is not supported", 0xFD);
            }
        }

        /// <summary>
        /// ALL_HEADERS: a total length that counts itself.
        /// </summary>
        static int Headers(byte[] payload)
        {
            return BitConverter.ToInt32(payload, 0);
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            do
            {
                if (!ReadFully(header)) return null;
                type = header[0];
                status |= header[1];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = net.Read(buffer, read, buffer.Length - read)) == 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one answer (type 0x04) in packets; the last one has status 0x01.
        /// </summary>
        void Send(byte[] tokens)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, tokens.Length - offset);
                bool last = offset + size == tokens.Length;
                int length = size + 8;
                net.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                net.Write(tokens, offset, size);
                offset += size;
            } while (offset < tokens.Length);
            net.Flush();
        }

        static byte[] PreLogin()
        {
            // Options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off).
            byte[][] data = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            Tokens t = new Tokens();
            int offset = data.Length * 5 + 1;
            for (int option = 0; option < data.Length; option++)
            {
                t.Byte((byte)option).BigEndian16(offset).BigEndian16(data[option].Length);
                offset += data[option].Length;
            }
            t.Byte(0xFF);
            foreach (byte[] d in data) t.Bytes(d);
            return t.ToArray();
        }

        byte[] Login()
        {
            Tokens t = new Tokens();
            t.EnvChange(1, new Tokens().BVarchar(db.Database).BVarchar(""));
            t.EnvChange(7, new Tokens().Byte(5).Bytes(Collation).Byte(0));
            Tokens ack = new Tokens().Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).BVarchar("SQL Server stand-in").Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
            t.Byte(0xAD).UInt16(ack.Length).Bytes(ack.ToArray());
            t.Bytes(Done(0xFD, 0, 0, 0));
            return t.ToArray();
        }

        /// <summary>
        /// Begin (5), commit (7) or rollback (8), answered with the ENVCHANGE that names the
        /// transaction descriptor.
        /// </summary>
        byte[] Transaction(int request)
        {
            Tokens t = new Tokens();
            byte[] descriptor = BitConverter.GetBytes(trnId);
            try
            {
                // Only begin, commit and rollback are carried out. The isolation level and name
                // that follow a begin request are not read, and other requests, such as a save
                // point (9), get an error where SQL Server carries them out.
                if (request == 5)
                {
                    trn = db.BeginTransaction();
                    descriptor = BitConverter.GetBytes(++trnId);
                    t.EnvChange(8, new Tokens().Byte(8).Bytes(descriptor).Byte(0));
                }
                else if (request == 7 || request == 8)
                {
                    if (request == 7) trn.Commit();
                    else trn.Rollback();
                    trn = null;
                    t.EnvChange(request + 2, new Tokens().Byte(0).Byte(8).Bytes(descriptor));
                }
                else return Error("Transaction request " + request + " is not supported", 0xFD);
            }
            catch (Exception e) when (e is MySqlException || e is InvalidOperationException)
            {
                return Error(e.Message, 0xFD);
            }
            return t.Bytes(Done(0xFD, 0, 0, 0)).ToArray();
        }

        /// <summary>
        /// sp_executesql (id 10): the statement, its declarations, then the values by name. A
        /// named procedure becomes CALL name(...) with the values in order.
        /// </summary>
        byte[] Rpc(Reader r)
        {
            int nameLength = r.UInt16();
            string procedure = nameLength == 0xFFFF ? null : r.Chars(nameLength);
            int procId = nameLength == 0xFFFF ? r.UInt16() : 0;
            r.UInt16();
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            try
            {
                while (!r.End)
                {
                    string name = r.Chars(r.Byte());
                    // Status 0x02: sent as DEFAULT, i.e. not supplied, as SqlClient sends a null value.
                    bool supplied = (r.Byte() & 0x02) == 0;
                    object value = r.Value();
                    if (supplied) parameters.Add(new MySqlParameter(name == "" ? "@p" + parameters.Count : name, value));
                }
            }
            catch (NotSupportedException e)
            {
                return Error(e.Message, 0xFE);
            }
            if (procedure == null)
            {
                // Only sp_executesql is run. The other special procedure ids, such as sp_prepare
                // (11), sp_execute (12) and sp_prepexec (13), get an error here, though SQL Server
                // runs them.
                if (procId != 10) return Error("Procedure id " + procId + " is not supported", 0xFE);
                string statement = (string)parameters[0].Value;
                return Run(statement, parameters.GetRange(2, parameters.Count - 2), true);
            }
            List<string> names = parameters.ConvertAll(p => p.ParameterName);
            return Run("CALL " + procedure + "(" + string.Join(",", names) + ")", parameters, true);
        }

        /// <summary>
        /// Runs the SQL on MariaDB and answers with its result sets (COLMETADATA, ROWs, DONE), or
        /// with the rows affected, or with its error.
        /// </summary>
        byte[] Run(string sql, List<MySqlParameter> parameters, bool rpc)
        {
            byte last = (byte)(rpc ? 0xFE : 0xFD), inner = (byte)(rpc ? 0xFF : 0xFD);
            List<Tokens> results = new List<Tokens>();
            List<long> counts = new List<long>();
            int affected;
            try
            {
                MySqlCommand cmd = new MySqlCommand(sql, db, trn);
                if (parameters != null) cmd.Parameters.AddRange(parameters.ToArray());
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        Tokens t = Columns(reader);
                        long rows = 0;
                        for (; reader.Read(); rows++) Row(t, reader);
                        results.Add(t);
                        counts.Add(rows);
                    } while (reader.NextResult());
                    reader.Close();
                    affected = reader.RecordsAffected;
                }
            }
            catch (MySqlException e)
            {
                // The MariaDB error number is passed on unchanged, so SqlException.Number carries
                // MariaDB's codes rather than SQL Server's: a missing table gives 1146 here, not
                // 208.
                return Error(e.Message, last, e.Number);
            }
            if (results.Count == 0) return Done(last, 0x10, 0, Math.Max(affected, 0));
            Tokens all = new Tokens();
            for (int i = 0; i < results.Count; i++)
            {
                bool final = i == results.Count - 1;
                all.Bytes(results[i].ToArray()).Bytes(Done(final ? last : inner, final ? 0x10 : 0x11, 0xC1, counts[i]));
            }
            return all.ToArray();
        }

        /// <summary>
        /// Integers go as INTN 8, floating and decimal numbers as FLTN 8, the rest as
        /// NVARCHAR(MAX).
        /// </summary>
        static char Kind(Type type)
        {
            // Every column is reported as one of three types, so SqlClient sees bigint, float or
            // nvarchar(max) where SQL Server reports the column's own type. An int column
            // therefore reads back as a long, and a date or binary column reads back as a string.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    return 'i';
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return 'f';
                default:
                    return 's';
            }
        }

        static Tokens Columns(MySqlDataReader reader)
        {
            Tokens t = new Tokens().Byte(0x81).UInt16(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                t.Bytes(new byte[4]).UInt16(0x0001);
                char kind = Kind(reader.GetFieldType(i));
                if (kind == 'i') t.Byte(0x26).Byte(8);
                else if (kind == 'f') t.Byte(0x6D).Byte(8);
                else t.Byte(0xE7).UInt16(0xFFFF).Bytes(Collation);
                t.BVarchar(reader.GetName(i));
            }
            return t;
        }

        static void Row(Tokens t, MySqlDataReader reader)
        {
            t.Byte(0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                object value = reader.GetValue(i);
                char kind = Kind(reader.GetFieldType(i));
                if (value is DBNull)
                {
                    if (kind == 's') t.Bytes(BitConverter.GetBytes(ulong.MaxValue));
                    else t.Byte(0);
                }
                else if (kind == 'i') t.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToInt64(value)));
                else if (kind == 'f') t.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                else
                {
                    // Dates go as text in this fixed form and bytes as UTF-8 decoded text, where
                    // SQL Server sends datetime and varbinary values in their binary forms.
                    string text = value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : value is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(value, CultureInfo.InvariantCulture);
                    // PLP: the total length, one chunk, and a chunk length of 0 to end.
                    byte[] bytes = Encoding.Unicode.GetBytes(text);
                    t.Bytes(BitConverter.GetBytes((long)bytes.Length));
                    if (bytes.Length > 0) t.Bytes(BitConverter.GetBytes(bytes.Length)).Bytes(bytes);
                    t.Bytes(new byte[4]);
                }
            }
        }

        static byte[] Done(byte token, int status, int command, long count)
        {
            return new Tokens().Byte(token).UInt16(status).UInt16(command).Bytes(BitConverter.GetBytes(count)).ToArray();
        }

        static byte[] Error(string message, byte done, int number = 50000)
        {
            Tokens error = new Tokens().Bytes(BitConverter.GetBytes(number)).Byte(1).Byte(16)
                .UInt16(message.Length).Bytes(Encoding.Unicode.GetBytes(message)).BVarchar("standin").BVarchar("").Bytes(BitConverter.GetBytes(1));
            return new Tokens().Byte(0xAA).UInt16(error.Length).Bytes(error.ToArray()).Bytes(Done(done, 0x02, 0, 0)).ToArray();
        }
    }

    /// <summary>
    /// Writes tokens: numbers little-endian, strings UCS-2LE.
    /// </summary>
    class Tokens
    {
        readonly MemoryStream ms = new MemoryStream();

        public int Length { get { return (int)ms.Length; } }
        public byte[] ToArray() { return ms.ToArray(); }

        public Tokens Byte(int b) { ms.WriteByte((byte)b); return this; }
        public Tokens Bytes(byte[] b) { ms.Write(b, 0, b.Length); return this; }
        public Tokens UInt16(int v) { return Byte(v).Byte(v >> 8); }
        public Tokens BigEndian16(int v) { return Byte(v >> 8).Byte(v); }
        public Tokens BVarchar(string s) { return Byte(s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>
        /// ENVCHANGE: its length, its type, then the new and old values.
        /// </summary>
        public Tokens EnvChange(int type, Tokens values)
        {
            return Byte(0xE3).UInt16(values.Length + 1).Byte(type).Bytes(values.ToArray());
        }
    }

    /// <summary>
    /// Reads a request's payload: numbers little-endian, strings UCS-2LE.
    /// </summary>
    class Reader
    {
        readonly byte[] data;
        int pos;

        public Reader(byte[] data, int pos)
        {
            this.data = data;
            this.pos = pos;
        }

        public bool End { get { return pos >= data.Length; } }
        public int Byte() { return data[pos++]; }
        public int UInt16() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }
        public byte[] Bytes(int n) { pos += n; return data.AsSpan(pos - n, n).ToArray(); }
        public string Chars(int n) { return Encoding.Unicode.GetString(Bytes(2 * n)); }

        /// <summary>
        /// A parameter's TYPE_INFO and value, as AddWithValue sends them.
        /// </summary>
        public object Value()
        {
            int type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    Byte();
                    int length = Byte();
                    if (length == 0) return DBNull.Value;
                    byte[] b = Bytes(length);
                    if (type == 0x68) return b[0] != 0;
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                    if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0);
                    return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                }
                case 0x6A: case 0x6C:
                {
                    Byte();
                    Byte();
                    int scale = Byte();
                    int length = Byte();
                    if (length == 0) return DBNull.Value;
                    int sign = Byte();
                    decimal value = (decimal)new BigInteger(Bytes(length - 1), true) / (decimal)Math.Pow(10, scale);
                    return sign == 1 ? value : -value;
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    int max = UInt16();
                    Bytes(5);
                    Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
                    if (max != 0xFFFF)
                    {
                        int length = UInt16();
                        return length == 0xFFFF ? DBNull.Value : (object)encoding.GetString(Bytes(length));
                    }
                    // PLP: a total length (all ones = NULL), then chunks ended by a length of 0.
                    if (BitConverter.ToUInt64(Bytes(8), 0) == ulong.MaxValue) return DBNull.Value;
                    MemoryStream chunks = new MemoryStream();
                    for (int chunk; (chunk = BitConverter.ToInt32(Bytes(4), 0)) > 0;) chunks.Write(Bytes(chunk), 0, chunk);
                    return encoding.GetString(chunks.ToArray());
                }
                default:
                    // Parameter types outside these four groups, such as varbinary,
                    // uniqueidentifier or datetime2, throw here and come back to the client as an
                    // error, where SQL Server accepts them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
            }
        }
    }
}
