using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ObviTia.Tests;

[Collection(LauncherCollection.Name)]
public class UpdaterEngineTests : IDisposable
{
    private readonly string m_Dir = TestSupport.NewDirectory();
    private readonly string m_Client;
    private readonly LoopbackHttpServer m_Server = new LoopbackHttpServer();

    public UpdaterEngineTests()
    {
        TestSupport.ResetConfig();
        TestSupport.UseDeadLoopback();
        m_Client = Directory.CreateDirectory(Path.Combine(m_Dir, "client")).FullName;
    }

    public void Dispose()
    {
        m_Server.Dispose();
        TestSupport.ResetConfig();
        TestSupport.DeleteDirectory(m_Dir);
    }

    private string Put(string relative, string text)
    {
        return TestSupport.WriteFile(Path.Combine(m_Client, relative), text);
    }

    private static ManifestFileEntry Entry(string path, string content, bool critical = false)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        return new ManifestFileEntry { Path = path, Size = bytes.Length, Sha256 = TestSupport.Sha256(bytes), Critical = critical };
    }

    [Fact]
    public void ParseManifestJson_ReadsServerFilesAndRemovals_WithEscapes()
    {
        string json = @"{ ""server_host"": ""play.\u0065xample"", ""server_port"": 2600, ""client_version"": ""7.0.20.0"",
            ""base_url"": ""http:\/\/cdn\/client\/"", ""files"": [
            { ""path"": ""ClassicUO\\ClassicUO.exe"", ""size"": 12, ""sha256"": ""ABCDEF"", ""critical"": true },
            {""path"":""Data\/caf\u00e9 x.txt"",""size"":0,""sha256"":""00""},
            { ""path"": ""art.mul"", ""size"": 5, ""sha256"": ""11"", ""critical"": false } ],
            ""remove_files"": [ ""old\\razor.dll"", ""a\""b.txt"" ] }";

        ManifestData manifest = new UpdaterEngine(m_Client).ParseManifestJson(json);

        Assert.Equal("play.example 2600 7.0.20.0 http://cdn/client/",
            string.Join(" ", manifest.ServerHost, manifest.ServerPort, manifest.ClientVersion, manifest.BaseUrl));
        Assert.Equal(new[] { "ClassicUO/ClassicUO.exe 12 abcdef True", "Data/café x.txt 0 00 False", "art.mul 5 11 False" },
            manifest.Files.Select(f => string.Join(" ", f.Path, f.Size, f.Sha256, f.Critical)));
        Assert.Equal(new[] { "old/razor.dll", "a\"b.txt" }, manifest.RemoveFiles);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void VerifyFiles_AppliesSizeChecksumAndUserFileRules(bool fullCheck)
    {
        // Results list only files needing download, in manifest order. A size mismatch or missing
        // file always counts. Content is hashed in a quick check only for critical files,
        // .mul/.uop/.exe/.dll (any case) and DefaultProfile files; plain.txt shows up only in the
        // full check. settings.json and Player profile files are never listed. Paths leading
        // outside the client folder are ignored.
        ManifestData manifest = new ManifestData();
        // Each local file below has the manifest's size but other content, unless noted.
        foreach (string path in new[] { "plain.txt", "crit.txt", "art.mul", "gumps.uop", "tool.exe", "lib.DLL",
            "ClassicUO/Data/Profiles/DefaultProfile/macros.xml", "ClassicUO/settings.json" })
        {
            Put(path, "local!");
            manifest.Files.Add(Entry(path, "server", path == "crit.txt"));
        }
        Put("good.mul", "same");
        manifest.Files.Add(Entry("good.mul", "same"));
        Put("size.txt", "longer content");
        manifest.Files.Add(Entry("size.txt", "short"));
        foreach (string missing in new[] { "missing.txt", "ClassicUO/Profiles/new.json",
            "ClassicUO/Data/Profiles/Player/options.xml", "../outside.txt", "sub/../../outside2.txt" })
            manifest.Files.Add(Entry(missing, "x"));

        var result = new UpdaterEngine(m_Client).VerifyFiles(manifest, fullCheck).Select(f => f.Path);

        Assert.Equal(new[] { "plain.txt", "crit.txt", "art.mul", "gumps.uop", "tool.exe", "lib.DLL",
            "ClassicUO/Data/Profiles/DefaultProfile/macros.xml", "size.txt", "missing.txt", "ClassicUO/Profiles/new.json" }
            .Skip(fullCheck ? 0 : 1), result);
    }

    [Fact]
    public void RemoveManifestRequestedFiles_DeletesListedFiles_NeverUserFilesOrOutside()
    {
        string victim = TestSupport.WriteFile(Path.Combine(m_Dir, "victim.txt"), "keep");
        string[] kept = { "ClassicUO/settings.json", "aresuo-profiles.xml", "pritavel.ini",
            "ClassicUO/Data/Profiles/Player/a.xml", "ClassicUO/Data/Plugins/RazorEnhanced/Scripts/s.py" };
        foreach (string path in kept)
            Put(path, "user");
        Put("old/razor.dll", "old");
        ManifestData manifest = new ManifestData();
        manifest.RemoveFiles.AddRange(kept);
        // A leading slash and backslashes are normalised. Escaping relative paths and absolute
        // paths are refused, and an absent file is skipped without error.
        manifest.RemoveFiles.AddRange(new[] { "/old\\razor.dll", "../victim.txt", "x/../../victim.txt", victim, "absent.txt" });

        new UpdaterEngine(m_Client).RemoveManifestRequestedFiles(manifest);

        Assert.False(File.Exists(Path.Combine(m_Client, "old", "razor.dll")));
        Assert.True(File.Exists(victim));
        Assert.All(kept, path => Assert.True(File.Exists(Path.Combine(m_Client, path)), path));
    }

    [Fact]
    public void DownloadFiles_RetriesFailures_UsesDefaultBaseUrl_FailsWhenAFileNeverArrives()
    {
        int attempts = 0;
        m_Server.AddFile("client/dir/a b.txt", "hello");
        // The first request for the file fails with 500. A pass therefore shows a retry, with two
        // requests in total.
        m_Server.Handler = (context, body) =>
        {
            if (context.Request.Url.AbsolutePath.EndsWith("b.txt") && Interlocked.Increment(ref attempts) == 1)
            {
                LoopbackHttpServer.Respond(context, 500, "busy");
                return true;
            }
            return false;
        };
        // Passing a null base URL uses this setting, even without a trailing slash. The space in
        // the name is URL-escaped; the escaped path still ends with "b.txt".
        LauncherConfig.BaseDownloadUrl = m_Server.Url + "client";
        UpdaterEngine engine = new UpdaterEngine(m_Client);
        Put("dir/a b.txt", "stale content");

        // The escaping entry is skipped without failing the whole call.
        Assert.True(engine.DownloadFiles(new List<ManifestFileEntry> { Entry("dir/a b.txt", "hello"), Entry("../escape.txt", "x") }, null));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(m_Client, "dir", "a b.txt")));
        Assert.Equal(2, attempts);
        Assert.False(File.Exists(Path.Combine(m_Dir, "escape.txt")));

        Assert.False(engine.DownloadFiles(new List<ManifestFileEntry> { Entry("gone.txt", "x") }, m_Server.Url + "client/"));
        // Three requests for a missing file mark the attempt limit. Failed attempts leave no .tmp
        // files behind.
        Assert.Equal(3, m_Server.Requests.Count(r => r == "GET /client/gone.txt"));
        Assert.Empty(Directory.GetFiles(m_Client, "*.tmp", SearchOption.AllDirectories));
        Assert.False(engine.SelfUpdated);

        // A file that arrives other than the manifest lists it is not installed.
        m_Server.AddFile("client/art.mul", "tampered");
        Put("art.mul", "old");
        // The downloaded bytes do not match the manifest hash, so the call fails and the existing
        // file stays.
        Assert.False(engine.DownloadFiles(new List<ManifestFileEntry> { Entry("art.mul", "original") }, m_Server.Url + "client/"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(m_Client, "art.mul")));
    }

    [Fact]
    public void DownloadFiles_CancelDuringDownload_StopsAndLeavesNoFile()
    {
        UpdaterEngine engine = new UpdaterEngine(m_Client);
        m_Server.Handler = (context, body) =>
        {
            // Cancelling during the first response stops the run. The second file is never
            // requested, and no partial file remains.
            engine.Cancel();
            LoopbackHttpServer.Respond(context, 200, new string('x', 200000));
            return true;
        };

        Assert.False(engine.DownloadFiles(new List<ManifestFileEntry> { Entry("big.bin", new string('x', 200000)), Entry("next.bin", "n") }, m_Server.Url));
        Assert.Equal(1, m_Server.Requests.Count);
        Assert.Empty(Directory.GetFiles(m_Client, "*", SearchOption.AllDirectories));
    }

    // Mono's Application.ExecutablePath is the process's first argument; the runtime's own
    // export replaces the arguments, so the launcher exe can be a file of the test's.
    [DllImport("__Internal")]
    private static extern int mono_runtime_set_main_args(int argc, string[] argv);

    [Fact]
    public void DownloadFiles_ReplacingTheRunningExecutable_KeepsItAsOld()
    {
        string exe = Put("aresuo.exe", "old launcher");
        m_Server.AddFile("aresuo.exe", "new launcher!");
        string[] args = Environment.GetCommandLineArgs();
        // Changing main args affects the whole process, so finally restores them for the other
        // tests.
        mono_runtime_set_main_args(args.Length, new[] { exe }.Concat(args.Skip(1)).ToArray());
        try
        {
            Assert.Equal(exe, Application.ExecutablePath);
            UpdaterEngine engine = new UpdaterEngine(m_Client);
            Assert.True(engine.DownloadFiles(new List<ManifestFileEntry> { Entry("aresuo.exe", "new launcher!") }, m_Server.Url));
            Assert.True(engine.SelfUpdated);
            // The running executable is moved to ".old" before the new one is written.
            Assert.Equal("old launcher", File.ReadAllText(exe + ".old"));
            Assert.Equal("new launcher!", File.ReadAllText(exe));
        }
        finally
        {
            mono_runtime_set_main_args(args.Length, args);
        }
    }

    [Fact]
    public void EnsureClassicUOSettings_KeepsOtherKeys_DropsPassword_AddsRazorPluginOnce()
    {
        string razor = Put("ClassicUO/Data/Plugins/RazorEnhanced/RazorEnhanced.exe", "razor");
        // The password key must go, other keys stay, and an old RazorEnhanced path is swapped for
        // the local copy. Other plugins keep their order, with Razor added once at the end.
        string settings = Put("ClassicUO/settings.json",
            "{\"fps\":60,\"password\":\"secret\",\"ip\":\"old\",\"plugins\":[\"C:/old/RazorEnhanced.exe\",\"Other.dll\"]}");
        LauncherConfig.ServerHost = "127.0.0.9";
        LauncherConfig.ServerPort = 2601;

        new UpdaterEngine(m_Client).EnsureClassicUOSettings(
            new AccountProfile { Account = "bob", Password = "pw", SavePassword = false, AutoLogin = true });

        var json = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(settings));
        Assert.False(json.ContainsKey("password"));
        // JavaScriptSerializer returns ints and bools here, hence the boxed values. "saveaccount"
        // follows SavePassword.
        Assert.Equal(new object[] { 60, "127.0.0.9", 2601, m_Client, "bob", false, true },
            new[] { "fps", "ip", "port", "ultimaonlinedirectory", "username", "saveaccount", "autologin" }.Select(k => json[k]));
        Assert.Equal(new object[] { "Other.dll", razor }, (object[])json["plugins"]);
    }
}
