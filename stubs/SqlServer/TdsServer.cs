// Part of the SQL Server stand-in: a TDS 7.4 listener on loopback for System.Data.SqlClient. It
// answers PRELOGIN without encryption, LOGIN7 with a SQL login, SQL batches, RPC sp_executesql
// with VarChar, NVarChar, Text, NText, Int, Money and Float parameters, and begin, commit and
// rollback of a transaction. Each database is one SQLite file <name>.db in the data folder; the
// statements run there after TSql turns them into SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        readonly string dataFolder;
        readonly TcpListener listener;

        public TdsServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread s = new Thread(() => new Session(this, client).Run());
                    s.IsBackground = true;
                    s.Start();
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// The file of a database, matched case-insensitively; null when it does not exist.
        /// master always exists.
        /// </summary>
        public string DatabaseFile(string name)
        {
            string file = Directory.GetFiles(dataFolder, "*.db").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
            if (file == null && string.Equals(name, "master", StringComparison.OrdinalIgnoreCase))
            {
                file = Path.Combine(dataFolder, "master.db");
            }
            return file;
        }

        public string CreateDatabase(string name)
        {
            return DatabaseFile(name) ?? Path.Combine(dataFolder, name + ".db");
        }

        public IEnumerable<string> Databases()
        {
            return Directory.GetFiles(dataFolder, "*.db").Select(Path.GetFileNameWithoutExtension).Concat(new[] { "master" }).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs a T-SQL script in a database, creating the database when it does not exist.
        /// </summary>
        public void RunScript(string database, string sql)
        {
            Session s = new Session(this, null);
            s.Open(CreateDatabase(database), database);
            string erro = s.Execute(sql, new Dictionary<string, object>(), new MemoryStream(), false);
            if (erro != null) throw new InvalidOperationException(erro);
        }
    }

    class Session
    {
        const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        readonly TdsServer server;
        readonly TcpClient client;
        NetworkStream stream;
        SqliteConnection db;
        SqliteTransaction transaction;
        string database;
        byte packetId;

        public Session(TdsServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
        }

        public void Open(string file, string name)
        {
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            database = name;
        }

        public void Run()
        {
            try
            {
                stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    try
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            case 0x10: if (!Login(message, reply)) { Send(reply); return; } break;
                            case 0x01: Execute(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), new Dictionary<string, object>(), reply, false); break;
                            case 0x03: Rpc(message, reply); break;
                            case 0x0E: Transaction(message, reply); break;
                            case 0x06: Done(reply, DONE, 0x20, 0, 0); break;
                        }
                    }
                    catch (Exception ex) when (!(ex is IOException))
                    {
                        reply = new MemoryStream();
                        Error(new BinaryWriter(reply), 50000, 16, ex.Message);
                        Done(reply, DONE, 0x02, 0, 0);
                    }
                    Send(reply);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFull(header)) return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFull(body)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        bool ReadFull(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        void Send(MemoryStream reply)
        {
            byte[] data = reply.ToArray();
            int offset = 0;
            do
            {
                // Replies are always cut into packets of at most 4096 bytes, even though the login
                // reports the client's requested size as accepted; SQL Server sends packets up to
                // the negotiated size.
                int size = Math.Min(4088, data.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[5] = 0x34;
                packet[6] = ++packetId;
                Buffer.BlockCopy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < data.Length);
        }

        static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        void PreLogin(MemoryStream reply)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), terminator.
            byte[] options = { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF };
            // ENCRYPTION is answered as not supported. A client that connects with Encrypt=True
            // therefore fails here, where SQL Server would set up TLS.
            reply.Write(options, 0, options.Length);
            reply.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 }, 0, 9);
        }

        bool Login(byte[] m, MemoryStream reply)
        {
            // The login name and password are never checked. Any SQL login gets in as long as the
            // requested database file exists, whereas SQL Server rejects unknown logins and wrong
            // passwords with error 18456.
            int packetSize = BitConverter.ToInt32(m, 8);
            string name = LoginString(m, 68);
            if (name.Length == 0) name = "master";
            string file = server.DatabaseFile(name);
            BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
            if (file == null)
            {
                Error(w, 4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", name));
                Error(w, 18456, 14, string.Format("Login failed for user '{0}'.", LoginString(m, 40)));
                Done(reply, DONE, 0x02, 0, 0);
                return false;
            }
            Open(file, name);

            EnvChange(w, 1, name, "master");
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);

            byte[] prog = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + prog.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(prog.Length / 2));
            w.Write(prog);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });

            EnvChange(w, 4, packetSize.ToString(), "4096");
            Done(reply, DONE, 0, 0, 0);
            return true;
        }

        static string LoginString(byte[] m, int at)
        {
            return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        }

        static void EnvChange(BinaryWriter w, byte type, string value, string old)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (value.Length + old.Length)));
            w.Write(type);
            BVarChar(w, value);
            BVarChar(w, old);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Error(BinaryWriter w, int number, byte severity, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] srv = Encoding.Unicode.GetBytes("stand-in");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + srv.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write((byte)(srv.Length / 2));
            w.Write(srv);
            w.Write((byte)0);
            w.Write(1);
        }

        static void Done(MemoryStream reply, byte token, ushort status, ushort command, long rows)
        {
            BinaryWriter w = new BinaryWriter(reply);
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        void Transaction(byte[] m, MemoryStream reply)
        {
            int request = BitConverter.ToUInt16(m, SkipHeaders(m));
            BinaryWriter w = new BinaryWriter(reply);
            // The descriptor is always 1, and the session holds one transaction field; SQL Server
            // hands out a distinct descriptor for each transaction.
            byte[] descriptor = BitConverter.GetBytes(1L);
            w.Write((byte)0xE3);
            w.Write((ushort)11);
            if (request == 5)
            {
                transaction = db.BeginTransaction();
                w.Write((byte)8);
                w.Write((byte)8);
                w.Write(descriptor);
                w.Write((byte)0);
            }
            else
            {
                if (request == 7) transaction.Commit();
                else transaction.Rollback();
                transaction = null;
                w.Write((byte)(request == 7 ? 9 : 10));
                w.Write((byte)0);
                w.Write((byte)8);
                w.Write(descriptor);
            }
            Done(reply, DONE, 0, 0, 0);
        }

        void Rpc(byte[] m, MemoryStream reply)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(m));
            r.BaseStream.Position = SkipHeaders(m);
            ushort nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF) r.ReadUInt16();
            else r.ReadBytes(nameLength * 2);
            r.ReadUInt16();

            List<object> values = new List<object>();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            while (r.BaseStream.Position < m.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                object value = ReadValue(r);
                values.Add(value);
                if (name.Length > 0) parameters[name] = value;
            }
            Execute((string)values[0], parameters, reply, true);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0xE7:
                case 0xA7:
                case 0xEF:
                case 0xAF:
                    {
                        Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Ansi;
                        ushort max = r.ReadUInt16();
                        r.ReadBytes(5);
                        if (max != 0xFFFF)
                        {
                            ushort length = r.ReadUInt16();
                            return length == 0xFFFF ? (object)DBNull.Value : encoding.GetString(r.ReadBytes(length));
                        }
                        if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                        MemoryStream plp = new MemoryStream();
                        for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                        {
                            plp.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                        }
                        return encoding.GetString(plp.ToArray());
                    }
                case 0x23:
                case 0x63:
                    {
                        r.ReadInt32();
                        r.ReadBytes(5);
                        int length = r.ReadInt32();
                        return length == -1 ? (object)DBNull.Value : (type == 0x63 ? Encoding.Unicode : Ansi).GetString(r.ReadBytes(length));
                    }
                case 0x26:
                case 0x6E:
                case 0x6D:
                    {
                        r.ReadByte();
                        byte length = r.ReadByte();
                        if (length == 0) return DBNull.Value;
                        if (type == 0x6D) return length == 8 ? r.ReadDouble() : r.ReadSingle();
                        if (type == 0x6E) return (double)((length == 8 ? ((long)r.ReadInt32() << 32) | r.ReadUInt32() : r.ReadInt32()) / 10000m);
                        return length == 8 ? r.ReadInt64() : length == 4 ? r.ReadInt32() : length == 2 ? r.ReadInt16() : (long)r.ReadByte();
                    }
                default:
                    throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported by the stand-in.", type));
            }
        }

        /// <summary>
        /// Runs each statement of a batch and writes its result set or row count; the first error
        /// ends the batch with an error token, which the client raises as SqlException, and is
        /// returned.
        /// </summary>
        public string Execute(string sql, Dictionary<string, object> parameters, MemoryStream reply, bool rpc)
        {
            BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
            try
            {
                foreach (List<object> statement in TSql.Split(sql))
                {
                    if (TSql.Is(statement[0], "create") && TSql.Is(statement[1], "database"))
                    {
                        // Only the database name is used. Any file, size or collation options that
                        // SQL Server would apply are ignored, and an empty SQLite file is created.
                        using (SqliteConnection c = new SqliteConnection("Data Source=" + server.CreateDatabase(((string)statement[2]).Trim('[', ']'))))
                        {
                            c.Open();
                        }
                        Done(reply, rpc ? DONEINPROC : DONE, 0x01, 0, 0);
                        continue;
                    }
                    string text = TSql.ToSqlite(statement);
                    // A statement that mentions sysdatabases first gets a temp table with a single
                    // name column, listing the .db files and master. SQL Server's sysdatabases
                    // also has dbid, crdate and other columns, so selecting those fails here.
                    if (Regex.IsMatch(text, "sysdatabases", RegexOptions.IgnoreCase))
                    {
                        ListDatabases();
                    }
                    using (SqliteCommand command = db.CreateCommand())
                    {
                        command.CommandText = text;
                        command.Transaction = transaction;
                        foreach (KeyValuePair<string, object> p in parameters)
                        {
                            if (text.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0) command.Parameters.AddWithValue(p.Key, p.Value);
                        }
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.FieldCount > 0)
                            {
                                long rows = WriteResult(w, reader);
                                Done(reply, rpc ? DONEINPROC : DONE, 0x11, 0xC1, rows);
                            }
                            else
                            {
                                Done(reply, rpc ? DONEINPROC : DONE, (ushort)(reader.RecordsAffected >= 0 ? 0x11 : 0x01), 0, Math.Max(reader.RecordsAffected, 0));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including SQLite's own errors, is sent as number 50000 with
                // severity 16 and SQLite's message. SqlException.Number is therefore 50000
                // wherever SQL Server would report the real error number.
                Error(w, 50000, 16, ex.Message);
                Done(reply, rpc ? DONEPROC : DONE, 0x02, 0, 0);
                return ex.Message;
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                Done(reply, DONEPROC, 0, 0, 0);
            }
            else
            {
                Done(reply, DONE, 0, 0, 0);
            }
            return null;
        }

        void ListDatabases()
        {
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = "CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name TEXT); DELETE FROM temp.sysdatabases;";
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO temp.sysdatabases (name) VALUES (@name)";
                foreach (string name in server.Databases())
                {
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@name", name);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Column types: money columns as money, whole numbers as int or bigint, other numbers as
        /// float, everything else as nvarchar.
        /// </summary>
        static long WriteResult(BinaryWriter w, SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }

            byte[] types = new byte[reader.FieldCount];
            byte[] sizes = new byte[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string declared = "";
                try
                {
                    declared = reader.GetDataTypeName(i).ToLowerInvariant();
                }
                catch (Exception)
                {
                }
                // Column types come from the values actually returned, not from a fixed
                // declaration as in SQL Server. An empty column is typed only by its declared type
                // name. Dates stored as text go out as nvarchar, so the client reads them as
                // strings where SQL Server would send datetime.
                List<object> values = rows.Select(row => row[i]).Where(v => v != DBNull.Value).ToList();
                if (declared.Contains("money") && values.All(v => v is long || v is double))
                {
                    types[i] = 0x6E;
                }
                else if (values.All(v => v is long) && (values.Count > 0 || declared.Contains("int")))
                {
                    types[i] = 0x26;
                    sizes[i] = (byte)(declared.Contains("bigint") || values.Any(v => (long)v > int.MaxValue || (long)v < int.MinValue) ? 8 : 4);
                }
                else if (values.Count > 0 && values.All(v => v is long || v is double))
                {
                    types[i] = 0x6D;
                }
                else
                {
                    types[i] = 0xE7;
                }
                w.Write(0);
                w.Write((ushort)0x0009);
                w.Write(types[i]);
                if (types[i] == 0xE7)
                {
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                {
                    w.Write(types[i] == 0x26 ? sizes[i] : (byte)8);
                }
                BVarChar(w, reader.GetName(i));
            }

            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    if (types[i] == 0xE7)
                    {
                        if (v == DBNull.Value)
                        {
                            w.Write((ushort)0xFFFF);
                            continue;
                        }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                    else if (v == DBNull.Value)
                    {
                        w.Write((byte)0);
                    }
                    else if (types[i] == 0x6E)
                    {
                        long money = (long)Math.Round(Convert.ToDecimal(v) * 10000m);
                        w.Write((byte)8);
                        w.Write((int)(money >> 32));
                        w.Write((uint)money);
                    }
                    else if (types[i] == 0x6D)
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToDouble(v));
                    }
                    else
                    {
                        w.Write(sizes[i]);
                        if (sizes[i] == 8) w.Write((long)v);
                        else w.Write((int)(long)v);
                    }
                }
            }
            return rows.Count;
        }
    }
}
