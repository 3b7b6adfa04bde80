// A stand-in for a local SQL Server named instance, not SQL Server. It answers the SQL Browser's
// instance lookup on UDP 1434 with its TCP port, and on that port the TDS login and nothing past it:
// sa with the password it was started with is logged in, anyone else gets "Login failed" (18456).
// Run: dotnet run stubs/SqlServer.cs -- <instance> <sa password> [tcp port]
using System.Net;
using System.Net.Sockets;
using System.Text;

string instance = args[0], saPassword = args[1];
var listener = new TcpListener(IPAddress.Any, args.Length > 2 ? int.Parse(args[2]) : 0);
listener.Start();
int port = ((IPEndPoint)listener.LocalEndpoint).Port;
var browser = new UdpClient(1434);
new Thread(Browse) { IsBackground = true }.Start();
Console.WriteLine($"{instance} listening on TCP {port}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

// SQL Browser: 0x04 and an instance name asks for its port; other names get no answer, as from a real one.
void Browse()
{
    while (true)
    {
        IPEndPoint? from = null;
        // The 0x02 and 0x03 broadcasts get no answer here, unlike the SQL Browser, which lists its
        // instances for them.
        if (browser.Receive(ref from) is not [4, .. var name]
            || !Encoding.ASCII.GetString(name).TrimEnd('\0').Equals(instance, StringComparison.OrdinalIgnoreCase))
            continue;
        byte[] text = Encoding.ASCII.GetBytes(
            $"ServerName;{Dns.GetHostName()};InstanceName;{instance};IsClustered;No;Version;16.0.1000.6;tcp;{port};;");
        browser.Send([5, (byte)text.Length, (byte)(text.Length >> 8), .. text], from);
    }
}

// One TDS connection: PRELOGIN, then LOGIN7; a client that hangs up ends it.
void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (ReadMessage(stream) is (byte type, byte[] body))
        {
            // Other messages, SQL batches too, are read and get no reply, so the client waits; SQL
            // Server answers them.
            if (type == 0x12)
                // Option table, then VERSION 16.0 and ENCRYPTION 0x02: not supported, so no TLS follows.
                Send(stream, [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
            else if (type == 0x10)
                Send(stream, Login(body));
        }
    }
    catch (IOException)
    {
    }
}

// A message is packets of an 8-byte header and a body, until the status' end-of-message bit.
(byte, byte[])? ReadMessage(Stream stream)
{
    var body = new MemoryStream();
    byte[] header = new byte[8];
    do
    {
        if (stream.ReadAtLeast(header, 8, false) < 8)
            return null;
        byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(part);
        body.Write(part);
    }
    while ((header[1] & 1) == 0);
    return (header[0], body.ToArray());
}

void Send(Stream stream, byte[] body)
{
    int length = body.Length + 8;
    stream.Write([4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0, .. body]);
}

// LOGIN7: sa with the right password gets LOGINACK, anyone else ERROR; DONE follows either.
byte[] Login(byte[] body)
{
    string user = Text(body, 40, false);
    var reply = new MemoryStream();
    var writer = new BinaryWriter(reply);
    bool loggedIn = user == "sa" && Text(body, 44, true) == saPassword;
    if (loggedIn)
    {
        byte[] program = Encoding.Unicode.GetBytes("SqlServer stand-in");
        writer.Write((byte)0xAD);
        writer.Write((ushort)(10 + program.Length));
        // Interface 1, TDS 7.4, the program's name and version.
        writer.Write([1, 0x74, 0, 0, 4, (byte)(program.Length / 2), .. program, 16, 0, 0, 0]);
    }
    else
    {
        byte[] message = Encoding.Unicode.GetBytes($"Login failed for user '{user}'.");
        writer.Write((byte)0xAA);
        writer.Write((ushort)(14 + message.Length));
        writer.Write(18456);
        // State 1, class 14, the message, empty server and procedure names, line 0.
        writer.Write([1, 14, (byte)(message.Length / 2), (byte)(message.Length >> 9), .. message, 0, 0, 0, 0, 0, 0]);
    }
    writer.Write((byte)0xFD);
    writer.Write((ushort)(loggedIn ? 0 : 2));
    writer.Write((ushort)0);
    writer.Write(0L);
    return reply.ToArray();
}

// A UTF-16 field of LOGIN7 found by its offset and character count at the given place; the password is scrambled.
string Text(byte[] body, int at, bool scrambled)
{
    int offset = BitConverter.ToUInt16(body, at);
    byte[] text = body[offset..(offset + 2 * BitConverter.ToUInt16(body, at + 2))];
    for (int i = 0; scrambled && i < text.Length; i++)
    {
        int b = text[i] ^ 0xA5;
        text[i] = (byte)(b << 4 | b >> 4);
    }
    return Encoding.Unicode.GetString(text);
}
