// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 that Microsoft.Data.SqlClient and
// System.Data.SqlClient open with Encrypt=False. PRELOGIN is answered with encryption not
// supported, so everything after it stays in clear. RPC requests run the procedure scripts of
// Database.cs; sys.sp_procedure_params_100_managed, which SqlCommandBuilder.DeriveParameters
// calls, is answered from a procedure's declared parameters. OUTPUT parameters go back as
// RETURNVALUE tokens after the return status.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStub;

public sealed class TdsServer : IDisposable
{
    private const byte PacketSqlBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketAttention = 0x06, PacketLogin = 0x10, PacketPrelogin = 0x12;

    private readonly TcpListener listener;
    private readonly Database database;

    private TdsServer(Database database, int port)
    {
        this.database = database;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public int Port { get; }

    /// <summary>
    /// Starts on the port (0 for a free one), with the schema and procedures beside this assembly.
    /// </summary>
    public static TdsServer StartNew(int port = 0)
    {
        return new TdsServer(new Database(AppContext.BaseDirectory), port);
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            catch (ObjectDisposedException) { return; }
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var packetSize = 4096;
            try
            {
                while (ReadMessage(stream, out var type, out var payload))
                {
                    byte[] reply;
                    switch (type)
                    {
                        case PacketPrelogin:
                            reply = Prelogin();
                            break;
                        case PacketLogin:
                            var requested = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
                            // The login is accepted without looking at the user name or password,
                            // whereas SQL Server checks them and answers a failed login with an
                            // error.
                            reply = Login(ReadLoginString(payload, 68), requested);
                            Send(stream, reply, packetSize);
                            packetSize = requested is >= 512 and <= 32767 ? requested : packetSize;
                            continue;
                        case PacketRpc:
                            reply = Rpc(payload);
                            break;
                        case PacketSqlBatch:
                            reply = Batch(payload);
                            break;
                        case PacketAttention:
                            reply = new TokenWriter().Done(0xFD, 0x0020, 0, 0).ToArray();
                            break;
                        // A transaction manager request from the client lands here and gets a bare
                        // DONE, with none of the ENVCHANGE tokens that SQL Server sends when a
                        // transaction begins or ends.
                        default:
                            reply = new TokenWriter().Done(0xFD, 0, 0, 0).ToArray();
                            break;
                    }

                    Send(stream, reply, packetSize);
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Reads the packets of one message until the one marked end of message.
    /// </summary>
    private static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(stream, header)) { payload = null; return false; }
            type = header[0];
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(stream, body)) { payload = null; return false; }
            message.Write(body);
            if ((header[1] & 0x01) != 0) break;
        }

        payload = message.ToArray();
        return true;
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) return false;
            read += count;
        }

        return true;
    }

    /// <summary>
    /// Sends a reply split into packets of the negotiated size.
    /// </summary>
    private static void Send(Stream stream, byte[] message, int packetSize)
    {
        var chunk = packetSize - 8;
        byte packetId = 1;
        var offset = 0;
        do
        {
            var length = Math.Min(chunk, message.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = PacketReply;
            packet[1] = (byte)(offset + length >= message.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 0x0034);
            packet[6] = packetId++;
            Array.Copy(message, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < message.Length);

        stream.Flush();
    }

    private static byte[] Prelogin()
    {
        // VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID, MARS, terminator.
        var options = new (byte Token, byte[] Data)[]
        {
            (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0 }), (0x03, Array.Empty<byte>()), (0x04, new byte[] { 0 })
        };
        var writer = new MemoryStream();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            writer.WriteByte(token);
            writer.WriteByte((byte)(offset >> 8)); writer.WriteByte((byte)offset);
            writer.WriteByte((byte)(data.Length >> 8)); writer.WriteByte((byte)data.Length);
            offset += data.Length;
        }

        writer.WriteByte(0xFF);
        foreach (var (_, data) in options) writer.Write(data);
        return writer.ToArray();
    }

    private static string ReadLoginString(byte[] payload, int position)
    {
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(position));
        var length = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(position + 2));
        return length == 0 ? "master" : Encoding.Unicode.GetString(payload, offset, length * 2);
    }

    private static byte[] Login(string database, int packetSize)
    {
        var writer = new TokenWriter();
        writer.EnvChange(1, database, "master");
        writer.Byte(0xE3).UShort(3 + TokenWriter.Collation.Length).Byte(7).Byte((byte)TokenWriter.Collation.Length).Bytes(TokenWriter.Collation).Byte(0);
        var program = "Microsoft SQL Server";
        writer.Byte(0xAD).UShort(1 + 4 + 1 + program.Length * 2 + 4).Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 })
            .BVarchar(program).Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        writer.EnvChange(4, packetSize.ToString(), "4096");
        writer.Done(0xFD, 0, 0, 0);
        return writer.ToArray();
    }

    private byte[] Rpc(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        // The ALL_HEADERS block, which holds the client's transaction descriptor, is skipped
        // unread, and each call commits or rolls back on its own inside Database.Run.
        reader.Skip((int)reader.UInt32() - 4);
        var writer = new TokenWriter();
        while (!reader.End)
        {
            var nameLength = reader.UInt16();
            var name = nameLength == 0xFFFF ? "#" + reader.UInt16() : reader.Unicode(nameLength);
            reader.UInt16();
            var arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var byReference = new List<(int Ordinal, string Name)>();
            for (var ordinal = 0; !reader.End && reader.Peek() != 0xFF && reader.Peek() != 0x80; ordinal++)
            {
                var parameterName = reader.Unicode(reader.Byte());
                var status = reader.Byte();
                var value = reader.Value();
                if ((status & 0x02) == 0) arguments[parameterName] = value;
                if ((status & 0x01) != 0) byReference.Add((ordinal, parameterName));
            }

            if (!reader.End) reader.Byte();
            try
            {
                var result = Database.NormalizeName(name).EndsWith("sp_procedure_params_100_managed")
                    ? ProcedureParameters(arguments)
                    : database.Execute(name, arguments);
                writer.ResultSets(result.Sets, 0xFF);
                writer.Byte(0x79).Int(result.ReturnValue);
                foreach (var (ordinal, parameterName) in byReference.Where(p => result.Outputs.ContainsKey(p.Name)))
                {
                    var (type, value) = result.Outputs[parameterName];
                    writer.ReturnValue(ordinal, parameterName, type, value);
                }
                writer.Done(0xFE, 0, 0xE0, 0);
            }
            catch (StubSqlException ex)
            {
                writer.Error(ex.Message, name);
                writer.Done(0xFE, 0x0002, 0xE0, 0);
            }
        }

        return writer.ToArray();
    }

    private byte[] Batch(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        reader.Skip((int)reader.UInt32() - 4);
        var writer = new TokenWriter();
        try
        {
            // The batch text runs as SQLite SQL rather than Transact-SQL, and the DONE token that
            // closes it never carries a row count.
            writer.ResultSets(database.Run(reader.Unicode((payload.Length - reader.Position) / 2), new Dictionary<string, object>()).Sets, 0xFD);
            writer.Done(0xFD, 0, 0, 0);
        }
        catch (StubSqlException ex)
        {
            writer.Error(ex.Message, string.Empty);
            writer.Done(0xFD, 0x0002, 0, 0);
        }

        return writer.ToArray();
    }

    /// <summary>
    /// The answer to sys.sp_procedure_params_100_managed: @RETURN_VALUE, then the declared
    /// parameters, in the columns that DeriveParameters reads.
    /// </summary>
    private ProcedureResult ProcedureParameters(Dictionary<string, object> arguments)
    {
        var schema = arguments.GetValueOrDefault("@procedure_schema") as string ?? "dbo";
        var parameters = database.GetParameters(schema + "." + arguments["@procedure_name"]);
        var set = new ResultSet();
        var text = new SqlType { Name = "nvarchar", Length = -1 };
        var small = new SqlType { Name = "smallint" };
        var integer = new SqlType { Name = "int" };
        foreach (var (column, type) in new[]
        {
            ("PARAMETER_NAME", text), ("PARAMETER_TYPE", small), ("MANAGED_DATA_TYPE", small), ("CHARACTER_MAXIMUM_LENGTH", integer),
            ("NUMERIC_PRECISION", small), ("NUMERIC_SCALE", small), ("TYPE_CATALOG_NAME", text), ("TYPE_SCHEMA_NAME", text), ("TYPE_NAME", text),
            ("XML_CATALOGNAME", text), ("XML_SCHEMANAME", text), ("XML_SCHEMACOLLECTIONNAME", text), ("SS_DATETIME_PRECISION", integer)
        })
        {
            set.Columns.Add((column, type));
        }

        // SS_DATETIME_PRECISION is always 7 for datetime2, whatever scale the parameter declares,
        // whereas SQL Server reports the declared scale.
        object[] Row(string name, short direction, SqlType type) => new object[]
        {
            name, direction, ManagedType(type.Name), type.Name.Contains("char") || type.Name.Contains("binary") ? type.Length == -1 ? 0 : type.Length : null,
            (short)type.Precision, (short)type.Scale, null, null, type.Name, null, null, null, type.Name.StartsWith("datetime2") ? 7 : null
        };

        set.Rows.Add(Row("@RETURN_VALUE", 4, integer));
        foreach (var parameter in parameters)
        {
            set.Rows.Add(Row(parameter.Name, (short)(parameter.Output ? 2 : 1), parameter.Type));
        }

        return new ProcedureResult { Sets = { set } };
    }

    /// <summary>
    /// The SqlDbType number of a SQL Server type name.
    /// </summary>
    private static short ManagedType(string name) => name switch
    {
        "bigint" => 0, "binary" => 1, "bit" => 2, "char" => 3, "datetime" => 4, "decimal" or "numeric" => 5, "float" => 6, "int" => 8,
        "money" => 9, "nchar" => 10, "real" => 13, "uniqueidentifier" => 14, "smalldatetime" => 15, "smallint" => 16, "tinyint" => 20,
        "varbinary" => 21, "varchar" => 22, "date" => 31, "time" => 32, "datetime2" => 33, "datetimeoffset" => 34, _ => 12
    };

    public void Dispose()
    {
        listener.Stop();
        database.Dispose();
    }
}
