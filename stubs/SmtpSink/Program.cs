// Stand-in for a real mail server in local runs and tests: an SMTP sink (on the SmtpServer package) that
// listens on 127.0.0.1:<port> without TLS, accepts AUTH PLAIN/LOGIN with any credentials and any sender
// or recipient, and writes each message's raw bytes as a .eml file into <folder>.
// Usage: dotnet SmtpSink.dll <port> <folder>
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

if (args.Length != 2 || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("usage: SmtpSink <port> <folder>");
    return 2;
}

var folder = Path.GetFullPath(args[1]);
Directory.CreateDirectory(folder);

var options = new SmtpServerOptionsBuilder()
    .ServerName("localhost")
    .Endpoint(e => e
        .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
        .IsSecure(false)
        .AllowUnsecureAuthentication(true)
        .AuthenticationRequired(false))
    .Build();

var services = new ServiceProvider();
services.Add(new DelegatingUserAuthenticator((_, _) => true));
services.Add(new EmlFileStore(folder));

using var stop = new CancellationTokenSource();
// Ctrl+C and SIGTERM stop the server; Main then returns normally.
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
void Stop(PosixSignalContext signal)
{
    signal.Cancel = true;
    ThreadPool.QueueUserWorkItem(_ => stop.Cancel());
}

var server = new SmtpServer.SmtpServer(options, services);
var running = server.StartAsync(stop.Token);

// Announce only once the port answers (or the server has failed).
for (var i = 0; i < 100 && !running.IsCompleted; i++)
{
    try
    {
        using var probe = new TcpClient();
        await probe.ConnectAsync(IPAddress.Loopback, port);
        break;
    }
    catch (SocketException)
    {
        await Task.Delay(100);
    }
}
if (!running.IsCompleted)
    Console.WriteLine($"SmtpSink listening on 127.0.0.1:{port}, writing messages to {folder}");

try
{
    await running;
}
catch (OperationCanceledException)
{
}
return 0;

/// <summary>Writes each message's raw bytes to a unique, time-sortable .eml file.</summary>
sealed class EmlFileStore(string folder) : MessageStore
{
    private static long _sequence;

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var sequence = Interlocked.Increment(ref _sequence);
        var name = $"{DateTime.UtcNow:yyyyMMdd'T'HHmmssfffffff'Z'}-{Environment.ProcessId}-{sequence:D6}";
        var temp = Path.Combine(folder, name + ".tmp");

        await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
        {
            foreach (var segment in buffer)
                await file.WriteAsync(segment, cancellationToken);
        }
        // Renamed when complete, so a reader never sees half a message.
        File.Move(temp, Path.Combine(folder, name + ".eml"));
        return SmtpResponse.Ok;
    }
}
