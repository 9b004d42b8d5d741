// EventReceiver: a STAND-IN for a SIEM or webhook server, for trying AppProfileSafe's event
// pipeline on a machine without one. It is not part of the product.
// Listens on 127.0.0.1 only:
//   HTTP POST (webhook, SIEM HttpPost)   on the HTTP port   (default 8088), answers 200 OK
//   syslog over UDP and TCP (SIEM Syslog) on the syslog port (default 5514)
// and prints every message it receives.
// Usage: dotnet run --project stubs/EventReceiver [-- <httpPort> <syslogPort>]

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

var httpPort = args.Length > 0 ? int.Parse(args[0]) : 8088;
var syslogPort = args.Length > 1 ? int.Parse(args[1]) : 5514;
var consoleLock = new object();

void Print(string source, string text)
{
    lock (consoleLock)
    {
        Console.WriteLine($"--- {DateTime.Now:HH:mm:ss} {source}");
        Console.WriteLine(text);
    }
}

var http = new TcpListener(IPAddress.Loopback, httpPort);
var syslogTcp = new TcpListener(IPAddress.Loopback, syslogPort);
var syslogUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, syslogPort));
http.Start();
syslogTcp.Start();

Console.WriteLine("EventReceiver - stand-in SIEM/webhook endpoint (Ctrl+C to stop)");
Console.WriteLine($"  HTTP POST   http://127.0.0.1:{httpPort}/");
Console.WriteLine($"  syslog UDP  127.0.0.1:{syslogPort}");
Console.WriteLine($"  syslog TCP  127.0.0.1:{syslogPort}");

_ = Task.Run(async () =>
{
    while (true)
    {
        var datagram = await syslogUdp.ReceiveAsync();
        Print($"syslog UDP from {datagram.RemoteEndPoint}", Encoding.UTF8.GetString(datagram.Buffer));
    }
});

_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await syslogTcp.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
            {
                // Newline-framed messages; one connection may carry several.
                string? line;
                while ((line = await reader.ReadLineAsync()) is not null)
                {
                    if (line.Length > 0)
                        Print("syslog TCP", line);
                }
            }
        });
    }
});

while (true)
{
    var client = await http.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            try
            {
                await HandleHttpAsync(client);
            }
            catch (Exception ex)
            {
                Print("HTTP error", ex.Message);
            }
        }
    });
}

async Task HandleHttpAsync(TcpClient client)
{
    var stream = client.GetStream();

    // Header bytes up to the blank line, one byte at a time so the body stays in the stream.
    var head = new List<byte>();
    var one = new byte[1];
    while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
    {
        if (await stream.ReadAsync(one) == 0)
            return;
        head.Add(one[0]);
    }

    var lines = Encoding.ASCII.GetString(head.ToArray()).TrimEnd().Split("\r\n");
    var length = 0;
    foreach (var line in lines.Skip(1))
    {
        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            length = int.Parse(line["Content-Length:".Length..].Trim());
    }

    var body = new byte[length];
    await stream.ReadExactlyAsync(body);
    var text = Encoding.UTF8.GetString(body);
    try
    {
        using var json = JsonDocument.Parse(text);
        text = JsonSerializer.Serialize(json.RootElement, new JsonSerializerOptions { WriteIndented = true });
    }
    catch (JsonException)
    {
        // Not JSON: printed as received.
    }

    Print($"HTTP {lines[0]}", string.Join(Environment.NewLine, lines.Skip(1).Select(l => "  " + l)) + Environment.NewLine + text);
    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
}
