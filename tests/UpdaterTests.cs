/*
 * Each test briefly runs a listener of its own on port 52101 that returns fixed bytes per path,
 * then calls AutoUpdater against it. The tests cover the version comparison, the download's
 * progress and bytes, and failures with no server and with a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Chasovoy.Tests;

/// <summary>AutoUpdater as MainForm calls it, against an update server of the test's own on the UpdateUrl of App.config.</summary>
public class UpdaterTests
{
    /// <summary>Serves each path's bytes on http://localhost:52101/ while the test runs.</summary>
    private static async Task Serve(Dictionary<string, byte[]> files, Func<Task> test)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:52101/");
        listener.Start();
        // Disposing the listener when Serve returns ends this loop. Unknown paths get 404 with no
        // body.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                bool found = files.TryGetValue(context.Request.Url.AbsolutePath, out var bytes);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) { context.Response.ContentLength64 = bytes.Length; context.Response.OutputStream.Write(bytes, 0, bytes.Length); }
                context.Response.Close();
            }
        });
        await test();
    }

    /// <summary>
    /// The braces are doubled because of the interpolation; the manifest's url points back at this
    /// test server.
    /// </summary>
    private static byte[] Manifest(string version) =>
        Encoding.UTF8.GetBytes($"{{\"version\": \"{version}\", \"changelog\": \"Исправления\", \"url\": \"http://localhost:52101/ChasovoySetup.exe\"}}");

    [Fact]
    public async Task OffersOnlyANewerVersion()
    {
        await Serve(new() { ["/update.json"] = Manifest("1.2.0") }, async () =>
        {
            var info = await AutoUpdater.CheckForUpdate();
            Assert.Equal("1.2.0", info.version);
            Assert.Equal("Исправления", info.changelog);
            Assert.Equal("http://localhost:52101/ChasovoySetup.exe", info.url);
        });
        // "1.1.0" parses with no revision part, which compares below any four-part assembly
        // version 1.1.0.x, so an equal version is never offered.
        await Serve(new() { ["/update.json"] = Manifest("1.1.0") }, async () => Assert.Null(await AutoUpdater.CheckForUpdate()));
    }

    [Fact]
    public async Task DownloadReportsProgressLeavesTheBytesAndStartsTheInstaller()
    {
        // The test assembly stands for the installer: Mono starts it, and it exits at once, having no entry point.
        byte[] installer = File.ReadAllBytes(typeof(UpdaterTests).Assembly.Location);
        string target = Path.Combine(Path.GetTempPath(), "ChasovoySetup.exe");
        // Deleting the file first lets the byte comparison prove that this download wrote it.
        File.Delete(target);
        var percents = new List<int>();
        await Serve(new() { ["/ChasovoySetup.exe"] = installer }, async () =>
            Assert.True(await AutoUpdater.DownloadAndInstall(new UpdateInfo { url = "http://localhost:52101/ChasovoySetup.exe" }, percents.Add)));
        // Content-Length is known here, so the percents end at 100 and, being reported only on
        // change, never go down.
        Assert.Equal(100, percents.Last());
        Assert.Equal(percents.OrderBy(p => p), percents);
        Assert.Equal(installer, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task FailedDownloadReturnsFalse()
    {
        // With no server on 52101 the connection fails, and the call gives false.
        Assert.False(await AutoUpdater.DownloadAndInstall(new UpdateInfo { url = "http://localhost:52101/ChasovoySetup.exe" }, _ => { }));
        // Here the server answers 404, so EnsureSuccessStatusCode throws and the call again gives
        // false.
        await Serve(new(), async () =>
            Assert.False(await AutoUpdater.DownloadAndInstall(new UpdateInfo { url = "http://localhost:52101/ChasovoySetup.exe" }, _ => { })));
    }
}
