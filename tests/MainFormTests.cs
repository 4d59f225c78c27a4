using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ObviTia.Tests;

[Collection(LauncherCollection.Name)]
public class MainFormTests : IDisposable
{
    private readonly string m_Client = TestSupport.NewDirectory();
    private readonly LoopbackHttpServer m_Server = new LoopbackHttpServer();
    private FormHost<MainForm> m_Host;

    public MainFormTests()
    {
        TestSupport.RequireIsolatedNetwork();
        TestSupport.ResetConfig();
        TestSupport.UseDeadLoopback();
        LauncherConfig.ManifestUrl = m_Server.Url + "manifest.json";
    }

    public void Dispose()
    {
        if (m_Host != null)
            m_Host.Dispose();
        m_Server.Dispose();
        TestSupport.ResetConfig();
        TestSupport.DeleteDirectory(m_Client);
    }

    // Opens the launcher on the client folder and waits for the start-up check to end.
    private void Open()
    {
        m_Host = new FormHost<MainForm>(() => new MainForm(m_Client));
        // Fails with the status text if the start-up check is still busy after 15 s.
        Assert.True(Idle(15000), Text("lblStatusMessage"));
    }

    private bool Idle(int timeoutMs = 10000) => m_Host.WaitUntil(f => !TestSupport.Get<bool>(f, "m_IsBusy"), timeoutMs);

    private T Ui<T>(Func<Func<string, Control>, T> func) => m_Host.Invoke(() => func(name => TestSupport.Get<Control>(m_Host.Form, name)));

    private string Text(string control) => Ui(c => c(control).Text);

    private void Click(string control) => Ui(c => { TestSupport.Click(c(control)); return 0; });

    private string Put(string relative, string text) => TestSupport.WriteFile(Path.Combine(m_Client, relative), text);

    private string Read(string relative) => File.ReadAllText(Path.Combine(m_Client, relative));

