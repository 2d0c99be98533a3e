// Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1 that speaks what System.Data.SqlClient
// needs without TLS (pre-login, login, SQL batches, RPC, transactions) and hands the SQL to SQLite,
// one SQLite file per database in a data folder.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Accepts connections on the loopback address, serving each client on its own background task. For
/// each client it reassembles every request from its packets, acts on the packet type (pre-login,
/// login, batch, RPC, transaction or attention) and sends the collected tokens back in 4096-byte
/// packets. A request flagged for reset resets the session before it runs, and an exception while
/// serving ends that connection only. Unlike SQL Server, login checks no user name or password: any
/// login naming an existing database, or none (taken as master), succeeds, and only an unknown
/// database gets error 4060. Transaction-manager requests other than begin, commit and rollback,
/// such as a save point, get a plain DONE and change nothing.
/// </summary>
public sealed class TdsServer : IDisposable
{
    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    public Databases Databases { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    TdsServer(int port, Databases databases)
    {
        Databases = databases;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoop();
    }

    /// <summary>Loads each script into a fresh database named after its file, then listens (port 0: a free one).</summary>
    public static TdsServer Start(int port, string dataFolder, IEnumerable<string> scripts)
    {
        var databases = new Databases(dataFolder);
        foreach (var script in scripts) databases.Load(Path.GetFileNameWithoutExtension(script), File.ReadAllText(script));
        return new TdsServer(port, databases);
    }

    async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        using (var session = new Session(Databases))
        {
            try
            {
                while (true)
                {
                    var (type, status, payload) = ReadMessage(stream);
                    if (type < 0) return;
                    if ((status & 0x18) != 0) session.Reset();
                    var w = new TokenWriter();
                    switch (type)
                    {
                        case 0x12: WritePreLogin(w); break;
                        case 0x10: Login(payload, session, w); break;
                        case 0x01: session.RunBatch(Encoding.Unicode.GetString(payload, SkipHeaders(payload), payload.Length - SkipHeaders(payload)), w); break;
                        case 0x03: session.RunRpc(new Reader(payload, SkipHeaders(payload)), w); break;
                        case 0x0E: Transaction(new Reader(payload, SkipHeaders(payload)), session, w); break;
                        case 0x06: w.Done(0x0020, 0, 0); break;
                        default: return;
                    }
                    Send(stream, w.ToArray());
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                Console.Error.WriteLine("SQL Server stand-in closed a connection: " + e);
            }
        }
    }

    static int SkipHeaders(byte[] payload) => payload.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(payload) : 0;

    static (int Type, int Status, byte[] Payload) ReadMessage(Stream s)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        int type = -1, status;
        do
        {
            if (!ReadExactly(s, header)) return (-1, 0, []);
            type = header[0];
            status = header[1];
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[length - 8];
            if (!ReadExactly(s, body)) return (-1, 0, []);
            payload.Write(body);
        } while ((status & 0x01) == 0);
        return (type, header[1], payload.ToArray());
    }

    static bool ReadExactly(Stream s, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = s.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    const int PacketSize = 4096;

    static void Send(Stream s, byte[] message)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int chunk = Math.Min(PacketSize - 8, message.Length - offset);
            bool last = offset + chunk >= message.Length;
            var packet = new byte[chunk + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = id++;
            Array.Copy(message, offset, packet, 8, chunk);
            s.Write(packet);
            offset += chunk;
        } while (offset < message.Length);
        s.Flush();
    }

