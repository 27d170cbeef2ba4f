// A stand-in for the update server, which can't be had here: it serves one manifest and one installer on
// http://localhost:52101/, the UpdateUrl that src/App.config names.
// Usage: UpdateServer.exe <version> <changelog> <installer file>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace UpdateServer;

static class Program
{
    const string Prefix = "http://localhost:52101/";

    static void Main(string[] args)
    {
        if (args.Length != 3) { Console.Error.WriteLine("Usage: UpdateServer.exe <version> <changelog> <installer file>"); Environment.Exit(2); }
        string installer = Path.GetFullPath(args[2]), name = Path.GetFileName(installer);
        byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { version = args[0], changelog = args[1], url = Prefix + name }));

        using var listener = new HttpListener();
        listener.Prefixes.Add(Prefix);
        listener.Start();
        Console.WriteLine($"Serving v{args[0]} and {name} on {Prefix}update.json");
        while (true)
        {
            var context = listener.GetContext();
            var response = context.Response;
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (path == "/update.json")
                {
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = manifest.Length;
                    response.OutputStream.Write(manifest, 0, manifest.Length);
                }
                else if (path == "/" + name)
                {
                    using var file = File.OpenRead(installer);
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }
                else response.StatusCode = 404;
                Console.WriteLine($"{context.Request.HttpMethod} {path} {response.StatusCode}");
                response.Close();
            }
            catch (Exception ex) { Console.WriteLine($"{path}: {ex.Message}"); response.Abort(); }
        }
    }
}
