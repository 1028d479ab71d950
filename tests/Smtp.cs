/*
 * Runs a local SMTP server as a child process so that mail sent by the app can be read back from
 * disk. The constructor starts it on a free port and waits until it accepts connections. Configure
 * points the app's email settings at it, Messages reads what arrived, and Dispose kills the
 * process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace torveDex.Tests;

/// <summary>A python3-aiosmtpd server on 127.0.0.1 that keeps what it receives in a maildir.</summary>
internal sealed class Smtp : IDisposable
{
    private readonly Process _server;
    public string Maildir { get; } = Directory.CreateTempSubdirectory("maildir-").FullName;
    public int Port { get; } = FreePort();

    public Smtp()
    {
        // Only the unique name of the temporary folder is kept. The folder itself is removed
        // before the server starts, and Messages copes with its "new" subfolder being absent.
        Directory.Delete(Maildir);
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {Maildir}") { UseShellExecute = false });
        // Up to 100 connection attempts 100 ms apart, about 10 seconds, before giving up.
        for (int i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("aiosmtpd did not start");
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read and then released so the server
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Each received message as its raw text.</summary>
    public List<string> Messages() => Directory.Exists(Path.Combine(Maildir, "new"))
        ? Directory.GetFiles(Path.Combine(Maildir, "new")).Select(File.ReadAllText).ToList() : new List<string>();

    public void Configure(Settings settings)
    {
        // Plain SMTP on loopback at the server's port, with SSL off.
        settings.Email = new Settings.EmailObject { SMTPServer = "127.0.0.1", SMTPPort = Port.ToString(), useSSL = false, FromName = "solvoRia", FromEmail = "solvoria@school.local" };
    }

    public void Dispose()
    {
        // Kill, then wait, so the process has exited before the test ends.
        _server.Kill();
        _server.WaitForExit();
    }
}