    static void WritePreLogin(TokenWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then the terminator and the data.
        byte[][] data = [[16, 0, 0, 0, 0, 0], [0x02], [0x00], [], [0x00]];
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            w.Byte((byte)i);
            w.UInt16BE((ushort)offset);
            w.UInt16BE((ushort)data[i].Length);
            offset += data[i].Length;
        }
        w.Byte(0xFF);
        foreach (var d in data) w.Bytes(d);
    }

    void Login(byte[] p, Session session, TokenWriter w)
    {
        // The database is the 9th offset/length pair of the fixed part.
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(68));
        int length = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(70));
        var database = Encoding.Unicode.GetString(p, offset, length * 2);
        if (database.Length == 0) database = "master";
        if (!Databases.Exists(database))
        {
            w.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            w.Done(0x0002, 0, 0);
            return;
        }
        session.Login(database);
        w.LoginAck();
        w.EnvChange(1, database, "master");
        w.EnvChangeBytes(7, [0x09, 0x04, 0xD0, 0x00, 0x34], []);
        w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        w.Done(0, 0, 0);
    }

    static void Transaction(Reader r, Session session, TokenWriter w)
    {
        int request = r.UInt16();
        var descriptor = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(descriptor, Environment.TickCount64 | 1);
        try
        {
            switch (request)
            {
                case 5:
                    session.Begin();
                    w.EnvChangeBytes(8, descriptor, []);
                    break;
                case 7:
                    session.Commit();
                    w.EnvChangeBytes(9, [], descriptor);
                    break;
                case 8:
                    session.Rollback();
                    w.EnvChangeBytes(10, [], descriptor);
                    break;
            }
            w.Done(0, 0, 0);
        }
        catch (Exception ex)
        {
            w.Error(3902, ex.Message);
            w.Done(0x0002, 0, 0);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}

/// <summary>Reads the little-endian values of a request.</summary>
public sealed class Reader(byte[] data, int position)
{
    public int Position = position;
    public bool End => Position >= data.Length;
    public byte Byte() => data[Position++];
    public int UInt16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return v; }
    public int Int32() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position)); Position += 4; return v; }
    public long Int64() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(Position)); Position += 8; return v; }
    public byte[] Bytes(int n) { var v = data.AsSpan(Position, n).ToArray(); Position += n; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
}

/// <summary>Writes TDS tokens into one answer.</summary>
public sealed class TokenWriter
{
    readonly MemoryStream _m = new();
    public byte[] ToArray() => _m.ToArray();
    public void Byte(byte b) => _m.WriteByte(b);
    public void Bytes(ReadOnlySpan<byte> b) => _m.Write(b);
    public void UInt16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); Bytes(b); }
    public void UInt16BE(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); Bytes(b); }
    public void Int32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); Bytes(b); }
    public void Int64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); Bytes(b); }
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { UInt16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token with a 2-byte length: its body is written by fill.</summary>
    void Sized(byte token, Action<TokenWriter> fill)
    {
        var body = new TokenWriter();
        fill(body);
        var bytes = body.ToArray();
        Byte(token);
        UInt16(bytes.Length);
        Bytes(bytes);
    }

    public void LoginAck() => Sized(0xAD, b =>
    {
        b.Byte(1);
        b.Bytes([0x74, 0x00, 0x00, 0x04]);
        b.BVarChar("Microsoft SQL Server");
        b.Bytes([16, 0, 0, 0]);
    });

    public void EnvChange(byte type, string newValue, string oldValue) => Sized(0xE3, b => { b.Byte(type); b.BVarChar(newValue); b.BVarChar(oldValue); });

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue) => Sized(0xE3, b =>
    {
        b.Byte(type);
        b.Byte((byte)newValue.Length); b.Bytes(newValue);
        b.Byte((byte)oldValue.Length); b.Bytes(oldValue);
    });

    public void Error(int number, string message) => Sized(0xAA, b =>
    {
        b.Int32(number);
        b.Byte(1);
        b.Byte(16);
        b.USVarChar(message);
        b.BVarChar("SqlServerStandIn");
        b.BVarChar("");
        b.Int32(1);
    });

    public void Done(int status, int command, long rows, byte token = 0xFD)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Int64(rows);
    }

    public void ReturnStatus(int value) { Byte(0x79); Int32(value); }
}
