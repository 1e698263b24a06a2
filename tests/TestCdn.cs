/*
 * Builds a temporary game folder from seeded random bytes, so each run serves identical content,
 * and starts CdnServer on it with version "7". The port comes from binding a TcpListener to port 0
 * and releasing it. Dispose stops the server but leaves the temp folders on disk.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

/// <summary>A game folder of three files (one in a subfolder) served by the stand-in CDN on a free port</summary>
class TestCdn : IDisposable
{
    public readonly string Files = Temp(), Url;
    public readonly byte[] A = Bytes(300000, 1), Big = Bytes(6000000, 2);
    readonly CdnServer server;

    public TestCdn()
    {
        Directory.CreateDirectory(Path.Combine(Files, "data"));
        File.WriteAllBytes(Path.Combine(Files, "data", "a.dat"), A);
        File.WriteAllBytes(Path.Combine(Files, "big.bin"), Big);
        File.WriteAllText(Path.Combine(Files, "Launcher.exe"), "launcher");
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        server = new CdnServer(Files, port, "7", "Launcher.exe");
        Url = "http://127.0.0.1:" + port + "/";
    }

    public static string Temp() { return Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N")); }

    static byte[] Bytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    public void Dispose() { server.Stop(); }
}
