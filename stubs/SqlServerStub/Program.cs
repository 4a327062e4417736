// A stand-in for SQL Server that only answers the login. It speaks as much TDS as a client needs to
// log in (PRELOGIN with no encryption, LOGIN7) and accepts one user, password and database, given on
// its command line; it runs no SQL. Start: SqlServerStub <user> <password> <database> [port]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = Start(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 1433);
            Console.WriteLine($"Listening on {listener.LocalEndpoint}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 and serves each connection on its own until the listener is stopped.
        /// </summary>
        public static TcpListener Start(string user, string password, string database, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, user, password, database));
                }
            });
            return listener;
        }

        static void Serve(TcpClient client, string user, string password, string database)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    // PRELOGIN: VERSION 16.0 and ENCRYPTION = ENCRYPT_NOT_SUP, so that no TLS follows.
                    ReadMessage(stream);
                    Send(stream, new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                                              16, 0, 0, 0, 0, 0, 2 });

                    byte[] login = ReadMessage(stream);
                    string loginUser = LoginString(login, 40, false);
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(reply);
                    if (loginUser == user && LoginString(login, 44, true) == password && LoginString(login, 68, false) == database)
                    {
                        Token(writer, 0xE3, w => { w.Write((byte)1); BVarChar(w, database); BVarChar(w, ""); });
                        Token(writer, 0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 });
                                                   BVarChar(w, "SqlServerStub"); w.Write(new byte[] { 16, 0, 0, 0 }); });
                        Done(writer, 0);
                    }
                    else
                    {
                        string message = $"Login failed for user '{loginUser}'.";
                        Token(writer, 0xAA, w => { w.Write(18456); w.Write((byte)1); w.Write((byte)14);
                                                   w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
                                                   BVarChar(w, "SqlServerStub"); BVarChar(w, ""); w.Write(1); });
                        Done(writer, 2);
                    }
                    Send(stream, reply.ToArray());
                    while (ReadMessage(stream) != null) { }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message; null when the
        /// client has closed the connection.
        /// </summary>
        static byte[] ReadMessage(Stream stream)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] body)
        {
            int length = body.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            stream.Write(body);
        }

        /// <summary>
        /// A LOGIN7 string: its offset and length in characters stand at the given place. The
        /// password is scrambled: each byte XORed with 0xA5, then its nibbles swapped, undoes it.
        /// </summary>
        static string LoginString(byte[] login, int place, bool scrambled)
        {
            byte[] text = new byte[BitConverter.ToUInt16(login, place + 2) * 2];
            Array.Copy(login, BitConverter.ToUInt16(login, place), text, 0, text.Length);
            if (scrambled)
                for (int i = 0; i < text.Length; i++)
                {
                    int b = text[i] ^ 0xA5;
                    text[i] = (byte)(b << 4 | b >> 4);
                }
            return Encoding.Unicode.GetString(text);
        }

        static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> write)
        {
            MemoryStream data = new MemoryStream();
            write(new BinaryWriter(data));
            writer.Write(token);
            writer.Write((ushort)data.Length);
            writer.Write(data.ToArray());
        }

        static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter writer, ushort status)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(0L);
        }
    }
}
