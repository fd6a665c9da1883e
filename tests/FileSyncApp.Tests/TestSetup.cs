/*
 * Test helpers: a temporary folder for the program's own files, free loopback ports, and a small
 * HTTP stand-in on loopback for the vendor's servers (the licence server, which here always
 * refuses, and the update feed), which can't be reached from here.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace FileSyncApp.Tests;

internal static class TestSetup
{
    /// <summary>The program's own folder (settings, rclone config, bisync listings) goes to a temporary folder.</summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir());

    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fsa-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Answers every request on loopback with the given status and body, and keeps the bodies it got.</summary>
    public static (HttpListener Listener, string Url, List<string> Received) Serve(int status, string body)
    {
        string url = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var received = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                using (var reader = new StreamReader(ctx.Request.InputStream)) received.Add(await reader.ReadToEndAsync());
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        return (listener, url, received);
    }
}
