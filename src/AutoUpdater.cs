using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Chasovoy;

/// <summary>The update manifest; the names are the manifest's JSON keys.</summary>
public sealed class UpdateInfo
{
    public string version { get; set; }
    public string changelog { get; set; }
    public string url { get; set; }
}

/// <summary>
/// Asks the update server named by UpdateUrl in App.config for its manifest, and downloads and starts
/// the installer of a newer version.
/// </summary>
public static class AutoUpdater
{
    private static readonly HttpClient Http = new();

    /// <summary>The manifest when its version is above the program's own, else null.</summary>
    public static async Task<UpdateInfo> CheckForUpdate()
    {
        string json = await Http.GetStringAsync(ConfigurationManager.AppSettings["UpdateUrl"]);
        var info = new JavaScriptSerializer().Deserialize<UpdateInfo>(json);
        return new Version(info.version) > typeof(AutoUpdater).Assembly.GetName().Version ? info : null;
    }

    /// <summary>
    /// Downloads the installer into the temp folder, reporting whole percents, and starts it. Any
    /// failure returns false.
    /// </summary>
    public static async Task<bool> DownloadAndInstall(UpdateInfo info, Action<int> progress)
    {
        try
        {
            var address = new Uri(info.url);
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(address.LocalPath));
            using (var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? -1, received = 0;
                int shown = -1;
                using var source = await response.Content.ReadAsStreamAsync();
                using var target = File.Create(path);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read);
                    received += read;
                    int percent = total > 0 ? (int)(received * 100 / total) : 0;
                    if (percent != shown) progress(shown = percent);
                }
                if (total >= 0 && received != total) return false;
            }
            Process.Start(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
