/*
 * Runs the real updater pipeline against a throwaway install folder and a local R2 stub. Each test
 * gets a new temporary root holding the stub's storage and an install seeded with old files, some
 * of them in paths the update must keep. Publish writes a version zip where the stub serves it,
 * RunUpdate wires UpdateOrchestrator as the updater does, and Dispose stops the stub and deletes
 * the root. The updater's own AppConfig is reached through the extern alias, apart from the one
 * TestDatabase sets.
 */
extern alias updater;

using System.Diagnostics;
using System.IO.Compression;
using updater::Bellalio.update.Models;
using updater::Bellalio.update.Services;
using Xunit;
using UpdaterConfig = updater::Bellalio.Config.AppConfig;
using UpdaterEnvironment = updater::Bellalio.Config.AppEnvironment;

namespace Bellalio.Tests;

/// <summary>
/// The updater as its App joins it: UpdateOrchestrator over ProcessService, CloudflareR2Client and
/// FileUpdateService, downloading from stubs/r2-storage.js that the `cloudflare` row points at.
/// </summary>
[Collection("cloudflare")]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("bellalio-update-").FullName;
    private readonly string _storage;
    private readonly string _install;
    private readonly Process _r2;

    public UpdaterTests()
    {
        _storage = Directory.CreateDirectory(Path.Combine(_root, "r2")).FullName;
        _install = Directory.CreateDirectory(Path.Combine(_root, "Bellalio")).FullName;
        UpdaterConfig.Environment = UpdaterEnvironment.Development;
        // This writes the cloudflare row in the development database before the updater reads it.
        _r2 = TestStubs.StartR2(_storage);

        Write("Bellalio.exe", "old exe");
        Write("lib/a.dll", "old lib");
        Write("Bellalio.update.exe", "old updater");
        // The identity file and the Campanha, Instancias and Logs folders are the paths the first
        // test expects to survive the update.
        Write("computer-identity.json", "this pc");
        Write("Campanha/c.json", "campaign");
        Write("Instancias/i1/config.json", "instance");
        Write("Logs/x.log", "log");
    }

    [Fact]
    public async Task Update_ReplacesOldFiles_KeepsProtectedPaths_LeavesUpdaterInTmp()
    {
        // The package also carries the identity file and a log, to show that the update does not
        // overwrite them.
        Publish("2.0.0",
            ("Bellalio.exe", "new exe"),
            ("lib/a.dll", "new lib"),
            ("Bellalio.update.exe", "new updater"),
            ("computer-identity.json", "packager's pc"),
            ("Logs/x.log", "packager's log"));

        await RunUpdate("2.0.0");

        Assert.Equal("new exe", Read("Bellalio.exe"));
        Assert.Equal("new lib", Read("lib/a.dll"));
        Assert.Equal("this pc", Read("computer-identity.json"));
        Assert.Equal("log", Read("Logs/x.log"));
        Assert.Equal("campaign", Read("Campanha/c.json"));
        Assert.Equal("instance", Read("Instancias/i1/config.json"));
        // The running updater's file stays as it was, and the new copy is placed under tmp.
        Assert.Equal("old updater", Read("Bellalio.update.exe"));
        Assert.Equal("new updater", Read("tmp/Bellalio.update.exe"));
    }

    [Fact]
    public async Task Update_ToVersionTheStorageLacks_FailsAndLeavesInstallUntouched()
    {
        // 9.9.9 is never published; the message names the missing storage key.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => RunUpdate("9.9.9"));

        Assert.Contains("versoes/9.9.9/9.9.9.zip' não encontrado", ex.Message);
        Assert.Equal("old exe", Read("Bellalio.exe"));
        Assert.Equal("old lib", Read("lib/a.dll"));
    }

    [Theory]
    [InlineData("readme.txt")]   // no Bellalio.exe
    [InlineData("../x")]         // climbs out of tmp
    [InlineData("../tmpx/x")]    // climbs into a sibling whose name starts like tmp
    public async Task Update_WithBadPackage_IsRefusedAndLeavesInstallUntouched(string entry)
    {
        // For readme.txt the null text leaves Bellalio.exe out of the package; the other cases
        // include it next to an entry whose path escapes tmp.
        Publish("3.0.0", ("Bellalio.exe", entry == "readme.txt" ? null : "new exe"), (entry, "payload"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => RunUpdate("3.0.0"));

        Assert.Equal("old exe", Read("Bellalio.exe"));
        // Neither escaping entry may have written anything into the install folder.
        Assert.False(File.Exists(Path.Combine(_install, "x")));
        Assert.False(Directory.Exists(Path.Combine(_install, "tmpx")));
    }

    [Fact]
    public void UpdateArgs_Parse_NeedsFromAndTo_AndKeepsDefaultPathForBlank()
    {
        // Flag names match regardless of case, values are trimmed, and a blank path keeps the
        // default install path.
        var args = UpdateArgs.Parse(["--FROM", " 1.0.0 ", "--to", "2.0.0", "--path", " "]);
        Assert.True(args.IsValid);
        Assert.Equal("1.0.0", args.From);
        Assert.Equal(@"C:\Bellalio", args.InstallPath);
        Assert.Equal("/opt/b", UpdateArgs.Parse(["--from", "1", "--to", "2", "--path", "/opt/b"]).InstallPath);

        // A flag without a value, a missing --from, or no arguments at all make the arguments
        // invalid.
        Assert.False(UpdateArgs.Parse(["--from", "1.0.0", "--to"]).IsValid);
        Assert.False(UpdateArgs.Parse(["--to", "2.0.0"]).IsValid);
        Assert.False(UpdateArgs.Parse([]).IsValid);
    }

    private Task RunUpdate(string to)
    {
        var processService = new ProcessService();
        var orchestrator = new UpdateOrchestrator(processService, new CloudflareR2Client(), new FileUpdateService());
        // The source version is fixed at 1.0.0, and progress reports are not inspected.
        return orchestrator.RunAsync(
            UpdateArgs.Parse(["--from", "1.0.0", "--to", to, "--path", _install]),
            new Progress<UpdateProgress>());
    }

    /// <summary>Writes {v}.zip where the storage serves it; a null text leaves the entry out.</summary>
    private void Publish(string version, params (string Name, string? Text)[] entries)
    {
        // The bellalio/versoes/{v}/{v}.zip layout is the key the missing-version test sees in the
        // error message.
        var dir = Directory.CreateDirectory(Path.Combine(_storage, "bellalio", "versoes", version)).FullName;
        using var zip = ZipFile.Open(Path.Combine(dir, version + ".zip"), ZipArchiveMode.Create);
        foreach (var (name, text) in entries.Where(e => e.Text is not null))
        {
            // In Create mode only one entry stream may be open at a time, so each writer is
            // disposed before the next entry is created.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
    }

    private void Write(string relative, string text)
    {
        var path = Path.Combine(_install, relative);
        // Parent folders are created first, so nested paths such as Instancias/i1 can be seeded.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private string Read(string relative) => File.ReadAllText(Path.Combine(_install, relative));



    public void Dispose()
    {
        // The stub is stopped before its storage folder is deleted together with the install.
        _r2.Kill();
        _r2.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
