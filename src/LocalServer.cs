/*
 * Serves a local HTTP endpoint. Start opens the listener and leaves a background loop that takes
 * requests one at a time and answers each through Handle. OPTIONS gets the preflight headers and
 * 204, GET /fingerprint with a nonce gets the signed device record as JSON, a missing nonce gets
 * 400, and anything else gets 404. Each answer is reported through OnLog and then closed, and
 * Dispose ends the loop by closing the listener.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Chasovoy;

/// <summary>
/// Answers the access-control web page on http://localhost:52100/ with the device's fingerprint, signed
/// with HMAC-SHA256 over "fingerprint:nonce:timestamp", and answers the CORS and private-network
/// preflight that Chrome 104+ sends before it calls a local address.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private const string Prefix = "http://localhost:52100/";

    private readonly string _hmacSecret;
    private readonly HttpListener _listener = new();

    public event Action<string> OnLog;

    public LocalServer(string hmacSecret)
    {
        _hmacSecret = hmacSecret;
        _listener.Prefixes.Add(Prefix);
    }

    /// <summary>Starts listening; throws when the port is taken.</summary>
    public void Start()
    {
        _listener.Start();
        Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending wait throw while IsListening is false, which
            // ends the loop; a listener error while still listening only skips to the next
            // request.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            // A failure inside Handle aborts that one connection rather than leaving the client
            // waiting, and the loop goes on.
            try { Handle(context); }
            catch (Exception) { context.Response.Abort(); }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        // This is set before branching so that 400 and 404 answers carry it too. A request with no
        // Origin header, such as a bare preflight, gets "*".
        response.AddHeader("Access-Control-Allow-Origin", request.Headers["Origin"] ?? "*");

        if (request.HttpMethod == "OPTIONS")
        {
            response.AddHeader("Access-Control-Allow-Methods", "GET, OPTIONS");
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
            response.AddHeader("Access-Control-Allow-Private-Network", "true");
            response.StatusCode = 204;
        }
        else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/fingerprint")
        {
            string nonce = request.QueryString["nonce"];
            if (string.IsNullOrEmpty(nonce))
                WriteJson(response, 400, new { error = "nonce is required" });
            else
                WriteJson(response, 200, SignedFingerprint(nonce));
        }
        else
        {
            WriteJson(response, 404, new { error = "not found" });
        }

        // This runs on the loop's pool thread, not the UI thread, and logs a line such as "GET
        // /fingerprint 200".
        OnLog?.Invoke($"{request.HttpMethod} {request.Url.AbsolutePath} {response.StatusCode}");
        response.Close();
    }

    private object SignedFingerprint(string nonce)
    {
        // The device is read again on each request, not once at start.
        var device = HardwareFingerprint.Collect();
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_hmacSecret));
        // For nonce abc at Unix second 1000 the signed text is "<fingerprint>:abc:1000"; the page
        // can recompute it with the same secret and compare lowercase hex.
        string signature = HardwareFingerprint.ToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{device.Fingerprint}:{nonce}:{timestamp}")));
        return new
        {
            pcName = device.PcName,
            osUser = device.OsUser,
            osVersion = device.OsVersion,
            fingerprint = device.Fingerprint,
            nonce,
            timestamp,
            signature
        };
    }

    private static void WriteJson(HttpListenerResponse response, int status, object body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        // This is the UTF-8 byte count, not the string length, because Cyrillic characters take
        // two bytes. The status and headers are all set before the body is written.
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Stops listening and frees the port.</summary>
    public void Dispose() => _listener.Close();
}
