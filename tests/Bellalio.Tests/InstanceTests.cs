/*
 * Installs, runs and talks to an instance the way the program does. InstallService copies the Node
 * server from stubs/whatsapp-server under the fixed instance root, NodeRunner starts and stops it,
 * and ServerApiService checks health, identity, session, pairing and sends. The services are built
 * once per test and share one ConfigRepository, RuntimeStateStore, ManagedProcessStore and
 * InstanceAuthorizationService, so the test can inspect what the install recorded. The current
 * directory is moved to a temporary folder first, which is why the collection disables parallel
 * runs. InstanceRuleTests checks the validator, runtime-state, access-key and port rules on their
 * own.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Bellalio.Models;
using Bellalio.Services;
using Xunit;

namespace Bellalio.Tests;

/// <summary>
/// InstallService, DetectionService and InstanceAuthorizationService use the fixed root
/// "C:\Bellalio\Instancias", which on Linux is a folder of that name under the current directory:
/// these tests point the current directory at a temporary folder, so they run alone.
/// </summary>
[CollectionDefinition("instances-root", DisableParallelization = true)]
public sealed class InstancesRootCollection;

/// <summary>
/// An instance as the program joins it: InstallService copies the stand-in NodeTemplate
/// (stubs/whatsapp-server) into the instance root, NodeRunner runs it, ServerApiService talks to it.
/// </summary>
[Collection("instances-root")]
public sealed class InstanceTests : IAsyncLifetime
{
    /// <summary>
    /// Saved so DisposeAsync can restore the directory for tests that run afterwards.
    /// </summary>
    private readonly string _previousDirectory = Environment.CurrentDirectory;
    /// <summary>
    /// Serves as the current directory, under which the fixed instance root resolves on Linux.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("bellalio-inst-").FullName;
    /// <summary>
    /// The install registers the processes it starts here; DisposeAsync stops whatever is still
    /// registered.
    /// </summary>
    private readonly ManagedProcessStore _processes = new();
    private readonly RuntimeStateStore _runtime = new();
    private readonly ConfigRepository _configs = new();
    private NodeRunner _runner = null!;
    private InstanceAuthorizationService _authorization = null!;
    private InstallService _install = null!;

    public async Task InitializeAsync()
    {
        // Must run before any service resolves the instance root, since that path is relative to
        // the current directory.
        Directory.SetCurrentDirectory(_root);
        var account = await TestAccounts.CreateAsync();
        var ownership = new InstanceOwnershipService();
        _authorization = new InstanceAuthorizationService(account.Service, new InstanceAccessKeyService(account.Service), ownership);
        _runner = new NodeRunner(_runtime);
        // The install shares _configs, _runner, _runtime, _processes and _authorization with the
        // test, so the test can stop, restart and check the instance through the same objects.
        _install = new InstallService(_configs, new FirewallService(), new ProcessRunner(),
            new DetectionService(_configs, _authorization), new InstallationValidator(), new NodeDetectionService(),
            _runner, _runtime, new InstanceIdentityStore(ownership), _processes, _authorization);
    }

    public async Task DisposeAsync()
    {
        // Running processes are stopped before the folder is deleted, and the directory is
        // restored before the deletion.
        await _processes.StopAllAsync();
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Each config gets a random eight-character name suffix, a 64-character token and a loopback
    /// bind.
    /// </summary>
    private static ServerConfig NewConfig(int port) => new()
    {
        Name = "inst-" + Guid.NewGuid().ToString("N")[..8],
        Port = port,
        BindAddress = "127.0.0.1",
        AuthToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")
    };

    [Fact]
    public async Task Installed_instance_runs_under_NodeRunner_and_answers_ServerApiService()
    {
        // The port comes from FindAvailablePort. The installed instance is running and authorised
        // for its folder.
        var config = NewConfig(_install.FindAvailablePort());
        var instance = await _install.InstallAsync(config);
        Assert.Equal(ServerStatus.Running, instance.Status);
        Assert.True((await _authorization.AuthorizeAsync(instance.FolderPath, instance.Id)).IsAuthorized);

        // The install leaves the server running; stop it and start it again the way the instance screen does.
        var installed = _processes.Unregister(instance.FolderPath)!;
        Assert.True(await _runner.StopAsync(installed));
        var nodePath = new NodeDetectionService().GetNodePath();
        // StartInstanceAsync returns a handle that await using disposes at the end of the test.
        await using var node = await _runner.StartInstanceAsync(nodePath, instance.FolderPath, config);

        using var api = new ServerApiService();
        ServerHealthResponse? health = null;
        // Polls health up to 50 times, 100 ms apart, which gives about five seconds for the server
        // to come up.
        for (var i = 0; i < 50 && health is null; i++, await Task.Delay(100))
            health = await api.GetHealthAsync(config.Port);
        Assert.Equal("ok", health?.Status);

        // The identity written at install is the one the running server reports, and it matches
        // instance.Id.
        var written = await _runtime.LoadIdentityAsync(instance.FolderPath);
        Assert.Equal(written!.InstanceId, (await api.GetIdentityAsync(config.Port))?.InstanceId);
        Assert.Equal(instance.Id, written.InstanceId);
        Assert.Equal(ProbeIdentityResult.Responding, await api.ProbeIdentityAsync(config.Port, instance.Id));

        // Without a token, GetStatusAsync returns null. Once the token is set, StartAsync
        // succeeds.
        Assert.Null(await api.GetStatusAsync(config.Port));
        api.SetAuthToken(config.AuthToken);
        Assert.True(await api.StartAsync(config.Port));
        // Never paired: the status carries the QR the instance screen draws (WaitingForPairing) until the phone scans it.
        var waiting = await api.GetStatusAsync(config.Port);
        Assert.False(string.IsNullOrWhiteSpace(waiting?.Qr));
        Assert.NotEqual("open", waiting!.Status);
        await TestStubs.PairAsync(config.Port, config.AuthToken);
        var paired = await api.GetStatusAsync(config.Port);
        Assert.Equal(("open", null), (paired?.Status, paired?.Qr));

        // The correct token sends, and a wrong 64-character token is refused as Unauthorized.
        // sent.log then holds only the one accepted message.
        Assert.Equal(SendResultStatus.Sent,
            await api.SendMessageAsync(config.Port, "5511987654321@s.whatsapp.net", "Olá", null, config.AuthToken));
        Assert.Equal(SendResultStatus.Unauthorized,
            await api.SendMessageAsync(config.Port, "5511987654321@s.whatsapp.net", "Olá", null, new string('x', 64)));
        var sent = File.ReadAllLines(Path.Combine(instance.FolderPath, "sent.log"));
        using var line = JsonDocument.Parse(Assert.Single(sent));
        Assert.Equal("5511987654321@s.whatsapp.net", line.RootElement.GetProperty("to").GetString());
        Assert.Equal("Olá", line.RootElement.GetProperty("message").GetString());

        // After the stop the process has exited and health returns null.
        Assert.True(await _runner.StopAsync(node));
        Assert.True(node.Process.HasExited);
        Assert.Null(await api.GetHealthAsync(config.Port));
    }

    [Fact]
    public async Task FindAvailablePort_skips_configured_ports_and_live_listeners()
    {
        // The first free port is saved in a config under the instance root, so the next call has
        // to skip it even though nothing listens there.
        var configured = _install.FindAvailablePort();
        await _configs.SaveAsync(Path.Combine("C:\\Bellalio\\Instancias", "a"), NewConfig(configured));
        var listening = _install.FindAvailablePort();
        Assert.NotEqual(configured, listening);

        // A live listener on the second port makes the third call skip it too, while staying
        // within 9000 to 9999.
        using var listener = new TcpListener(IPAddress.Loopback, listening);
        listener.Start();
        var next = _install.FindAvailablePort();
        Assert.InRange(next, 9000, 9999);
        Assert.DoesNotContain(next, new[] { configured, listening });
    }
}

/// <summary>The rules the install and the instance screen rest on.</summary>
public sealed class InstanceRuleTests
{
    [Fact]
    public void ValidateForInstall_checks_port_range_assigned_ports_and_token_length()
    {
        var validator = new InstallationValidator();
        // The padded name and empty bind address show what the validator normalises on success.
        ServerConfig Config(int port, string token) => new()
        {
            Name = "  Loja  ", Port = port, BindAddress = "", AuthToken = token
        };
        var token = new string('a', 32);
        var none = Array.Empty<ServerConfig>();

        // Ports 0 and 65536 are out of range, a 31-character token is one short of the 32 that
        // passes, and a port already held by an existing config is refused.
        Assert.Throws<InvalidOperationException>(() => validator.ValidateForInstall(Config(0, token), none));
        Assert.Throws<InvalidOperationException>(() => validator.ValidateForInstall(Config(65536, token), none));
        Assert.Throws<InvalidOperationException>(() => validator.ValidateForInstall(Config(9500, token[..31]), none));
        Assert.Throws<InvalidOperationException>(() =>
            validator.ValidateForInstall(Config(9500, token), new[] { new ServerConfig { Port = 9500 } }));

        // A valid config has its name trimmed and its empty bind address replaced by 0.0.0.0.
        var valid = Config(FreePort(), token);
        validator.ValidateForInstall(valid, none);
        Assert.Equal("Loja", valid.Name);
        Assert.Equal("0.0.0.0", valid.BindAddress);
    }

    [Fact]
    public async Task RuntimeStateStore_saves_loads_and_clears_state()
    {
        // The temporary folder is deleted in the finally block, even when an assert fails.
        var folder = Directory.CreateTempSubdirectory("bellalio-state-").FullName;
        try
        {
            var store = new RuntimeStateStore();
            // Before any save, LoadStateAsync returns null; after ClearStateAsync it returns null
            // again.
            Assert.Null(await store.LoadStateAsync(folder));
            await store.SaveStateAsync(folder, new InstanceRuntimeState { InstanceId = "abc", ProcessId = 42, NodePath = "/usr/bin/node", FolderPath = folder });

            var loaded = await store.LoadStateAsync(folder);
            Assert.Equal((42, "abc", folder), (loaded!.ProcessId, loaded.InstanceId, loaded.FolderPath));

            await store.ClearStateAsync(folder);
            Assert.Null(await store.LoadStateAsync(folder));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Access_key_created_for_a_subscription_reads_back()
    {
        var account = await TestAccounts.CreateAsync();
        var keys = new InstanceAccessKeyService(account.Service);

        // The key is 32 characters long. GetAccessKeyAsync returns it, and a second GetOrCreate
        // returns the existing key rather than making a new one.
        var created = await keys.GetOrCreateAccessKeyAsync();
        Assert.Equal(32, created?.Length);
        Assert.Equal(created, await keys.GetAccessKeyAsync());
        Assert.Equal(created, await keys.GetOrCreateAccessKeyAsync());
    }

    /// <summary>
    /// Scans from 9999 down to 9000, binding on all interfaces. The first port that starts is
    /// returned after the listener is disposed, which frees it again; if none starts, it throws.
    /// </summary>
    private static int FreePort()
    {
        for (var port = 9999; port >= 9000; port--)
        {
            try
            {
                using var probe = new TcpListener(IPAddress.Any, port);
                probe.Start();
                return port;
            }
            catch (SocketException) { }
        }
        throw new InvalidOperationException("no free port");
    }
}
