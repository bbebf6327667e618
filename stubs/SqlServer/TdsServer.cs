// Stand-in for SQL Server: the TDS side. It reads the client's packets, answers PRELOGIN with no
// encryption and LOGIN7 with any SQL login, and hands SQL batches and sp_executesql calls to a
// Session, whose tokens it sends back in packets of 4096 bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private readonly string folder;
        private TcpListener listener;

        public TdsServer(string folder)
        {
            this.folder = Path.GetFullPath(folder);
            Session.CreateMaster(this.folder);
        }

        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one, which Port then tells.</summary>
        public void Start(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (Session session = new Session(this.folder))
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte type, status;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type, out status)) != null)
                    {
                        TokenWriter reply = new TokenWriter();
                        this.Handle(session, type, status, message, reply);
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private void Handle(Session session, byte type, byte status, byte[] message, TokenWriter reply)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            try
            {
                // A pooled connection asks for a reset in the status of its next request.
                if ((status & 0x18) != 0)
                    session.Reset();
                switch (type)
                {
                    case 0x12:
                        WritePreLogin(reply);
                        break;
                    case 0x10:
                        this.Login(session, message, reply);
                        break;
                    case 0x01:
                        SkipHeaders(reader);
                        session.Execute(new string(reader.ReadChars((message.Length - (int)reader.BaseStream.Position) / 2)), null, reply);
                        break;
                    case 0x03:
                        SkipHeaders(reader);
                        ExecuteRpc(session, reader, reply);
                        break;
                    case 0x06:
                        reply.Done(0xFD, 0x0020, 0);
                        break;
                    default:
                        // Transaction manager requests (0x0E), which SqlClient sends for
                        // BeginTransaction, and bulk load (0x07) end here as an error, though SQL
                        // Server handles both.
                        throw new NotSupportedException(string.Format("Request type 0x{0:X2} is not supported.", type));
                }
            }
            catch (Exception ex)
            {
                reply.Error(ex.Message);
                reply.Done(0xFD, 0x0002, 0);
            }
        }

        private static void WritePreLogin(TokenWriter reply)
        {
            // Options VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID and MARS.
            byte[][] values = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                reply.Write((byte)i);
                reply.WriteBigEndian((ushort)offset);
                reply.WriteBigEndian((ushort)values[i].Length);
                offset += values[i].Length;
            }
            reply.Write((byte)0xFF);
            foreach (byte[] value in values)
                reply.Write(value);
        }

        private void Login(Session session, byte[] message, TokenWriter reply)
        {
            string database = LoginString(message, 68);
            session.Login(string.IsNullOrEmpty(database) ? "master" : database);
            reply.EnvChange(1, session.Database, "master");
            reply.Write((byte)0xE3);
            reply.Write((ushort)8);
            reply.Write(new byte[] { 7, 5 });
            reply.Write(TokenWriter.Collation);
            reply.Write((byte)0);
            string program = "Microsoft SQL Server";
            reply.Write((byte)0xAD);
            reply.Write((ushort)(10 + program.Length * 2));
            reply.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            reply.BVarChar(program);
            reply.Write(new byte[] { 11, 0, 0x0C, 0x38 });
            // The packet size that the client asks for in LOGIN7 is ignored and 4096 is always
            // reported, while SQL Server normally grants the requested size.
            reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            reply.Done(0xFD, 0, 0);
        }

        /// <summary>A LOGIN7 string from its offset and length pair at the given place.</summary>
        private static string LoginString(byte[] message, int place)
        {
            int offset = BitConverter.ToUInt16(message, place);
            int length = BitConverter.ToUInt16(message, place + 2);
            return Encoding.Unicode.GetString(message, offset, length * 2);
        }

        private static void SkipHeaders(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            reader.ReadBytes(length - 4);
        }

        /// <summary>sp_executesql: the statement, its parameter list, then the named values.</summary>
        private static void ExecuteRpc(Session session, BinaryReader reader, TokenWriter reply)
        {
            int nameLength = reader.ReadUInt16();
            bool executeSql = nameLength == 0xFFFF
                ? reader.ReadUInt16() == 10
                : string.Equals(new string(reader.ReadChars(nameLength)), "sp_executesql", StringComparison.OrdinalIgnoreCase);
            // Calls by procedure name, such as a command of type StoredProcedure, and other system
            // procedures such as sp_prepare, are refused here, though SQL Server runs them.
            if (!executeSql)
                throw new NotSupportedException("Only sp_executesql is supported.");
            reader.ReadUInt16();
            List<object> values = new List<object>();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                object value = Parameters.Read(reader);
                values.Add(value);
                if (values.Count > 2)
                    parameters[name] = value;
            }
            if (session.Execute(values[0].ToString(), parameters, reply))
            {
                reply.Write((byte)0x79);
                reply.Write(0);
                reply.Done(0xFE, 0, 0);
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = status = 0;
            for (int packet = 0; ; packet++)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                if (packet == 0)
                {
                    type = header[0];
                    status = header[1];
                }
                byte[] body = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
                if (body == null)
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                // Every reply packet carries the same SPID, 51, where SQL Server puts the
                // session's own id in each header.
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)((length + 8) & 0xFF), 0, 51, id++, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }
    }

    /// <summary>The tokens of one reply.</summary>
    public class TokenWriter : BinaryWriter
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public TokenWriter() : base(new MemoryStream(), Encoding.Unicode)
        {
        }

        public byte[] ToArray()
        {
            return ((MemoryStream)this.BaseStream).ToArray();
        }

        public void WriteBigEndian(ushort value)
        {
            this.Write((byte)(value >> 8));
            this.Write((byte)value);
        }

        public void BVarChar(string value)
        {
            this.Write((byte)value.Length);
            this.Write(value.ToCharArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            this.Write((byte)0xE3);
            this.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
            this.Write(type);
            this.BVarChar(newValue);
            this.BVarChar(oldValue);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); a count of -1 gives none.</summary>
        public void Done(byte token, ushort status, long count)
        {
            this.Write(token);
            this.Write((ushort)(count >= 0 ? status | 0x0010 : status));
            this.Write((ushort)0);
            this.Write(Math.Max(count, 0));
        }

        /// <summary>An error of class 16, which the client raises as a SqlException.</summary>
        public void Error(string message, int number = 50000)
        {
            string server = "SqlServerStandIn";
            this.Write((byte)0xAA);
            this.Write((ushort)(14 + (message.Length + server.Length) * 2));
            this.Write(number);
            this.Write(new byte[] { 1, 16 });
            this.Write((ushort)message.Length);
            this.Write(message.ToCharArray());
            this.BVarChar(server);
            this.Write((byte)0);
            this.Write(1);
        }
    }
}
