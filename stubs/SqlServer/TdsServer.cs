// Stand-in for SQL Server, for running and testing the SELLERO library where no SQL Server can be
// had. It speaks as much TDS as System.Data.SqlClient needs for the plain SQL the library sends
// (login without TLS, text batches, typed result sets, row counts, errors) and hands every
// statement on to SQLite through Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves the TDS protocol on the loopback address: a background thread accepts clients, and
    /// each client gets its own thread and its own SQLite connection, kept until its socket closes.
    /// Each request is read whole from its packets, answered by type (pre-login, login, SQL batch,
    /// attention), and the reply token stream is cut into packets again. A batch is split at
    /// unquoted semicolons, each statement is rewritten by Translate and run by SQLite, and its
    /// rows go out as typed TDS result sets.
    /// </summary>
    public class TdsServer
    {
        const int PacketSize = 4096;
        readonly string connectionString;
        readonly List<Socket> clients = new List<Socket>();
        TcpListener listener;

        public int Port { get; private set; }

        /// <summary>Creates the database file when it is missing and then runs the schema file in it.</summary>
        public TdsServer(string databaseFile, string schemaFile = null)
        {
            bool isNew = !File.Exists(databaseFile);
            connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString();
            if (isNew && schemaFile != null)
            {
                using SqliteConnection db = Open();
                using SqliteCommand command = db.CreateCommand();
                command.CommandText = Translate(File.ReadAllText(schemaFile));
                command.ExecuteNonQuery();
            }
        }

        SqliteConnection Open()
        {
            SqliteConnection db = new SqliteConnection(connectionString);
            db.Open();
            return db;
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and closes every client socket, as a server going away would.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (Socket client in clients)
                    client.Close();
                clients.Clear();
            }
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket client = listener.AcceptSocket();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        void Serve(Socket client)
        {
            try
            {
                using NetworkStream stream = new NetworkStream(client, true);
                using SqliteConnection db = Open();
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(stream, out type);
                    if (message == null)
                        break;
                    // A login is answered with a LOGINACK without reading the user, password or
                    // database from the request, so any login succeeds, unlike SQL Server, which
                    // checks them; an attention gets only its DONE, with nothing to cancel because
                    // each batch has already run by then.
                    if (type == 0x12)
                        Send(stream, PreloginReply());
                    else if (type == 0x10)
                        Send(stream, LoginReply());
                    else if (type == 0x01)
                    {
                        // The SQL text follows the headers block, whose total length comes first.
                        int headers = BitConverter.ToInt32(message, 0);
                        Send(stream, RunBatch(db, Encoding.Unicode.GetString(message, headers, message.Length - headers)));
                    }
                    else if (type == 0x06)
                        Send(stream, Done(0x0020, 0, 0));
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (clients)
                    clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>Reads packets until the end-of-message bit; null when the client has gone.</summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header))
                    return null;
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends a reply as type 0x04 packets of at most PacketSize bytes.</summary>
        static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, reply.Length - offset);
                bool last = offset + chunk == reply.Length;
                int length = chunk + 8;
                byte[] packet = new byte[length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(length >> 8);
                packet[3] = (byte)length;
                packet[5] = 51;
                packet[6] = packetId++;
                Array.Copy(reply, offset, packet, 8, chunk);
                stream.Write(packet, 0, length);
                offset += chunk;
            } while (offset < reply.Length);
            stream.Flush();
        }

        static byte[] PreloginReply()
        {
            // VERSION, ENCRYPTION (0x02: not supported, so no TLS), INSTOPT, THREADID (empty), MARS.
            byte[][] values = { new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x03, 0x04 };
            MemoryStream reply = new MemoryStream();
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                reply.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
                offset += values[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] value in values)
                reply.Write(value);
            return reply.ToArray();
        }

        static byte[] LoginReply()
        {
            MemoryStream ack = new MemoryStream();
            ack.WriteByte(0x01);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(ack, "SQLite stand-in");
            ack.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            MemoryStream reply = new MemoryStream();
            reply.WriteByte(0xAD);
            reply.Write(BitConverter.GetBytes((ushort)ack.Length));
            ack.WriteTo(reply);
            reply.Write(Done(0, 0, 0));
            return reply.ToArray();
        }

        static void WriteBVarChar(Stream stream, string text)
        {
            stream.WriteByte((byte)text.Length);
            stream.Write(Encoding.Unicode.GetBytes(text));
        }

        static byte[] Done(ushort status, ushort command, long count)
        {
            byte[] done = new byte[13];
            done[0] = 0xFD;
            BitConverter.GetBytes(status).CopyTo(done, 1);
            BitConverter.GetBytes(command).CopyTo(done, 3);
            BitConverter.GetBytes(count).CopyTo(done, 5);
            return done;
        }

        /// <summary>
        /// Runs each statement of the batch in turn: a result set and its row count, or the count of
        /// changed rows, or, for a failing statement, an error that ends the batch.
        /// </summary>
        static byte[] RunBatch(SqliteConnection db, string batch)
        {
            List<byte[]> parts = new List<byte[]>();
            foreach (string statement in SplitStatements(batch))
            {
                using SqliteCommand command = db.CreateCommand();
                command.CommandText = Translate(statement);
                try
                {
                    using SqliteDataReader reader = command.ExecuteReader();
                    if (reader.FieldCount > 0)
                        parts.Add(ResultSet(reader));
                    else if (Regex.IsMatch(statement, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                        parts.Add(Done(0x0011, 0, reader.RecordsAffected));
                    else
                        parts.Add(Done(0x0001, 0, 0));
                }
                catch (Exception e)
                {
                    parts.Add(Error(e.Message));
                    parts.Add(Done(0x0003, 0, 0));
                    break;
                }
            }
            if (parts.Count == 0)
                parts.Add(Done(0x0001, 0, 0));
            // Every DONE but the last carries "more"; it is always the final token of its part.
            byte[] lastPart = parts[parts.Count - 1];
            lastPart[lastPart.Length - 12] &= 0xFE;
            MemoryStream reply = new MemoryStream();
            foreach (byte[] part in parts)
                reply.Write(part);
            return reply.ToArray();
        }

        static IEnumerable<string> SplitStatements(string batch)
        {
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in batch)
            {
                if (c == '\'')
                    quoted = !quoted;
                if (c == ';' && !quoted)
                {
                    if (current.ToString().Trim() != "")
                        yield return current.ToString();
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            if (current.ToString().Trim() != "")
                yield return current.ToString();
        }

        /// <summary>The T-SQL forms the library uses, in SQLite's words.</summary>
        public static string Translate(string sql)
        {
            // Only these three rewrites are made, and TOP is found only where a statement starts
            // with it; any other T-SQL goes to SQLite unchanged, so it runs only if SQLite accepts
            // it as well.
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (top.Success)
                sql = "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        enum Column { Int, BigInt, Bit, DateTime, Float, NVarChar }

        /// <summary>
        /// A declared T-SQL type decides a column's type; an expression (which SQLite names by its
        /// storage class) takes the type of its values, so COUNT and MAX come back as int.
        /// </summary>
        static Column TypeOf(string declared, List<object[]> rows, int ordinal)
        {
            switch (declared.ToLowerInvariant())
            {
                case "int": case "smallint": case "tinyint": return Column.Int;
                case "bigint": return Column.BigInt;
                case "bit": return Column.Bit;
                case "datetime": case "datetime2": case "date": case "smalldatetime": return Column.DateTime;
                case "float": return Column.Float;
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": return Column.NVarChar;
            }
            // An expression column with no rows comes back as int, whatever type it would have in
            // SQL Server.
            Column type = Column.Int;
            foreach (object[] row in rows)
            {
                object value = row[ordinal];
                if (value is string || value is byte[])
                    return Column.NVarChar;
                if (value is double)
                    type = Column.Float;
                else if (value is long number && (number < int.MinValue || number > int.MaxValue) && type == Column.Int)
                    type = Column.BigInt;
            }
            return type;
        }

        static byte[] ResultSet(SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            Column[] types = new Column[reader.FieldCount];
            MemoryStream result = new MemoryStream();
            result.WriteByte(0x81);
            result.Write(BitConverter.GetBytes((ushort)reader.FieldCount));
            for (int i = 0; i < reader.FieldCount; i++)
            {
                types[i] = TypeOf(reader.GetDataTypeName(i), rows, i);
                result.Write(new byte[] { 0, 0, 0, 0, 0x09, 0x00 });
                switch (types[i])
                {
                    case Column.Int: result.Write(new byte[] { 0x26, 4 }); break;
                    case Column.BigInt: result.Write(new byte[] { 0x26, 8 }); break;
                    case Column.Bit: result.Write(new byte[] { 0x68, 1 }); break;
                    case Column.DateTime: result.Write(new byte[] { 0x6F, 8 }); break;
                    case Column.Float: result.Write(new byte[] { 0x6D, 8 }); break;
                    default: result.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                }
                WriteBVarChar(result, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                result.WriteByte(0xD1);
                for (int i = 0; i < row.Length; i++)
                    WriteValue(result, types[i], row[i]);
            }
            result.Write(Done(0x0011, 0xC1, rows.Count));
            return result.ToArray();
        }

        static void WriteValue(Stream stream, Column type, object value)
        {
            if (value is DBNull)
            {
                if (type == Column.NVarChar)
                    stream.Write(new byte[] { 0xFF, 0xFF });
                else
                    stream.WriteByte(0);
                return;
            }
            switch (type)
            {
                case Column.Int:
                    stream.WriteByte(4);
                    stream.Write(BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture)));
                    break;
                case Column.BigInt:
                    stream.WriteByte(8);
                    stream.Write(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)));
                    break;
                case Column.Bit:
                    stream.WriteByte(1);
                    stream.WriteByte((byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0));
                    break;
                case Column.Float:
                    stream.WriteByte(8);
                    stream.Write(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                    break;
                case Column.DateTime:
                    DateTime when = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    stream.WriteByte(8);
                    stream.Write(BitConverter.GetBytes((when.Date - new DateTime(1900, 1, 1)).Days));
                    stream.Write(BitConverter.GetBytes((uint)Math.Round(when.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)));
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    stream.Write(BitConverter.GetBytes((ushort)text.Length));
                    stream.Write(text);
                    break;
            }
        }

        /// <summary>
        /// Every error carries number 50000, state 1, class 16 and SQLite's message text, unlike
        /// SQL Server, whose errors have their own numbers and wording; the tests look for SQLite's
        /// words such as no such table.
        /// </summary>
        static byte[] Error(string message)
        {
            MemoryStream body = new MemoryStream();
            body.Write(BitConverter.GetBytes(50000));
            body.WriteByte(1);
            body.WriteByte(16);
            body.Write(BitConverter.GetBytes((ushort)message.Length));
            body.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(body, "SQLite stand-in");
            WriteBVarChar(body, "");
            body.Write(BitConverter.GetBytes(1));
            MemoryStream error = new MemoryStream();
            error.WriteByte(0xAA);
            error.Write(BitConverter.GetBytes((ushort)body.Length));
            body.WriteTo(error);
            return error.ToArray();
        }
    }
}
