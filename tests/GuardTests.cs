/*
 * These tests run the Guard program as a child process through mono and compare its exit code and
 * its trimmed stdout and stderr with exact strings. Spec writes an engine file, an empty program
 * file, a config and a spec JSON into a per-test temporary folder, and can override one field of
 * the spec. The status, launch and remove tests instead share the machine-wide state folder, into
 * which one test writes a saved guard record directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

// Guard's class and members are private to the program, so each test runs Guard.exe under mono,
// with the Windows stand-in from stubs/, and reads what it prints.
public class GuardTests : IDisposable {
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The configuration folder name is taken from the test's own output path, so both builds must
    /// use the same one: with a base of tests/bin/Debug/net8.0/, Root is four levels up and Exe is
    /// src/bin/Debug/net48/Guard.exe.
    /// </summary>
    static readonly string Exe = Path.Combine(Root, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/Guard.exe");
    static readonly string StateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrinerelCode", "AntiBan");
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("guard").FullName;

    public void Dispose() { Directory.Delete(dir, true); }

    static (int code, string stdout, string stderr) Run(params string[] args) {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Exe);
        foreach (string a in args) start.ArgumentList.Add(a);
        // The library and PATH overrides put the stubs ahead of the real system copies, so Guard
        // loads and calls those.
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/lib");
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using Process p = Process.Start(start);
        // Both streams are read to the end before WaitForExit, so the exit code is read only after
        // all output has been captured.
        string stdout = p.StandardOutput.ReadToEnd(), stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Trimming drops the trailing newline, so the assertions can compare against bare JSON.
        return (p.ExitCode, stdout.Trim(), stderr.Trim());
    }

    static void Fails(string error, params string[] args) {
        var r = Run(args);
        // Every rejection must exit with code 1, print nothing on stdout and print only the error
        // JSON on stderr.
        Assert.Equal((1, "", "{\"error\":\"" + error + "\"}"), r);
    }

    /// <summary>
    /// The default spec passes every check except the engine pin, because the bytes written to the
    /// engine file are expected not to match engineHash.
    /// </summary>
    string Spec(string field = null, object value = null) {
        string engine = Path.Combine(dir, "engine.exe"), app = Path.Combine(dir, "app.exe"), config = Path.Combine(dir, "config.json");
        File.WriteAllText(engine, "not the genuine engine");
        File.WriteAllText(app, "");
        File.WriteAllText(config, "{\"outbounds\":[{\"type\":\"vless\",\"server\":\"203.0.113.7\",\"server_port\":443,\"tls\":{\"enabled\":true}}]}");
        var spec = new Dictionary<string, object> {
            ["owner"] = Guid.NewGuid().ToString(), ["mode"] = "application", ["endpoint"] = "203.0.113.7", ["engine"] = engine,
            ["engineHash"] = "140c46d667d16b1491f6b830812e846c25aa2b18e68bd695023c69c393ad7081", ["config"] = config,
            ["programs"] = new[] { app }, ["loopbackPorts"] = new[] { 52990, 8080 } };
        // A field that is given is always written, even with a null value, and it replaces the
        // default.
        if (field != null) spec[field] = value;
        string path = Path.Combine(dir, "spec.json");
        File.WriteAllText(path, JsonSerializer.Serialize(spec));
        return path;
    }

    [Fact]
    public void SelftestPassesItsPolicyChecks() {
        Assert.Equal((0, "{\"ok\":true,\"filter\":200,\"condition\":40,\"range\":32,\"controlledApply\":true,\"reversibleRemove\":true}", ""), Run("selftest"));
    }

    [Fact]
    public void ValidateAndApplyStopAtTheEnginePin() {
        Fails("ENGINE_HASH_MISMATCH", "validate", Spec());
        Fails("ENGINE_HASH_MISMATCH", "apply", Spec());
    }

    [Theory]
    [InlineData("owner", "not-a-guid", "INVALID_OWNER")]
    [InlineData("mode", "global", "INVALID_MODE")]
    [InlineData("endpoint", "192.168.1.10", "PUBLIC_IP_REQUIRED")]
    [InlineData("endpoint", "127.0.0.1", "PUBLIC_IP_REQUIRED")]
    [InlineData("programs", new string[0], "INVALID_PROGRAMS")]
    [InlineData("loopbackPorts", new[] { 8080 }, "INVALID_LOOPBACK_PORTS")]
    [InlineData("programs", new[] { "/nonexistent/app.exe" }, "INVALID_PROGRAM")]
    [InlineData("config", null, "SPEC_TOO_LARGE")]
    public void ValidateRejectsABadSpec(string field, object value, string error) {
        // A null case value becomes a 65536-character string, so the config field alone pushes the
        // spec past Guard's size limit.
        Fails(error, "validate", Spec(field, value ?? new string('x', 64 * 1024)));
    }

    [Fact]
    public void AnOwnerWithNoGuardIsNotInstalled() {
        string owner = Guid.NewGuid().ToString();
        Assert.Equal((0, "{\"installed\":false,\"confirmed\":false}", ""), Run("status", owner));
        Fails("GUARD_MISSING", "launch", owner, "/bin/true");
        // Remove reports success even when the owner has nothing saved.
        Assert.Equal((0, "{\"removed\":true}", ""), Run("remove", owner));
    }

    [Fact]
    public void ASavedGuardWhoseFiltersAreGoneIsUnconfirmedUntilRemoved() {
        // The state file is named after the owner GUID in N format, which is 32 hex digits without
        // hyphens.
        string owner = Guid.NewGuid().ToString(), path = Path.Combine(StateDir, Guid.Parse(owner).ToString("N") + ".json");
        Directory.CreateDirectory(StateDir);
        // The only filter listed is a fresh random GUID that was never registered, so the record
        // loads as installed but cannot be confirmed.
        File.WriteAllText(path, "{\"owner\":\"" + owner + "\",\"mode\":\"application\",\"endpoint\":\"203.0.113.7\",\"filters\":[\"" + Guid.NewGuid() +
            "\"],\"programs\":[\"/x/app.exe\"],\"loopbackPorts\":[52990],\"fingerprint\":\"\",\"enginePid\":0,\"engineStarted\":0,\"engineHash\":\"\"}");
        Assert.Equal((0, "{\"installed\":true,\"confirmed\":false}", ""), Run("status", owner));
        Fails("GUARD_UNCONFIRMED", "launch", owner, "/bin/true");
        Assert.Equal((0, "{\"removed\":true}", ""), Run("remove", owner));
        // Remove must also delete the saved record.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void BadCommandsAreRejected() {
        // Launch needs both an owner and a program, so a call with only the owner is rejected.
        Fails("INVALID_LAUNCH", "launch", Guid.NewGuid().ToString());
        Fails("INVALID_COMMAND", "unknown", "x");
    }
}
