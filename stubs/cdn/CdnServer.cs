// Stand-in for the game's CDN, which can't be had here: serves one folder of game files over
// HTTP on 127.0.0.1, answers Range requests, and serves manifest.json made from the folder's
// files when it starts (each file's relative path with '/', its size and SHA-256).
//   cdn.exe <folder> <port> [<version> [<launcher>]]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class CdnServer
{
    readonly HttpListener listener = new HttpListener();
    readonly string folder;
    readonly byte[] manifest;

    public CdnServer(string folder, int port, string version, string launcher)
    {
        this.folder = Path.GetFullPath(folder);
        var files = new List<Dictionary<string, object>>();
        foreach (var path in Directory.GetFiles(this.folder, "*", SearchOption.AllDirectories))
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                files.Add(new Dictionary<string, object> {
                    { "Path", path.Substring(this.folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                    { "Size", fs.Length },
                    { "Hash", BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "") } });
            }
        }
        manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
            { "Version", version }, { "Launcher", launcher }, { "Files", files } }));
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop() { listener.Close(); }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); }
            catch { return; }
            ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
        }
    }

    void Answer(HttpListenerContext c)
    {
        try
        {
            var name = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
            var path = Path.GetFullPath(Path.Combine(folder, name));
            byte[] data;
            if (name == "manifest.json") { data = manifest; }
            else if (path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path)) { data = File.ReadAllBytes(path); }
            else { c.Response.StatusCode = 404; c.Response.Close(); return; }
            long from = 0;
            var range = c.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-") && long.TryParse(range.Substring(6, range.Length - 7), out from) && from < data.Length)
            {
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
            }
            else { from = 0; }
            c.Response.ContentLength64 = data.Length - from;
            c.Response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
            c.Response.Close();
        }
        catch { c.Response.Abort(); }
    }

    static void Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("cdn.exe <folder> <port> [<version> [<launcher>]]"); Environment.Exit(2); }
        new CdnServer(args[0], int.Parse(args[1]), args.Length > 2 ? args[2] : "1", args.Length > 3 ? args[3] : "Launcher.exe");
        Console.WriteLine("CDN stand-in: " + args[0] + " on http://127.0.0.1:" + args[1] + "/");
        Thread.Sleep(Timeout.Infinite);
    }
}
