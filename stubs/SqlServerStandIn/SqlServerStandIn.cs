// Stand-in for SQL Server, which no registry serves here. It listens on 127.0.0.1 and speaks as
// much TDS as System.Data.SqlClient needs for the program's calls: pre-login without encryption,
// login, SQL batches, RPC (sp_executesql with nvarchar and int values) and bulk copy. It executes
// nothing: it appends each batch, each RPC with its parameter values and each bulk-loaded row to
// its log file, and answers success. The only state it keeps is the columns of every CREATE TABLE
// it has received (in this run or found in its log), with which it answers SqlBulkCopy's metadata
// query. A test may set Refuse: a batch that holds that text is logged, then answered with an
// error, as a server answers a statement that it can't carry out.
//   SqlServerStandIn.exe PORT LOGFILE      (runs until it is stopped)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class SqlServerStandIn : IDisposable
    {
        private const byte ColMetadata = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, ReturnStatus = 0x79, EnvChange = 0xE3, LoginAck = 0xAD, Error = 0xAA;
        private const byte IntN = 0x26, DateTimeN = 0x6F, NVarChar = 0xE7;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex CreateTable = new Regex(@"CREATE\s+TABLE\s+(?:\[dbo\]\.)?\[?(\w+)\]?\s*\((.*?)(?:CONSTRAINT|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ColumnDefinition = new Regex(@"\[(\w+)\]\s*\[?(int|bigint|datetime|nvarchar)\]?(?:\s*\((max|\d+)\))?(\s*IDENTITY)?", RegexOptions.IgnoreCase);

        private readonly TcpListener m_Listener;
        private readonly string m_LogPath;
        private readonly Dictionary<string, List<Column>> m_Tables = new Dictionary<string, List<Column>>(StringComparer.OrdinalIgnoreCase);
        public volatile string Refuse;

        private class Column
        {
            public string Name;
            public byte Type;
            public int Length;   // bytes; 0xFFFF for nvarchar(max)
            public bool Identity;
        }

        public SqlServerStandIn(int port, string logPath)
        {
            m_LogPath = logPath;
            if (File.Exists(logPath))
            {
                RememberTables(File.ReadAllText(logPath));
            }
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            using (SqlServerStandIn server = new SqlServerStandIn(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + ", logging to " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            string bulkTable = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        TdsWriter reply = new TdsWriter();
                        switch (type)
                        {
                            case 0x12: // pre-login
                                reply.Bytes(0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF);
                                reply.Bytes(16, 0, 0x07, 0xD0, 0, 0, 2, 0, 0); // version; encryption not supported; instance ok; no MARS
                                break;
                            case 0x10: // login
                                Login(message, reply);
                                break;
                            case 0x01: // SQL batch
                                bulkTable = Batch(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), reply) ?? bulkTable;
                                break;
                            case 0x03: // RPC
                                Rpc(message, reply);
                                break;
                            case 0x07: // bulk load
                                BulkLoad(message, bulkTable, reply);
                                break;
                            default: // transaction manager, attention
                                // A transaction manager request gets only a DONE here. There is no
                                // ENVCHANGE carrying a transaction descriptor, which SQL Server
                                // sends when it begins a transaction.
                                reply.Done(Done, type == 0x06 ? 0x20 : 0, 0);
                                break;
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] data)
        {
            const int size = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(size, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static void Login(byte[] login, TdsWriter reply)
        {
            // Any user and password are accepted without a check. The database the login names
            // becomes current without checking that it exists, or master when none is named. SQL
            // Server refuses a failed login or an unknown database.
            string database = LoginString(login, 68);
            reply.EnvironmentChange(1, w => { w.BVarChar(database == "" ? "master" : database); w.BVarChar("master"); });
            reply.EnvironmentChange(7, w => { w.Bytes(5); w.Bytes(Collation); w.Bytes(0); });
            byte[] name = Encoding.Unicode.GetBytes("SqlServerStandIn");
            reply.Bytes(LoginAck);
            reply.UShort(1 + 4 + 1 + name.Length + 4);
            reply.Bytes(1, login[7], login[6], login[5], login[4], (byte)(name.Length / 2));
            reply.Bytes(name);
            reply.Bytes(16, 0, 0, 0);
            reply.Done(Done, 0, 0);
        }

        private static string LoginString(byte[] login, int position)
        {
            int offset = BitConverter.ToUInt16(login, position), length = BitConverter.ToUInt16(login, position + 2);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        /// <summary>Logs a batch and answers it; returns the table of an "insert bulk" statement.</summary>
        private string Batch(string text, TdsWriter reply)
        {
            Log("-- batch" + Environment.NewLine + text.Trim());
            RememberTables(text);
            Match bulk = Regex.Match(text, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
            Match metadata = Regex.Match(text, @"SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(\S+)", RegexOptions.IgnoreCase);
            if (metadata.Success)
            {
                BulkMetadata(TableName(metadata.Groups[1].Value), reply);
                return null;
            }
            string refuse = Refuse;
            if (refuse != null && text.Contains(refuse))
            {
                // Here the error is always number 50000, severity 16, with a fixed text, whereas
                // SQL Server reports the number and message of the statement that failed.
                reply.Error(50000, "The statement was refused.");
                return null;
            }
            // No statement is run here. Each batch that is neither refused nor the bulk-copy
            // metadata query gets one DONE with a row count of 0 and no result set, whereas SQL
            // Server executes it and returns its rows and errors.
            reply.Done(Done, 0, 0);
            return bulk.Success ? TableName(bulk.Groups[1].Value) : null;
        }

        private static string TableName(string name)
        {
            return name.Split('.').Last().Trim('[', ']');
        }

        private void RememberTables(string text)
        {
            // Only CREATE TABLE is tracked: a later DROP or ALTER TABLE leaves the remembered
            // columns as they were, unlike SQL Server. Columns of any type other than int, bigint,
            // datetime and nvarchar are not captured.
            foreach (Match table in CreateTable.Matches(text))
            {
                List<Column> columns = new List<Column>();
                foreach (Match definition in ColumnDefinition.Matches(table.Groups[2].Value))
                {
                    string type = definition.Groups[2].Value.ToLowerInvariant();
                    string length = definition.Groups[3].Value.ToLowerInvariant();
                    columns.Add(new Column
                    {
                        Name = definition.Groups[1].Value,
                        Type = type == "nvarchar" ? NVarChar : type == "datetime" ? DateTimeN : IntN,
                        Length = type == "nvarchar" ? (length == "max" || length == "" ? 0xFFFF : int.Parse(length) * 2) : type == "int" ? 4 : 8,
                        Identity = definition.Groups[4].Success
                    });
                }
                lock (m_Tables)
                {
                    m_Tables[table.Groups[1].Value] = columns;
                }
            }
        }

        /// <summary>
        /// Answers SqlBulkCopy's "select @@trancount; SET FMTONLY ON select * from T SET FMTONLY OFF
        /// exec ..sp_tablecollations_100 N'T'": the transaction count, the columns of T, and one
        /// collation row per column.
        /// </summary>
        private void BulkMetadata(string table, TdsWriter reply)
        {
            List<Column> columns;
            lock (m_Tables)
            {
                m_Tables.TryGetValue(table, out columns);
            }
            if (columns == null)
            {
                reply.Error(208, "Invalid object name '" + table + "'.");
                return;
            }
            reply.ColumnMetadata(new[] { new Column { Name = "", Type = IntN, Length = 4 } });
            reply.Bytes(Row);
            reply.Bytes(4);
            // @@trancount is reported as 0 here, whatever transactions the client has begun.
            reply.Int(0);
            reply.Done(Done, 0x11, 1);
            reply.ColumnMetadata(columns);
            reply.Done(Done, 0x01, 0);
            reply.ColumnMetadata(new[]
            {
                new Column { Name = "colid", Type = IntN, Length = 4 },
                new Column { Name = "name", Type = NVarChar, Length = 256 },
                new Column { Name = "tds_collation", Type = NVarChar, Length = 256 },
                new Column { Name = "collation_name", Type = NVarChar, Length = 256 }
            });
            for (int i = 0; i < columns.Count; i++)
            {
                reply.Bytes(Row);
                reply.Bytes(4);
                reply.Int(i + 1);
                reply.UShort(columns[i].Name.Length * 2);
                reply.Bytes(Encoding.Unicode.GetBytes(columns[i].Name));
                // tds_collation and collation_name are NULL for every column here, whereas SQL
                // Server gives the collation of each character column.
                reply.UShort(0xFFFF);
                reply.UShort(0xFFFF);
            }
            reply.Done(Done, 0x10, columns.Count);
        }

        private void Rpc(byte[] message, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message, HeadersLength(message));
            int nameLength = reader.UShort();
            string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "procedure") : reader.String(nameLength);
            reader.UShort(); // option flags
            StringBuilder log = new StringBuilder("-- rpc " + procedure);
            while (!reader.AtEnd)
            {
                string name = reader.String(reader.Byte());
                reader.Byte(); // status
                TypeInfo type = reader.TypeInfo(false);
                log.Append(Environment.NewLine + (name == "" ? "" : name + " = ") + reader.Value(type));
            }
            Log(log.ToString());
            // The procedure is not run: each RPC gets return status 0 and a DONEPROC with no
            // result set or output parameter, unlike SQL Server, which executes it.
            reply.Bytes(ReturnStatus);
            reply.Int(0);
            reply.Done(DoneProc, 0, 0);
        }

        private void BulkLoad(byte[] message, string table, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message, 0);
            List<string> names = new List<string>();
            List<TypeInfo> types = new List<TypeInfo>();
            StringBuilder log = new StringBuilder("-- bulk " + table);
            int rows = 0;
            while (!reader.AtEnd)
            {
                byte token = reader.Byte();
                if (token == ColMetadata)
                {
                    int count = reader.UShort();
                    for (int i = 0; i < count; i++)
                    {
                        reader.Skip(4 + 2); // user type, flags
                        types.Add(reader.TypeInfo(true));
                        names.Add(reader.String(reader.Byte()));
                    }
                }
                else if (token == Row)
                {
                    log.Append(Environment.NewLine + string.Join("; ", names.Select((name, i) => name + " = " + reader.Value(types[i]))));
                    rows++;
                }
                else
                {
                    break; // DONE
                }
            }
            Log(log.ToString());
            // Bulk rows are only logged, with no check of types, lengths, nullability or
            // constraints against the table, and the DONE counts every row received. SQL Server
            // rejects rows that break those rules.
            reply.Done(Done, 0x10, rows);
        }

        private void Log(string entry)
        {
            lock (m_LogPath)
            {
                File.AppendAllText(m_LogPath, entry + Environment.NewLine + Environment.NewLine);
            }
        }

        private class TypeInfo
        {
            public byte Type;
            public int Length;
        }

        private class TdsReader
        {
            private readonly byte[] m_Data;
            private int m_Position;

            public TdsReader(byte[] data, int position)
            {
                m_Data = data;
                m_Position = position;
            }

            public bool AtEnd
            {
                get { return m_Position >= m_Data.Length; }
            }

            public byte Byte()
            {
                return m_Data[m_Position++];
            }

            public int UShort()
            {
                m_Position += 2;
                return BitConverter.ToUInt16(m_Data, m_Position - 2);
            }

            public void Skip(int count)
            {
                m_Position += count;
            }

            public byte[] Bytes(int count)
            {
                byte[] bytes = new byte[count];
                Buffer.BlockCopy(m_Data, m_Position, bytes, 0, count);
                m_Position += count;
                return bytes;
            }

            public string String(int characters)
            {
                return Encoding.Unicode.GetString(Bytes(characters * 2));
            }

            /// <summary>The TYPE_INFO of a column or parameter, for the types that SqlClient sends here.</summary>
            public TypeInfo TypeInfo(bool column)
            {
                TypeInfo info = new TypeInfo { Type = Byte() };
                switch (info.Type)
                {
                    case 0x63: // ntext
                        info.Length = BitConverter.ToInt32(Bytes(4), 0);
                        Skip(5);
                        if (column)
                        {
                            int parts = Byte();
                            for (int i = 0; i < parts; i++)
                            {
                                String(UShort());
                            }
                        }
                        break;
                    case 0xE7: // nvarchar
                    case 0xEF: // nchar
                        info.Length = UShort();
                        Skip(5);
                        break;
                    default: // int, datetime and the other types with a one-byte length
                        info.Length = Byte();
                        break;
                }
                return info;
            }

            public string Value(TypeInfo info)
            {
                if (info.Type == 0x63)
                {
                    int length = BitConverter.ToInt32(Bytes(4), 0);
                    return length < 0 ? "NULL" : Encoding.Unicode.GetString(Bytes(length));
                }
                if (info.Type == 0xE7 || info.Type == 0xEF)
                {
                    if (info.Length != 0xFFFF)
                    {
                        int length = UShort();
                        return length == 0xFFFF ? "NULL" : Encoding.Unicode.GetString(Bytes(length));
                    }
                    if (BitConverter.ToUInt64(Bytes(8), 0) == ulong.MaxValue)
                    {
                        return "NULL";
                    }
                    MemoryStream text = new MemoryStream();
                    int chunk;
                    while ((chunk = BitConverter.ToInt32(Bytes(4), 0)) != 0)
                    {
                        text.Write(Bytes(chunk), 0, chunk);
                    }
                    return Encoding.Unicode.GetString(text.ToArray());
                }
                byte[] value = Bytes(Byte());
                switch (value.Length)
                {
                    case 0:
                        return "NULL";
                    case 1:
                        return value[0].ToString(CultureInfo.InvariantCulture);
                    case 2:
                        return BitConverter.ToInt16(value, 0).ToString(CultureInfo.InvariantCulture);
                    case 4:
                        return BitConverter.ToInt32(value, 0).ToString(CultureInfo.InvariantCulture);
                    default:
                        if (info.Type == DateTimeN)
                        {
                            DateTime time = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(BitConverter.ToUInt32(value, 4) * 10 / 3.0);
                            return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        }
                        return BitConverter.ToInt64(value, 0).ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        private class TdsWriter
        {
            private readonly MemoryStream m_Data = new MemoryStream();

            public byte[] ToArray()
            {
                return m_Data.ToArray();
            }

            public void Bytes(params byte[] bytes)
            {
                m_Data.Write(bytes, 0, bytes.Length);
            }

            public void UShort(int value)
            {
                Bytes((byte)value, (byte)(value >> 8));
            }

            public void Int(int value)
            {
                Bytes(BitConverter.GetBytes(value));
            }

            public void BVarChar(string text)
            {
                Bytes((byte)text.Length);
                Bytes(Encoding.Unicode.GetBytes(text));
            }

            public void Done(byte token, int status, long rows)
            {
                Bytes(token);
                UShort(status);
                UShort(0);
                Bytes(BitConverter.GetBytes(rows));
            }

            /// <summary>An error of severity 16, which ends the batch.</summary>
            public void Error(int number, string text)
            {
                Bytes(SqlServerStandIn.Error);
                UShort(4 + 1 + 1 + 2 + text.Length * 2 + 1 + 2 * "SqlServerStandIn".Length + 1 + 4);
                Int(number);
                Bytes(1, 16);
                UShort(text.Length);
                Bytes(Encoding.Unicode.GetBytes(text));
                BVarChar("SqlServerStandIn");
                BVarChar("");
                Int(1);
                Done(SqlServerStandIn.Done, 0x02, 0);
            }

            public void EnvironmentChange(byte type, Action<TdsWriter> values)
            {
                TdsWriter change = new TdsWriter();
                change.Bytes(type);
                values(change);
                byte[] data = change.ToArray();
                Bytes(EnvChange);
                UShort(data.Length);
                Bytes(data);
            }

            public void ColumnMetadata(IEnumerable<Column> columns)
            {
                Column[] list = columns.ToArray();
                Bytes(ColMetadata);
                UShort(list.Length);
                foreach (Column column in list)
                {
                    Int(0);
                    UShort(0x0001 | (column.Identity ? 0x0010 : 0)); // nullable, identity
                    Bytes(column.Type);
                    if (column.Type == NVarChar)
                    {
                        UShort(column.Length);
                        Bytes(Collation);
                    }
                    else
                    {
                        Bytes((byte)column.Length);
                    }
                    BVarChar(column.Name);
                }
            }
        }
    }
}
