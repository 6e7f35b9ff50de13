// Stand-in for a SQL Server host (none runs on these machines and no registry serves one): speaks
// TDS 7.4 to System.Data.SqlClient on a loopback port, without TLS, and hands the T-SQL of SQL
// batches and RPC calls to SqlEngine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer : IDisposable
    {
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const ushort SelectCommand = 0xC1;
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly SqlEngine _engine;
        private TcpListener _listener;

        public TdsServer(string schema)
        {
            _engine = new SqlEngine(schema);
        }

        /// <summary>Listens on 127.0.0.1 (port 0: a free port) and gives the port.</summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            int packetSize = 4096;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    for (byte[] request; (request = Receive(stream, out type)) != null;)
                    {
                        var reply = new TokenWriter();
                        switch (type)
                        {
                            case 0x12: // PRELOGIN: VERSION 15.0.2000, ENCRYPT_NOT_SUP (no TLS), the instance matches, no MARS
                                reply.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
                                break;
                            case 0x10: // LOGIN7: any login is accepted
                                Send(stream, Login(request, reply), packetSize);
                                packetSize = Math.Max(BitConverter.ToInt32(request, 8), 512);
                                continue;
                            case 0x01: // SQL batch, after ALL_HEADERS
                                int headers = BitConverter.ToInt32(request, 0);
                                string sql = Encoding.Unicode.GetString(request, headers, request.Length - headers);
                                Respond(reply, () => _engine.Execute(sql, null), false);
                                break;
                            case 0x03: // RPC
                                Respond(reply, () => Call(request), true);
                                break;
                            case 0x06: // attention: every request is already answered
                                reply.Done(Done, DoneAttention, 0, 0);
                                break;
                            default:
                                reply.Error(0, "Unsupported TDS packet type " + type + ".");
                                reply.Done(Done, DoneError, 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray(), packetSize);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] Login(byte[] login, TokenWriter reply)
        {
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            // The reply names the database given at login, or SqlEngine.DatabaseName when none is
            // given, with "master" as the old value, and it never checks that the database exists;
            // SQL Server refuses a login to a database that does not exist.
            reply.EnvChange(1, database.Length > 0 ? database : SqlEngine.DatabaseName, "master");
            reply.Token(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
            reply.EnvChange(4, BitConverter.ToInt32(login, 8).ToString(CultureInfo.InvariantCulture), "4096");
            reply.Token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                w.BVarChar("Microsoft SQL Server");
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            reply.Done(Done, 0, 0, 0);
            return reply.ToArray();
        }

        private List<SqlResult> Call(byte[] request)
        {
            var reader = new BinaryReader(new MemoryStream(request));
            reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
            ushort nameLength = reader.ReadUInt16();
            // A procedure given by number is refused here, while SQL Server also accepts its
            // built-in procedures by number.
            if (nameLength == 0xFFFF)
                throw new SqlServerError(0, "Procedures called by id are not supported.");
            string name = Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16(); // option flags
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (reader.BaseStream.Position < request.Length)
            {
                string parameter = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte(); // status flags
                parameters[parameter] = ReadValue(reader);
            }
            return _engine.CallProcedure(name, parameters);
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            int length;
            switch (type)
            {
                case 0x24: // uniqueidentifier
                    reader.ReadByte();
                    return reader.ReadByte() == 0 ? null : (object)new Guid(reader.ReadBytes(16));
                case 0x26: // int
                    reader.ReadByte();
                    length = reader.ReadByte();
                    return length == 0 ? null : length == 8 ? reader.ReadInt64() : length == 4 ? reader.ReadInt32() : length == 2 ? reader.ReadInt16() : (object)reader.ReadByte();
                case 0x68: // bit
                    reader.ReadByte();
                    return reader.ReadByte() == 0 ? null : (object)(reader.ReadByte() != 0);
                case 0xE7: // nvarchar
                    reader.ReadBytes(2 + Collation.Length);
                    length = reader.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                // Only uniqueidentifier, int, bit and nvarchar parameters are read here, and any
                // other type ends the call with an error that SQL Server would not raise for its
                // other types.
                default:
                    throw new SqlServerError(0, string.Format("Parameters of TDS type 0x{0:X2} are not supported.", type));
            }
        }

        private static void Respond(TokenWriter reply, Func<List<SqlResult>> run, bool procedure)
        {
            byte done = procedure ? DoneInProc : Done;
            List<SqlResult> results;
            try
            {
                results = run();
            }
            catch (Exception ex)
            {
                reply.Error(ex is SqlServerError ? ((SqlServerError)ex).Number : 0, ex.Message);
                reply.Done(procedure ? DoneProc : Done, DoneError, 0, 0);
                return;
            }
            foreach (SqlResult result in results)
            {
                if (result.Names == null)
                {
                    reply.Done(done, DoneMore | DoneCount, 0, result.RowsAffected);
                    continue;
                }
                reply.Columns(result);
                foreach (object[] row in result.Rows)
                    reply.Row(result, row);
                reply.Done(done, DoneMore | DoneCount, SelectCommand, result.Rows.Count);
            }
            if (procedure)
            {
                // The return status is always 0 here, whereas SQL Server returns the value of the
                // procedure's RETURN statement.
                reply.Write((byte)0x79); // RETURNSTATUS
                reply.Write(0);
            }
            reply.Done(procedure ? DoneProc : Done, 0, 0, 0);
        }

        private static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                var header = new byte[8];
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
                if ((header[1] & 1) != 0)
                    return message.ToArray();
            }
        }

        /// <summary>Sends a reply in packets of the negotiated size.</summary>
        private static void Send(Stream stream, byte[] payload, int packetSize)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
        }

        private sealed class TokenWriter : BinaryWriter
        {
            public TokenWriter() : base(new MemoryStream())
            {
            }

            public byte[] ToArray()
            {
                return ((MemoryStream)OutStream).ToArray();
            }

            public void BVarChar(string value)
            {
                Write((byte)value.Length);
                Write(Encoding.Unicode.GetBytes(value));
            }

            /// <summary>A token whose body follows its length.</summary>
            public void Token(byte token, Action<TokenWriter> body)
            {
                var writer = new TokenWriter();
                body(writer);
                byte[] bytes = writer.ToArray();
                Write(token);
                Write((ushort)bytes.Length);
                Write(bytes);
            }

            public void EnvChange(byte type, string newValue, string oldValue)
            {
                Token(0xE3, w => { w.Write(type); w.BVarChar(newValue); w.BVarChar(oldValue); });
            }

            public void Error(int number, string message)
            {
                Token(0xAA, w =>
                {
                    w.Write(number);
                    w.Write((byte)1);  // state
                    w.Write((byte)16); // class: an error that the user can correct
                    w.Write((ushort)message.Length);
                    w.Write(Encoding.Unicode.GetBytes(message));
                    w.BVarChar("127.0.0.1");
                    w.BVarChar(string.Empty);
                    w.Write(1); // line
                });
            }

            public void Done(byte token, ushort status, ushort command, long rowCount)
            {
                Write(token);
                Write(status);
                Write(command);
                Write(rowCount);
            }

            public void Columns(SqlResult result)
            {
                Write((byte)0x81); // COLMETADATA
                Write((ushort)result.Names.Length);
                for (int i = 0; i < result.Names.Length; i++)
                {
                    Write(0);          // user type
                    Write((ushort)1);  // nullable
                    switch (result.Types[i])
                    {
                        case SqlType.UniqueIdentifier: Write(new byte[] { 0x24, 16 }); break;
                        case SqlType.Bit: Write(new byte[] { 0x68, 1 }); break;
                        case SqlType.Int: Write(new byte[] { 0x26, 4 }); break;
                        // Every column that is not a uniqueidentifier, bit or int is described as
                        // an nvarchar of 8000 bytes, where SQL Server sends each column's own
                        // type.
                        default: Write((byte)0xE7); Write((ushort)8000); Write(Collation); break;
                    }
                    BVarChar(result.Names[i]);
                }
            }

            public void Row(SqlResult result, object[] row)
            {
                Write((byte)0xD1); // ROW
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i] is DBNull ? null : row[i];
                    switch (result.Types[i])
                    {
                        case SqlType.UniqueIdentifier:
                            Write((byte)(value == null ? 0 : 16));
                            if (value != null)
                                Write(Guid.Parse(value.ToString()).ToByteArray());
                            break;
                        case SqlType.Bit:
                            Write((byte)(value == null ? 0 : 1));
                            if (value != null)
                                Write((byte)(Convert.ToInt64(value) != 0 ? 1 : 0));
                            break;
                        case SqlType.Int:
                            Write((byte)(value == null ? 0 : 4));
                            if (value != null)
                                Write(Convert.ToInt32(value));
                            break;
                        default:
                            byte[] text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                            Write((ushort)(text == null ? 0xFFFF : text.Length));
                            if (text != null)
                                Write(text);
                            break;
                    }
                }
            }
        }
    }
}
