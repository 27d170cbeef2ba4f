/*
 * Starts the real agent through its entry point on a UI thread of its own, finds its MainForm, and
 * checks the window, the local server, the autorun registry value and the tray through control
 * texts and private members read by reflection. Every UI action goes through Invoke on the form.
 * Each run ends through the tray's exit item and waits for the thread, so the next run can take
 * port 52100 again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The agent's tests listen on its ports and run its window, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chasovoy.Tests;

/// <summary>Starts the agent as a user does (Program.Main) and drives its window through its controls.</summary>
public class AgentTests
{
    /// <summary>
    /// The autorun switch writes or deletes the value "Chasovoy" under this key in
    /// HKEY_CURRENT_USER.
    /// </summary>
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private static readonly HttpClient Http = new();

    /// <summary>Runs Program.Main on a UI thread of its own, hands its window to the test, then exits through the tray's "Выход".</summary>
    private static void RunApp(Action<MainForm> test)
    {
        // Invoking the assembly's entry point runs Program.Main as a user start would. WinForms
        // needs the STA apartment.
        var ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        MainForm form = null;
        // The loop polls up to 200 times at 50 ms, about 10 s in all, and accepts only a form
        // whose handle exists, since Invoke needs one.
        for (int i = 0; i < 200 && form == null; i++)
        {
            Thread.Sleep(50);
            form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.IsHandleCreated);
        }
        Assert.NotNull(form);
        try { test(form); }
        finally
        {
            // This runs even when an assertion failed, so the agent always exits and frees its
            // port. Join then allows Main up to 10 s to return.
            OnUi(form, () => TrayItem(form, "Выход").PerformClick());
            Assert.True(ui.Join(10000));
        }
    }

    /// <summary>
    /// Control.Invoke runs the action synchronously on the UI thread and rethrows its exceptions
    /// here, so assertion failures reach xUnit.
    /// </summary>
    private static void OnUi(Control form, Action action) => form.Invoke(action);

    /// <summary>
    /// Depth-first over all descendants: each control comes before its own children, and the form
    /// itself is not included.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private static Control Find(Control form, string text) => All(form).First(c => c.Text == text);

    /// <summary>
    /// The protected OnClick raises Click as a user click would, which also works for panels and
    /// labels that have no PerformClick.
    /// </summary>
    private static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    private static ToolStripItem TrayItem(MainForm form, string text) =>
        Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);

    [Fact]
    public void StartShowsStatusDeviceFingerprintAndControls()
    {
        var device = HardwareFingerprint.Collect();
        RunApp(form => OnUi(form, () =>
        {
            var texts = All(form).Select(c => c.Text).ToList();
            Assert.True(form.Visible);
            Assert.Contains("Защита активирована.", texts);
            Assert.Contains(Environment.MachineName, texts);
            Assert.Contains(Environment.UserName, texts);
            Assert.Contains("52100", texts);
            // The masked form is the first 8 hex characters, 16 bullets, then characters 56 to 63,
            // which gives 32 characters in all.
            Assert.Contains(device.Fingerprint.Substring(0, 8) + new string('•', 16) + device.Fingerprint.Substring(56), texts);
            Assert.Contains("ОБНОВЛЕНИЯ", texts);
            Assert.Contains("Автозагрузка", texts);
            Assert.Contains("Свернуть", texts);
            Assert.Contains("v1.1.0  •  ИАС ВУС-Контроль", texts);
        }));
    }

    [Fact]
    public void FingerprintIsAStableLowercaseSha256OfThisDevice()
    {
        var first = HardwareFingerprint.Collect();
        var second = HardwareFingerprint.Collect();
        Assert.Matches("^[0-9a-f]{64}$", first.Fingerprint);
        Assert.Equal(first.Fingerprint, second.Fingerprint);
        Assert.Equal(Environment.MachineName, first.PcName);
        Assert.Equal(Environment.UserName, first.OsUser);
        Assert.False(string.IsNullOrEmpty(first.OsVersion));
    }

    [Fact]
    public void ServerAnswersSignedFingerprintPreflightAndErrors()
    {
        // HmacSecret is a private const, so its literal is read with GetRawConstantValue and not
        // from an instance.
        string secret = (string)typeof(MainForm).GetField("HmacSecret", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        // The requests run on the test thread, outside OnUi, so the blocking Result calls leave
        // the UI thread free.
        RunApp(_ =>
        {
            var get = new HttpRequestMessage(HttpMethod.Get, "http://localhost:52100/fingerprint?nonce=abc");
            get.Headers.Add("Origin", "https://access.example");
            var answer = Http.SendAsync(get).Result;
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Equal("application/json; charset=utf-8", answer.Content.Headers.ContentType.ToString());
            Assert.Equal("https://access.example", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
            var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer.Content.ReadAsStringAsync().Result);
            Assert.Equal(HardwareFingerprint.Collect().Fingerprint, body["fingerprint"]);
            Assert.Equal("abc", body["nonce"]);
            Assert.Equal(Environment.MachineName, body["pcName"]);
            Assert.InRange(Convert.ToInt64(body["timestamp"]), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            // The signature is recomputed independently with the same key, message layout and
            // lowercase hex.
            var expected = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{body["fingerprint"]}:abc:{body["timestamp"]}"))).Replace("-", "").ToLowerInvariant();
            Assert.Equal(expected, body["signature"]);

            var preflight = new HttpRequestMessage(HttpMethod.Options, "http://localhost:52100/fingerprint");
            preflight.Headers.Add("Access-Control-Request-Private-Network", "true");
            var allowed = Http.SendAsync(preflight).Result;
            Assert.Equal(HttpStatusCode.NoContent, allowed.StatusCode);
            // The preflight sends no Origin, so the fallback "*" is expected.
            Assert.Equal("*", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("true", allowed.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
            Assert.Equal("GET, OPTIONS", allowed.Headers.GetValues("Access-Control-Allow-Methods").Single());

            Assert.Equal(HttpStatusCode.BadRequest, Http.GetAsync("http://localhost:52100/fingerprint").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Http.GetAsync("http://localhost:52100/other").Result.StatusCode);
        });
    }

    [Fact]
    public void TakenPortTurnsTheStatusRed()
    {
        // Holding 52100 first makes LocalServer.Start throw, and the window must show the error
        // text and the dark red panel.
        var other = new TcpListener(IPAddress.Loopback, 52100);
        other.Start();
        try
        {
            RunApp(form => OnUi(form, () =>
            {
                Assert.StartsWith("Ошибка: ", All(form).Single(c => c.Text.StartsWith("Ошибка")).Text);
                Assert.Equal(System.Drawing.Color.FromArgb(60, 20, 20), Field<Panel>(form, "_statusPanel").BackColor);
            }));
        }
        finally { other.Stop(); }
    }

    [Fact]
    public void AutorunSwitchWritesAndDeletesTheRunValue()
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        // Passing false makes a missing value no error, so the test starts with autorun off.
        run.DeleteValue("Chasovoy", false);
        try
        {
            RunApp(form => OnUi(form, () => Click(Find(form, "Автозагрузка"))));
            // The stored value is the quoted path of the running executable.
            Assert.Equal($"\"{Application.ExecutablePath}\"", Registry.CurrentUser.OpenSubKey(RunKey).GetValue("Chasovoy"));

            // A new start reads the switch as on, so the next click turns it off.
            RunApp(form => OnUi(form, () => Click(Field<Panel>(form, "_toggleTrack"))));
            Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey).GetValue("Chasovoy"));
        }
        finally { run.DeleteValue("Chasovoy", false); }
    }

    [Fact]
    public void TrayHidesShowsAndExitFreesThePort()
    {
        RunApp(form => OnUi(form, () =>
        {
            Click(Find(form, "Свернуть"));
            Assert.False(form.Visible);
            TrayItem(form, "Открыть").PerformClick();
            Assert.True(form.Visible);
            // Closing the window only hides it. The form stays alive, so RunApp can still exit
            // through the tray.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
        }));
        // Binding the port again succeeds only if the exit released it.
        var port = new TcpListener(IPAddress.Loopback, 52100);
        port.Start();
        port.Stop();
    }
}