    private Dictionary<string, object> Settings() => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Read("ClassicUO/settings.json"));

    /// <summary>
    /// The first profile's name is passed as the selected one.
    /// </summary>
    private void SaveProfiles(params AccountProfile[] profiles) => ProfileManager.SaveProfiles(m_Client, profiles.ToList(), profiles[0].ProfileName, out _);

    // A stand-in game that records its pid and arguments, then runs the given command.
    private void FakeGame(string then)
    {
        // $$ records the shell's pid and each argument goes on its own line, so GameArgs can
        // compare them exactly.
        TestSupport.WriteScript(Path.Combine(m_Client, "ClassicUO", "ClassicUO.exe"),
            "echo $$ > \"$0.pid\"; printf '%s\\n' \"$@\" > \"$0.args\"; " + then);
    }

    private string[] GameArgs()
    {
        string path = Path.Combine(m_Client, "ClassicUO", "ClassicUO.exe.args");
        // The args file may exist before printf has finished; its trailing newline marks it
        // complete.
        Assert.True(TestSupport.WaitUntil(() => File.Exists(path) && File.ReadAllText(path).EndsWith("\n")), "the game did not start");
        return File.ReadAllLines(path);
    }

    [Fact]
    public void Load_RemovesListedFiles_KeepsUserFiles_DownloadsWhatDiffers()
    {
        // settings.json holds fps 60 and is listed in remove_files, yet it must survive and must
        // not be replaced by the manifest's "{}"; "../outside.txt" points above the client folder.
        foreach (string file in new[] { "ClassicUO/settings.json={\"fps\":60}", "old.dll=legacy", "art.mul=old!", "keep.txt=same" })
            Put(file.Split('=')[0], file.Split('=')[1]);
        m_Server.ServeManifest("manifest.json", "\"remove_files\":[\"old.dll\",\"ClassicUO/settings.json\",\"../outside.txt\"],",
            "ClassicUO/ClassicUO.exe=game", "art.mul=new!", "keep.txt=same", "ClassicUO/settings.json={}");

        Open();

        Assert.Equal("Client is up to date. Ready to play!", Text("lblStatusMessage"));
        Assert.False(File.Exists(Path.Combine(m_Client, "old.dll")));
        Assert.Equal(new object[] { 60, "new!", "game" }, new object[] { Settings()["fps"], Read("art.mul"), Read("ClassicUO/ClassicUO.exe") });
        // keep.txt matches and settings.json is kept, so only the other two files are fetched.
        Assert.Equal(new[] { "GET /manifest.json", "GET /files/ClassicUO/ClassicUO.exe", "GET /files/art.mul" }, m_Server.Requests);
    }

    [Theory]
    [InlineData(true, "Ready to play (Offline Mode)")]
    [InlineData(false, "Error: Game files are missing and the server cannot be reached.")]
    public void Load_WithoutUpdateServer_OffersOfflinePlayOnlyWithClient(bool hasClient, string status)
    {
        if (hasClient)
            Put("ClassicUO/ClassicUO.exe", "game");
        Open();
        Assert.Equal(status, Text("lblStatusMessage"));
        Assert.Equal(hasClient, TestSupport.Get<bool>(m_Host.Form, "m_IsReadyToPlay"));
    }

    [Fact]
    public void CheckAgain_FullVerificationRepairsChangedFiles_CancelStopsARunningCheck()
    {
        m_Server.ServeManifest("manifest.json", "", "notes.txt=original");
        Open();
        // "edited!!" has the same length as "original", so a plain check leaves it and only full
        // verification repairs it.
        Put("notes.txt", "edited!!");

        Click("btnCheckFiles");
        Assert.True(Idle());
        Assert.Equal("edited!!", Read("notes.txt"));

        Ui(c => ((CheckBox)c("chkFullCheck")).Checked = true);
        Click("btnCheckFiles");
        Assert.True(Idle());
        Assert.Equal("original", Read("notes.txt"));

        System.Threading.ManualResetEvent release = new System.Threading.ManualResetEvent(false);
        // Holds the notes.txt response so that Cancel lands mid-download.
        m_Server.Handler = (context, body) => context.Request.Url.AbsolutePath.EndsWith("notes.txt") && !release.WaitOne(10000);
        Put("notes.txt", "edited!!");
        // Counts earlier requests so the wait only looks at the ones from this check.
        int requests = m_Server.Requests.Count;
        Click("btnCheckFiles");
        Assert.True(TestSupport.WaitUntil(() => m_Server.Requests.Skip(requests).Contains("GET /files/notes.txt")));
        Assert.True(Ui(c => c("btnCancel").Visible && !c("btnCheckFiles").Enabled));
        Click("btnCancel");
        release.Set();

        Assert.True(Idle());
        Assert.Equal("Could not download all required files.", Text("lblStatusMessage"));
        // Cancelling leaves the edited file as it was and restores the buttons.
        Assert.Equal("edited!!", Read("notes.txt"));
        Assert.True(Ui(c => !c("btnCancel").Visible && c("btnCheckFiles").Enabled));
    }

    private string[] ProfileNames() => ProfileManager.LoadProfiles(m_Client).Select(p => p.ProfileName + (p.IsSelected ? "*" : "")).ToArray();

    [Fact]
    public void Profiles_CreateAsksName_DuplicateSelectsExisting_DeleteAsks_LastOneStays()
    {
        Open();
        Assert.Equal(new[] { "Default*" }, ProfileNames());

        // Answers the name prompt with OK and "Alt".
        m_Host.AnswerDialogs(DialogResult.OK, "Alt");
        Click("btnNewProfile");
        Assert.Equal(new[] { "Default", "Alt*" }, ProfileNames());

        Ui(c => ((ComboBox)c("cmbProfiles")).SelectedIndex = 0);
        // " ALT " is trimmed and matched ignoring case, so no third profile appears and the
        // existing one is selected.
        m_Host.AnswerDialogs(DialogResult.OK, " ALT ");
        Click("btnNewProfile");
        Assert.Contains("already exists", m_Host.Dialogs.Last());
        Assert.Equal("Alt (2)", Ui(c => ((ComboBox)c("cmbProfiles")).Text + " (" + ((ComboBox)c("cmbProfiles")).Items.Count + ")"));

        m_Host.AnswerDialogs(DialogResult.No);
        Click("btnDeleteProfile");
        Assert.Equal(new[] { "Default", "Alt*" }, ProfileNames());

        m_Host.AnswerDialogs(DialogResult.Yes);
        Click("btnDeleteProfile");
        Assert.Equal(new[] { "Default*" }, ProfileNames());

        // The last remaining profile is refused with a message.
        Click("btnDeleteProfile");
        Assert.Contains("cannot be deleted", m_Host.Dialogs.Last());
        Assert.Equal(new[] { "Default*" }, ProfileNames());
    }

    [Fact]
    public void Profiles_SwitchAndEdit_SavedToXmlAndMirroredWithoutPassword()
    {
        Directory.CreateDirectory(Path.Combine(m_Client, "ClassicUO"));
        SaveProfiles(new AccountProfile { ProfileName = "Main", Account = "alice", Password = "a1" },
            new AccountProfile { ProfileName = "Alt", Account = "bob", SavePassword = false });
        Open();
        Assert.Equal("alice", Text("txtAccount"));

        Ui(c => ((ComboBox)c("cmbProfiles")).SelectedIndex = 1);
        Assert.Equal("bob", Text("txtAccount"));
        Assert.False(Ui(c => ((CheckBox)c("chkSavePassword")).Checked));

        // Edits are saved at once: the account is trimmed, entering a password turns SavePassword
        // on, and settings.json mirrors the account but never the password.
        Ui(c => c("txtAccount").Text = " bobby ");
        Ui(c => c("txtPassword").Text = "s3cret");
        AccountProfile alt = ProfileManager.LoadProfiles(m_Client)[1];
        Assert.Equal(new object[] { "bobby", "s3cret", true, true }, new object[] { alt.Account, alt.Password, alt.SavePassword, alt.IsSelected });
        Assert.Equal(new object[] { "bobby", true, false }, new object[] { Settings()["username"], Settings()["saveaccount"], Settings().ContainsKey("password") });

        // Clicking a label toggles its setting: first saving the password, then showing it.
        Click("lblSavePassword");
        Assert.False(ProfileManager.LoadProfiles(m_Client)[1].SavePassword);
        Assert.True(Ui(c => ((TextBox)c("txtPassword")).UseSystemPasswordChar));
        Click("lblShowPassword");
        Assert.False(Ui(c => ((TextBox)c("txtPassword")).UseSystemPasswordChar));
    }

    [Theory]
    [InlineData("", "BrameroUO Main", "BrameroUO: Offline")]
    [InlineData("SelectedServer=local server", "Local Server", "● Local Server: Offline")]
    [InlineData("SelectedServer=Gone|ServerHost=127.0.0.1|ServerPort=2593", "Local Server", "● Local Server: Online")]
    [InlineData("SelectedServer=BrameroUO Main|ServerHost=127.0.0.1|ServerPort=2593", "BrameroUO Main", "BrameroUO: Offline")]
    [InlineData("ServerHost=127.0.0.1|ServerPort=2594", "BrameroUO Main", "BrameroUO: Offline")]
    public void Load_SelectsSavedNameThenHostAndPortThenFirst_AndShowsItsStatus(string ini, string selected, string status)
    {
        Put("pritavel.ini", ini.Replace('|', '\n'));
        // Only the Online case listens on 2593, so the status probe decides between Offline and
        // Online.
        TcpListener game = new TcpListener(IPAddress.Loopback, 2593);
        if (status.EndsWith("Online"))
            game.Start();
        try
        {
            Open();
            Assert.True(TestSupport.WaitUntil(() => !Text("lblServerStatus").Contains("Checking")), Text("lblServerStatus"));
            Assert.Equal(status, Text("lblServerStatus"));
        }
        finally
        {
            game.Stop();
        }
        // The chosen entry is written back to the ini.
        Assert.Contains("SelectedServer=" + selected, File.ReadAllLines(Path.Combine(m_Client, "pritavel.ini")));
    }

    [Fact]
    public void Language_RussianAppliedAndSaved()
    {
        Open();
        Assert.Equal("PLAY", Text("btnPlay"));

        // Index 1 is Russian; the change is applied and saved at once.
        Ui(c => ((ComboBox)c("cmbLanguage")).SelectedIndex = 1);

        Assert.Equal("ИГРАТЬ", Text("btnPlay"));
        Assert.Contains("Language=ru", File.ReadAllLines(Path.Combine(m_Client, "pritavel.ini")));
    }

    [Fact]
    public void Play_VerifiesAuthorizesAndStartsGame_ClosingLauncherEndsGame()
    {
        Put("pritavel.ini", "Language=ru");
        // A space and a quote in the password test argument quoting.
        SaveProfiles(new AccountProfile { ProfileName = "Main", Account = "alice", Password = "pa ss\"x" });
        Open();
        // No manifest is served yet, so the start-up check leaves the launcher not ready; Play
        // checks the manifest again.
        Assert.False(TestSupport.Get<bool>(m_Host.Form, "m_IsReadyToPlay"));
        // exec keeps the recorded pid, so /proc/<pid> tracks the running game.
        FakeGame("exec sleep 30");
        LoopbackHttpServer auth = new LoopbackHttpServer { Handler = AuthClientTests.VerifyAndAnswer };
        using (auth)
        {
            LauncherConfig.AuthUrl = auth.Url + "auth/";
            LauncherConfig.ServerHost = "127.0.0.1";
            LauncherConfig.ServerPort = 2602;
            m_Server.ServeManifest("manifest.json", "");
            Ui(c => ((CheckBox)c("chkAutoLogin")).Checked = true);

            Click("btnPlay");

            // -lang RUS comes from Language=ru, and the password arrives intact after quoting.
            Assert.Equal(new[] { "-username", "alice", "-password", "pa ss\"x", "-ip", "127.0.0.1", "-port", "2602",
                "-ultimaonlinedirectory", m_Client, "-clientversion", "7.0.20.0", "-saveaccount", "true", "-autologin", "true",
                "-lang", "RUS" }, GameArgs());
            Assert.Equal(new[] { "POST /auth/" }, auth.Requests);
            // One manifest request comes from start-up and one from Play.
            Assert.Equal(new[] { "GET /manifest.json", "GET /manifest.json" }, m_Server.Requests);
        }
        Assert.True(ProfileManager.LoadProfiles(m_Client)[0].AutoLogin);
        Assert.True(TestSupport.WaitUntil(() => Text("btnPlay") == "GAME RUNNING"));
        string pid = Read("ClassicUO/ClassicUO.exe.pid").Trim();

        m_Host.Invoke(() => m_Host.Form.Close());

        Assert.True(TestSupport.WaitUntil(() => m_Host.Form.IsDisposed, 15000));
        // Closing the launcher must end the game process too.
        Assert.True(TestSupport.WaitUntil(() => !Directory.Exists("/proc/" + pid)), "the game still runs");
    }

    [Fact]
    public void Play_LocalServerSkipsAuthorization_GameExitClosesLauncher()
    {
        FakeGame("exit 0");
        SaveProfiles(new AccountProfile { ProfileName = "Main", Account = "alice" });
        Open();
        using (LoopbackHttpServer auth = new LoopbackHttpServer())
        {
            // Both auth URLs go to a server that only records requests, so any authorization
            // attempt would show up.
            LauncherConfig.AuthUrl = LauncherConfig.PortalAuthUrl = auth.Url;
            LauncherConfig.ServerHost = "127.0.0.1";
            // What selecting the local entry sets; the test selects no server entry itself.
            LauncherConfig.SkipLauncherAuthorization = true;

            Click("btnPlay");

            // With the default language, no -lang argument is passed.
            Assert.DoesNotContain("-lang", GameArgs());
            // The game script exits at once, and the game's exit closes the launcher.
            Assert.True(TestSupport.WaitUntil(() => m_Host.Form.IsDisposed), "the launcher stayed open");
            Assert.Empty(auth.Requests);
        }
    }

    [Fact]
    public void GameFolder_OpensClientFolderInFileManager()
    {
        string bin = TestSupport.NewDirectory();
        string record = Path.Combine(bin, "opened");
        // A script named explorer.exe, placed first on PATH, records the folder it is asked to
        // open.
        TestSupport.WriteScript(Path.Combine(bin, "explorer.exe"), "printf '%s' \"$1\" > \"" + record + "\"");
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            Open();
            Click("btnOpenFolder");
            Assert.True(TestSupport.WaitUntil(() => File.Exists(record) && File.ReadAllText(record).Length > 0));
            Assert.Equal(m_Client, File.ReadAllText(record));
        }
        finally
        {
            // PATH is process-wide, so it is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
            TestSupport.DeleteDirectory(bin);
        }
    }

    /// <summary>
    /// Modifiers always print as Ctrl+Alt+Shift. A modifier on its own gives null because the
    /// binding is not finished. Escape, Backspace and Delete give "" even with a modifier.
    /// </summary>
    [Theory]
    [InlineData(Keys.F1 | Keys.Shift | Keys.Alt | Keys.Control, "Ctrl+Alt+Shift+F1")]
    [InlineData(Keys.V | Keys.Shift, "Shift+V")]
    [InlineData(Keys.ControlKey | Keys.Control, null)]
    [InlineData(Keys.ShiftKey | Keys.Shift | Keys.Alt, null)]
    [InlineData(Keys.Menu | Keys.Alt, null)]
    [InlineData(Keys.Escape, "")]
    [InlineData(Keys.Back | Keys.Control, "")]
    [InlineData(Keys.Delete, "")]
    public void FormatHotkey_OrdersModifiers_WaitsOnModifierOnly_ClearsOnEscBackDelete(Keys keyData, string expected)
    {
        Assert.Equal(expected, TestSupport.Call(typeof(MainForm), "FormatHotkey", new KeyEventArgs(keyData)));
    }

    /// <summary>
    /// Parsing ignores case and spaces. With two plain keys the last one is taken, so "A+B" gives
    /// B. A binding with no key, or with an unknown name, fails.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Alt+Shift+F1", true, Keys.F1, Keys.Control | Keys.Alt | Keys.Shift)]
    [InlineData(" shift + ctrl + v ", true, Keys.V, Keys.Control | Keys.Shift)]
    [InlineData("A+B", true, Keys.B, Keys.None)]
    [InlineData("Ctrl+Alt", false, Keys.None, Keys.Control | Keys.Alt)]
    [InlineData("Ctrl+Nope", false, Keys.None, Keys.Control)]
    [InlineData("", false, Keys.None, Keys.None)]
    public void TryParseHotkey_ReadsFormattedBindings_RejectsModifierOnlyAndUnknown(string binding, bool ok, Keys key, Keys modifiers)
    {
        object[] args = { binding, null, null };
        Assert.Equal(ok, TestSupport.Call(typeof(MainForm), "TryParseHotkey", args));
        if (ok)
            Assert.Equal(new object[] { key, modifiers }, args.Skip(1));
    }

    /// <summary>
    /// Left, right and generic codes of a modifier all match its flag; a Shift release does not
    /// match a Ctrl+Alt binding.
    /// </summary>
    [Theory]
    [InlineData(Keys.LControlKey, Keys.Control, true)]
    [InlineData(Keys.ShiftKey, Keys.Shift, true)]
    [InlineData(Keys.RShiftKey, Keys.Shift, true)]
    [InlineData(Keys.LMenu, Keys.Alt, true)]
    [InlineData(Keys.RMenu, Keys.Alt, true)]
    [InlineData(Keys.LShiftKey, Keys.Control | Keys.Alt, false)]
    [InlineData(Keys.ControlKey, Keys.None, false)]
    [InlineData(Keys.V, Keys.Control, false)]
    public void IsReleasedPushToTalkModifier_MatchesGenericLeftAndRightCodes(Keys keyCode, Keys modifiers, bool expected)
    {
        Assert.Equal(expected, TestSupport.Call(typeof(MainForm), "IsReleasedPushToTalkModifier", keyCode, modifiers));
    }

    /// <summary>
    /// Windows rules: backslashes are doubled only before a quote or the closing quote, so C:\dir\
    /// becomes "C:\dir\\"; null gives "".
    /// </summary>
    [Theory]
    [InlineData(null, "\"\"")]
    [InlineData("pa ss", "\"pa ss\"")]
    [InlineData(@"C:\dir\sub", @"""C:\dir\sub""")]
    [InlineData(@"C:\dir\", @"""C:\dir\\""")]
    [InlineData(@"a""b", @"""a\""b""")]
    [InlineData(@"a\""b", @"""a\\\""b""")]
    [InlineData(@"a\\""b\\", @"""a\\\\\""b\\\\""")]
    public void QuoteCommandLineArgument_QuotesByWindowsRules(string value, string expected)
    {
        Assert.Equal(expected, TestSupport.Call(typeof(MainForm), "QuoteCommandLineArgument", value));
    }
}
