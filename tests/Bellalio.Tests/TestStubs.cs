/*
 * Launches the node stub servers kept under the repository's stubs folder on free loopback ports,
 * blocking until each prints its listening line. Start finds the script through RepoRoot.
 * PairAsync completes a pairing on the WhatsApp stub, and StartR2 upserts the cloudflare row so
 * the program's storage client reaches the stub with the same token the stub is started with.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Bellalio.Tests;

/// <summary>
/// Starts the stand-ins of stubs/ with node; each prints a "listening" line once bound.
/// </summary>
internal static class TestStubs
{
    public static int FreePort()
    {
        // Port 0 lets the operating system choose a free port, which is read back before the
        // listener is disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static string RepoRoot()
    {
        // The search climbs from the test binaries toward the filesystem root and throws once no
        // parent is left.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Bellalio.sln")))
            dir = dir.Parent ?? throw new InvalidOperationException("Bellalio.sln not found above " + AppContext.BaseDirectory);
        return dir.FullName;
    }

    public static Process Start(string script, params string[] args)
    {
        // Only the first output line is read; if node exits without output, the empty fallback
        // makes the assertion fail instead of throwing on null.
        var info = new ProcessStartInfo("node") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(RepoRoot(), "stubs", script));
        foreach (var a in args) info.ArgumentList.Add(a);
        var process = Process.Start(info)!;
        Assert.Contains("listening", process.StandardOutput.ReadLine() ?? "");
        return process;
    }

    /// <summary>The phone's scan of the QR that stubs/whatsapp-server shows after POST /start.</summary>
    public static async Task PairAsync(int port, string token)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/test/pair");
        // The stub checks this bearer token, and EnsureSuccessStatusCode throws on any non-2xx
        // answer.
        request.Headers.Authorization = new("Bearer", token);
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    /// <summary>The R2 stand-in serving <paramref name="folder"/>, with the `cloudflare` row pointed at it.</summary>
    public static Process StartR2(string folder)
    {
        var port = FreePort();
        var token = Guid.NewGuid().ToString("N");
        // Row id 1 is inserted or overwritten, so repeated runs reuse it; the port and token
        // written here are the ones passed to the stub below.
        TestDatabase.Scalar(
            """
            INSERT INTO cloudflare (id, Endpoint, tokenValue, accessKeyId, secretAccessKey) VALUES (1, @endpoint, @token, '', NULL)
            ON DUPLICATE KEY UPDATE Endpoint = @endpoint, tokenValue = @token, accessKeyId = '', secretAccessKey = NULL
            """, ("@endpoint", $"http://127.0.0.1:{port}"), ("@token", token));
        return Start("r2-storage.js", folder, port.ToString(), token);
    }
}
