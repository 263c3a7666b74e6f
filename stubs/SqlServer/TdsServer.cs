// Stands in for Microsoft SQL Server: answers System.Data.SqlClient in TDS 7.4 on a loopback port, without encryption.
// It takes PRELOGIN, LOGIN7 and RPC calls of sp_executesql (nvarchar and table-valued parameters), runs them on an
// in-memory Database and answers with result sets, DONE tokens, or an ERROR token when a statement fails.
using System.Data.SqlTypes;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStub
{
    public class TdsServer : IDisposable
    {
        const int PacketSize = 4096;
        const string ServerName = "SQL Server stand-in";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly Database _database = new Database();
        readonly TcpListener _listener;

        // Listens on the loopback port (0 for a free one) once started, with the tables that the scripts create.
        public TdsServer(int port, IEnumerable<string> scriptPaths)
        {
            foreach (var path in scriptPaths)
            {
                _database.RunScript(File.ReadAllText(path));
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var (type, message) = ReadMessage(stream);
                        var response = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12:
                                WritePreLogin(response);
                                break;
                            case 0x10:
                                WriteLoginAck(response);
                                break;
                            default:
                                WriteCall(response, type, message);
                                break;
                        }
                        Send(stream, ((MemoryStream)response.BaseStream).ToArray());
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
                {
                }
            }
        }

        // A message may span several packets: it ends with the packet whose status has the end-of-message bit.
        // The other status bits, such as a pooled connection's reset, are ignored.
        static (byte Type, byte[] Message) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[((header[2] << 8) | header[3]) - header.Length];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        static void Send(Stream stream, byte[] data)
        {
            var offset = 0;
            for (byte packet = 1; ; packet++)
            {
                var length = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + length == data.Length;
                // The session id bytes are always zero; SQL Server puts the connection's session
                // id there.
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet, 0 });
                stream.Write(data, offset, length);
                offset += length;
                if (last)
                {
                    return;
                }
            }
        }

        // PRELOGIN: version 16.0, encryption not supported.
        static void WritePreLogin(BinaryWriter w)
        {
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
        }

        // Any LOGIN7 is accepted: collation and packet size, LOGINACK for TDS 7.4, DONE.
        static void WriteLoginAck(BinaryWriter w)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            // Reports 4096 as both the old and the new packet size, and Send always cuts packets
            // to that size, whatever LOGIN7 asked for; SQL Server would take the client's
            // requested size.
            var size = PacketSize.ToString();
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 4 * size.Length));
            w.Write((byte)4);
            WriteBVarChar(w, size);
            WriteBVarChar(w, size);
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * ServerName.Length));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, ServerName);
            w.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(w, 0xFD, 0, 0);
        }

        void WriteCall(BinaryWriter w, byte type, byte[] message)
        {
            try
            {
                // Only RPC requests are run. An SQL batch or any other message gets an error,
                // unlike SQL Server, which runs batches.
                if (type != 0x03)
                {
                    throw new SqlServerError(50000, $"The SQL Server stand-in takes no TDS message of type 0x{type:X2}.");
                }
                var (sql, parameters) = ReadRpc(new BinaryReader(new MemoryStream(message), Encoding.Unicode));
                var (result, count) = _database.Execute(sql, parameters);
                if (result != null)
                {
                    WriteResult(w, result);
                }
                WriteDone(w, 0xFF, 0x10, count);
                WriteDone(w, 0xFE, 0, 0);
            }
            catch (Exception ex)
            {
                w.BaseStream.SetLength(0);
                var number = ex is SqlServerError error ? error.Number : 50000;
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + 2 * ex.Message.Length + 1 + 2 * ServerName.Length + 1 + 4));
                w.Write(number);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)ex.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(ex.Message));
                WriteBVarChar(w, ServerName);
                WriteBVarChar(w, "");
                w.Write(1);
                WriteDone(w, 0xFE, 0x02, 0);
            }
        }

        // An RPC call of sp_executesql: the statement, its parameter list, then the named parameters.
        (string Sql, Dictionary<string, object?> Parameters) ReadRpc(BinaryReader r)
        {
            // ALL_HEADERS, with its transaction descriptor, is skipped, so there are no
            // transactions: each statement changes the in-memory rows at once.
            r.ReadBytes(r.ReadInt32() - 4);
            var nameLength = r.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(2 * nameLength));
            if (procedure != "sp_executesql")
            {
                throw new SqlServerError(2812, $"Could not find stored procedure '{procedure}'.");
            }
            r.ReadUInt16();
            var values = new List<(string Name, object? Value)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = ReadBVarChar(r);
                r.ReadByte();
                values.Add((name, ReadParameter(r)));
            }
            // The second parameter, sp_executesql's declaration list, is dropped. Values are typed
            // only by their TDS type and the table type's columns, not by the declarations that
            // SQL Server would apply.
            return ((string)values[0].Value!, values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase));
        }

        object? ReadParameter(BinaryReader r)
        {
            var type = r.ReadByte();
            if (type == 0xF3)
            {
                return ReadTableValue(r);
            }
            return ReadNVarChar(r, ReadNVarCharType(r, type));
        }

        static ushort ReadNVarCharType(BinaryReader r, byte type)
        {
            if (type != 0xE7)
            {
                throw new SqlServerError(8016, $"The SQL Server stand-in reads nvarchar and table-valued parameters only, not TDS type 0x{type:X2}.");
            }
            var maxLength = r.ReadUInt16();
            r.ReadBytes(Collation.Length);
            return maxLength;
        }

        // nvarchar(n) comes with a two-byte length, nvarchar(max) in PLP chunks.
        static string? ReadNVarChar(BinaryReader r, ushort maxLength)
        {
            if (maxLength != 0xFFFF)
            {
                var length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var text = new MemoryStream();
            for (var chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
            {
                text.Write(r.ReadBytes((int)chunk));
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }

        // A table-valued parameter: its type's name, its columns' metadata, then its rows, each column's value
        // converted to the type of the table type's column in the same place.
        TableValue ReadTableValue(BinaryReader r)
        {
            ReadBVarChar(r);
            var schema = ReadBVarChar(r);
            var type = _database.FindType(schema, ReadBVarChar(r));
            var columns = new List<ushort>();
            var count = r.ReadUInt16();
            for (int i = 0; count != 0xFFFF && i < count; i++)
            {
                r.ReadBytes(6);
                columns.Add(ReadNVarCharType(r, r.ReadByte()));
                ReadBVarChar(r);
            }
            r.ReadByte();
            var rows = new List<object?[]>();
            while (r.ReadByte() == 0x01)
            {
                rows.Add(columns.Select((maxLength, i) => Database.Convert(ReadNVarChar(r, maxLength), type.Columns[i])).ToArray());
            }
            return new TableValue(type, rows);
        }

        static void WriteResult(BinaryWriter w, ResultSet result)
        {
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Count);
            foreach (var column in result.Columns)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                switch (column.Type)
                {
                    case "bigint":
                        w.Write(new byte[] { 0x26, 8 });
                        break;
                    case "bit":
                        w.Write(new byte[] { 0x68, 1 });
                        break;
                    case "decimal":
                        w.Write(new byte[] { 0x6A, 17, column.Precision, column.Scale });
                        break;
                    default:
                        w.Write((byte)0xE7);
                        w.Write((ushort)(column.Length < 0 ? 0xFFFF : 2 * column.Length));
                        w.Write(Collation);
                        break;
                }
                WriteBVarChar(w, column.Name);
            }
            foreach (var row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    WriteValue(w, result.Columns[i], row[i]);
                }
            }
        }

        static void WriteValue(BinaryWriter w, Column column, object? value)
        {
            switch (value)
            {
                case long number:
                    w.Write((byte)8);
                    w.Write(number);
                    break;
                case bool flag:
                    w.Write((byte)1);
                    w.Write(flag);
                    break;
                case decimal amount:
                    // Decimals are always sent in 17 bytes, the size for precision 29 to 38; SQL
                    // Server sends 5, 9 or 13 bytes for smaller precisions.
                    var sqlDecimal = SqlDecimal.ConvertToPrecScale(new SqlDecimal(amount), column.Precision, column.Scale);
                    w.Write((byte)17);
                    w.Write(sqlDecimal.IsPositive);
                    foreach (var part in sqlDecimal.Data)
                    {
                        w.Write(part);
                    }
                    break;
                case string text when column.Length < 0:
                    var bytes = Encoding.Unicode.GetBytes(text);
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0)
                    {
                        w.Write(bytes.Length);
                        w.Write(bytes);
                    }
                    w.Write(0);
                    break;
                case string text:
                    w.Write((ushort)(2 * text.Length));
                    w.Write(Encoding.Unicode.GetBytes(text));
                    break;
                case null when column.Type == "nvarchar":
                    if (column.Length < 0)
                    {
                        w.Write(ulong.MaxValue);
                    }
                    else
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    break;
                case null:
                    w.Write((byte)0);
                    break;
            }
        }

        // DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF), with its status and row count.
        static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        static string ReadBVarChar(BinaryReader r)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
