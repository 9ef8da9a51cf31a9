// Stand-in for SQL Server, which cannot be had on this machine: a small server that speaks the TDS protocol
// to System.Data.SqlClient on 127.0.0.1 and hands the SQL to SQLite (Microsoft.Data.Sqlite), which does the
// real work. It knows only what this library sends: PRELOGIN without encryption, LOGIN7 (any login), SQL
// batches, RPC (sp_executesql and stored procedures by name) with output parameters, transactions and bulk
// load. SqlEngine.cs translates the T-SQL. It is not SQL Server and checks no login.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string connectionString;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>When set, each request's type and text is written here.</summary>
        public TextWriter Log { get; set; }

        public TdsServer(int port, string databaseFile)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            connectionString = "Data Source=" + databaseFile;
            SqlEngine.Initialize(connectionString);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    // Each connection gets its own SQLite connection, and SQLite lets only one
                    // write transaction run at a time across them, where SQL Server locks rows or
                    // pages.
                    _ = Task.Factory.StartNew(() => new TdsSession(client, new SqlEngine(connectionString), Log).Run(), TaskCreationOptions.LongRunning);
                }
            });
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    class TdsSession
    {
        const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly SqlEngine engine;
        readonly TextWriter log;
        string bulkTable;

        public TdsSession(TcpClient client, SqlEngine engine, TextWriter log)
        {
            this.client = client;
            stream = client.GetStream();
            this.engine = engine;
            this.log = log;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] payload = ReadMessage(out type);
                    if (payload == null)
                        break;
                    var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
                    switch (type)
                    {
                        case 18: Prelogin(w); break;
                        case 16: Login(w); break;
                        case 1: Batch(r, w); break;
                        case 3: Rpc(r, w); break;
                        case 14: Transaction(r, w); break;
                        case 7: BulkLoad(r, w); break;
                        case 6: WriteDone(w, DONE, 0x20, 0); break;
                        default: throw new InvalidDataException("TDS message type " + type + " is not known here");
                    }
                    Send(((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (Exception ex)
            {
                log?.WriteLine("session ended: " + ex.Message);
            }
            finally
            {
                engine.Dispose();
                client.Dispose();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header))
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        bool ReadExactly(byte[] buffer)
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

        void Send(byte[] data)
        {
            const int size = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(size, data.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + length >= data.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
        }

        static void Prelogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION = not supported, INSTOPT, THREADID (empty), MARS = off
            byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                w.Write((byte)(offset >> 8)); w.Write((byte)offset);
                w.Write((byte)0); w.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var option in options)
                w.Write(option);
        }

        static void Login(BinaryWriter w)
        {
            // The LOGIN7 payload is not read: the database is always reported as master and the
            // packet size as 4096, whatever the connection string asks, where SQL Server switches
            // to the requested database and agrees a packet size.
            WriteEnvChange(w, 1, BVarChar("master"), BVarChar("master"));
            WriteEnvChange(w, 7, new byte[] { 5 }.Concat(TdsType.DefaultCollation).ToArray(), new byte[] { 0 });
            WriteEnvChange(w, 4, BVarChar("4096"), BVarChar("4096"));
            var ack = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            ack.Write((byte)1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.Write(BVarChar("SQL Server stand-in"));
            ack.Write(new byte[] { 16, 0, 0, 0 });
            var body = ((MemoryStream)ack.BaseStream).ToArray();
            w.Write((byte)0xAD);
            w.Write((ushort)body.Length);
            w.Write(body);
            WriteDone(w, DONE, 0, 0);
        }

        static byte[] BVarChar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(count);
        }

        static void SkipAllHeaders(BinaryReader r)
        {
            r.BaseStream.Position = r.ReadUInt32();
        }

        void Batch(BinaryReader r, BinaryWriter w)
        {
            SkipAllHeaders(r);
            string sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
            log?.WriteLine("batch: " + sql);
            var bulk = System.Text.RegularExpressions.Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (bulk.Success)
            {
                // Only the table name is kept from INSERT BULK; its column list and WITH options
                // are ignored, and BulkInsert adds each row as an ordinary INSERT, so triggers
                // fire and a NULL stays NULL, where SQL Server's default bulk load fires no
                // trigger and puts a column's default in place of a NULL.
                bulkTable = bulk.Groups[1].Value;
                WriteDone(w, DONE, 0, 0);
                return;
            }
            Run(w, () => engine.Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)), DONE, DONE);
        }

        /// <summary>Runs the statements and writes their results; an error ends them with an ERROR token.</summary>
        void Run(BinaryWriter w, Func<IEnumerable<StatementResult>> execute, byte innerDone, byte finalDone)
        {
            try
            {
                foreach (var result in execute())
                {
                    if (result.Columns != null)
                        WriteResultSet(w, result);
                    WriteDone(w, innerDone, 0x11, result.Count);
                }
            }
            catch (Exception ex)
            {
                log?.WriteLine("error: " + ex.Message);
                WriteError(w, ex.Message);
                if (finalDone != innerDone)
                    throw new StatementFailedException();
                WriteDone(w, finalDone, 0x02, 0);
                return;
            }
            if (finalDone == innerDone)
                WriteDone(w, finalDone, 0, 0);
        }

        class StatementFailedException : Exception
        {
        }

        static void WriteError(BinaryWriter w, string message)
        {
            var body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            // Every failure goes out as error 50000 with severity 16, so SqlException.Number never
            // shows SQL Server's own error numbers.
            body.Write(50000);
            body.Write((byte)1);
            body.Write((byte)16);
            body.Write((ushort)message.Length);
            body.Write(Encoding.Unicode.GetBytes(message));
            body.Write(BVarChar("stand-in"));
            body.Write((byte)0);
            body.Write(1);
            var bytes = ((MemoryStream)body.BaseStream).ToArray();
            w.Write((byte)0xAA);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        static void WriteResultSet(BinaryWriter w, StatementResult result)
        {
            var types = result.Columns.Select((c, i) => TdsType.ForColumn(c, result.Rows.Select(row => row[i]))).ToList();
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Count);
            for (int i = 0; i < result.Columns.Count; i++)
            {
                w.Write(0);
                w.Write((ushort)(result.Columns[i].Identity ? 0x11 : 0x09));
                types[i].WriteTypeInfo(w);
                w.Write(BVarChar(result.Columns[i].Name));
            }
            foreach (var row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Count; i++)
                    types[i].WriteValue(w, row[i]);
            }
        }

        void Rpc(BinaryReader r, BinaryWriter w)
        {
            SkipAllHeaders(r);
            int nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            var parameters = new List<(string Name, bool Output, TdsType Type, object Value)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                bool output = (r.ReadByte() & 0x01) != 0;
                var type = TdsType.ReadTypeInfo(r);
                parameters.Add((name, output, type, type.ReadValue(r)));
            }
            var variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Of the procedures SqlClient names by number, only sp_executesql is run; any other is
            // looked up by its '#' name in __procedures and fails.
            int first = procedure == "#10" ? 2 : 0;
            foreach (var p in parameters.Skip(first))
                variables[p.Name.TrimStart('@')] = p.Value;
            log?.WriteLine("rpc " + procedure + ": " + (first == 2 ? parameters[0].Value : "") + " | " + string.Join(", ", variables.Select(v => v.Key + "=" + v.Value)));

            Func<IEnumerable<StatementResult>> execute;
            if (procedure == "#10")
                execute = () => engine.Execute((string)parameters[0].Value, variables);
            else
                execute = () => engine.ExecuteProcedure(procedure, variables);
            try
            {
                Run(w, execute, DONEINPROC, DONEPROC);
            }
            catch (StatementFailedException)
            {
                WriteDone(w, DONEPROC, 0x02, 0);
                return;
            }
            w.Write((byte)0x79);
            w.Write(0);
            for (int i = first; i < parameters.Count; i++)
            {
                if (!parameters[i].Output)
                    continue;
                w.Write((byte)0xAC);
                w.Write((ushort)i);
                w.Write(BVarChar(parameters[i].Name));
                w.Write((byte)0x01);
                w.Write(0);
                w.Write((ushort)0);
                parameters[i].Type.WriteTypeInfo(w);
                object value;
                variables.TryGetValue(parameters[i].Name.TrimStart('@'), out value);
                parameters[i].Type.WriteValue(w, value);
            }
            WriteDone(w, DONEPROC, 0, 0);
        }

        void Transaction(BinaryReader r, BinaryWriter w)
        {
            SkipAllHeaders(r);
            int request = r.ReadUInt16();
            log?.WriteLine("transaction request " + request);
            var descriptor = new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            // Any other request, such as a save point, only gets DONE, and a rollback ends the
            // whole transaction even when the client names a save point, unlike SQL Server.
            switch (request)
            {
                case 5:
                    engine.Begin();
                    WriteEnvChange(w, 8, descriptor, new byte[] { 0 });
                    break;
                case 7:
                    engine.Commit();
                    WriteEnvChange(w, 9, new byte[] { 0 }, descriptor);
                    break;
                case 8:
                    engine.Rollback();
                    WriteEnvChange(w, 10, new byte[] { 0 }, descriptor);
                    break;
            }
            WriteDone(w, DONE, 0, 0);
        }

        void BulkLoad(BinaryReader r, BinaryWriter w)
        {
            var names = new List<string>();
            var types = new List<TdsType>();
            var rows = new List<object[]>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                byte token = r.ReadByte();
                if (token == 0x81)
                {
                    int count = r.ReadUInt16();
                    for (int i = 0; i < count; i++)
                    {
                        r.ReadUInt32();
                        r.ReadUInt16();
                        types.Add(TdsType.ReadTypeInfo(r));
                        names.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)));
                    }
                }
                else if (token == 0xD1)
                    rows.Add(types.Select(t => t.ReadValue(r)).ToArray());
                else
                    break;
            }
            log?.WriteLine("bulk load into " + bulkTable + ": " + rows.Count + " rows of " + string.Join(",", names));
            Run(w, () => new[] { engine.BulkInsert(bulkTable, names, rows) }, DONE, DONE);
        }
    }
}
