using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ObviTia.Tests;

[Collection(LauncherCollection.Name)]
public class InstallerFormTests : IDisposable
{
    private readonly string m_Dir = TestSupport.NewDirectory();
    private readonly LoopbackHttpServer m_Server = new LoopbackHttpServer();
    private readonly FormHost<InstallerForm> m_Host;

    public InstallerFormTests()
    {
        TestSupport.ResetConfig();
        TestSupport.UseDeadLoopback();
        // The form fetches its manifest from the loopback server, so every download in these tests
        // shows up in m_Server.Requests.
        LauncherConfig.ManifestUrl = m_Server.Url + "client/manifest.json";
        m_Host = new FormHost<InstallerForm>(() => new InstallerForm());
    }

    public void Dispose()
    {
        m_Host.Dispose();
        m_Server.Dispose();
        TestSupport.ResetConfig();
        TestSupport.DeleteDirectory(m_Dir);
    }

    private void Start(string path)
    {
        m_Host.Invoke(() =>
        {
            TestSupport.Get<TextBox>(m_Host.Form, "txtPath").Text = path;
            TestSupport.Click(TestSupport.Get<Button>(m_Host.Form, "btnStartInstall"));
        });
    }

    private string Status()
    {
        return m_Host.Invoke(() => TestSupport.Get<Label>(m_Host.Form, "lblStatusMessage").Text);
    }

    [Fact]
    public void StartInstallation_DownloadsFiles_WritesServerSettings_CopiesLauncher()
    {
        // The first argument adds the server host and port that must reach
        // ClassicUO/settings.json; each "path=content" pair is a file the server offers.
        m_Server.ServeManifest("client/manifest.json", "\"server_host\":\"127.0.0.7\",\"server_port\":2601,", "ClassicUO/ClassicUO.exe=game", "tiledata.mul=tiles");
        string target = Path.Combine(m_Dir, "Games", "Client");

        // The form trims the spaces around the folder; the assertions read files under the trimmed
        // target.
        Start("  " + target + " ");

        Assert.True(m_Host.WaitUntil(f => Status().Contains("completed successfully"), 15000), Status());
        Assert.Equal("game tiles", File.ReadAllText(Path.Combine(target, "ClassicUO", "ClassicUO.exe")) + " " + File.ReadAllText(Path.Combine(target, "tiledata.mul")));
        var settings = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(target, "ClassicUO", "settings.json")));
        Assert.Equal(new object[] { "127.0.0.7", 2601 }, new[] { settings["ip"], settings["port"] });
        // The installer copies its own executable as aresuo.exe, compared byte for byte.
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(Path.Combine(target, "aresuo.exe")));
        Assert.True(m_Host.Invoke(() => TestSupport.Get<Button>(m_Host.Form, "btnFinish").Visible));
    }

    [Fact]
    public void ClosingDuringInstallation_CancelsAndEndsTheWorker()
    {
        m_Server.ServeManifest("client/manifest.json", "", "tiledata.mul=tiles");
        System.Threading.ManualResetEvent release = new System.Threading.ManualResetEvent(false);
        // Holds the tiledata.mul response for up to 10 s, so the worker is mid-download when the
        // form closes.
        m_Server.Handler = (context, body) => context.Request.Url.AbsolutePath.EndsWith("tiledata.mul") && !release.WaitOne(10000);
        Start(m_Dir);
        Assert.True(TestSupport.WaitUntil(() => m_Server.Requests.Contains("GET /files/tiledata.mul")));
        System.Threading.Thread worker = TestSupport.Get<System.Threading.Thread>(m_Host.Form, "m_WorkThread");

        // The form is disposed before the response is released; the cancelled worker must then
        // finish without leaving tiledata.mul behind.
        m_Host.Dispose();
        release.Set();

        Assert.True(worker.Join(10000));
        Assert.False(File.Exists(Path.Combine(m_Dir, "tiledata.mul")));
    }

    [Theory]
    [InlineData("   ", "Please specify an installation folder.")]
    [InlineData(null, "Failed to create the folder")]
    public void StartInstallation_RefusesEmptyOrUncreatableFolder(string path, string message)
    {
        // The null case asks for a folder under an existing file, which cannot be created.
        path = path ?? TestSupport.WriteFile(Path.Combine(m_Dir, "file"), "") + "/sub";
        m_Host.AnswerDialogs(DialogResult.OK);

        Start(path);

        Assert.Contains(message, Assert.Single(m_Host.Dialogs));
        Assert.True(m_Host.Invoke(() => TestSupport.Get<Button>(m_Host.Form, "btnStartInstall").Enabled));
        Assert.False(TestSupport.Get<bool>(m_Host.Form, "m_IsInstalling"));
        // Validation fails before any request is made.
        Assert.Empty(m_Server.Requests);
    }

    [Fact]
    public void StartInstallation_WithoutManifest_ShowsErrorAndAllowsRetry()
    {
        Start(m_Dir);

        Assert.True(m_Host.WaitUntil(f => Status().StartsWith("Failed to download the manifest")), Status());
        Assert.True(m_Host.Invoke(() => TestSupport.Get<Button>(m_Host.Form, "btnStartInstall").Enabled));
        Assert.False(m_Host.Invoke(() => TestSupport.Get<Button>(m_Host.Form, "btnFinish").Visible));
    }
}
