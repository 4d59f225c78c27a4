using System;
using System.IO;
using Xunit;

namespace ObviTia.Tests;

[Collection(LauncherCollection.Name)]
public class LauncherConfigTests : IDisposable
{
    private readonly string m_Dir = TestSupport.NewDirectory();

    public LauncherConfigTests()
    {
        TestSupport.ResetConfig();
    }

    public void Dispose()
    {
        TestSupport.ResetConfig();
        TestSupport.DeleteDirectory(m_Dir);
    }

    private string Ini(params string[] lines)
    {
        string path = Path.Combine(m_Dir, "pritavel.ini");
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void LoadConfig_SkipsComments_IgnoresKeyCase_LastRepeatWins_KeepsOnBadNumbers()
    {
        // '#' and ';' lines are skipped. Port= sets ServerPort with no range check, so 70000 is
        // kept, and the later SERVERPORT=abc is dropped rather than resetting it. ManifestUrl
        // splits at the first '=' only.
        Ini("# ServerHost=commented", "; Port=1", "HOST=first", "  serverhost = second ", "not a setting",
            "Port=70000", "SERVERPORT=abc", "AuthPort=x", "MicrophoneEnabled=False", "PushToTalkHotkey=Ctrl+F1", "ManifestUrl=http://a=b/");
        LauncherConfig.LoadConfig(m_Dir);

        Assert.Equal("second", LauncherConfig.ServerHost);
        Assert.Equal(70000, LauncherConfig.ServerPort);
        Assert.Equal(LauncherConfig.DefaultAuthPort, LauncherConfig.AuthPort);
        Assert.False(LauncherConfig.MicrophoneEnabled);
        Assert.Equal("Ctrl+F1", LauncherConfig.PushToTalkHotkey);
        Assert.Equal("http://a=b/", LauncherConfig.ManifestUrl);
    }

    [Theory]
    [InlineData("VoiceEngine=WEBRTC", "VoiceEngine", "webrtc")]
    [InlineData("VoiceEngine=webrtcx", "VoiceEngine", "legacy")]
    [InlineData("language=RU", "Language", "ru")]
    [InlineData("Language=de", "Language", "en")]
    public void LoadConfig_NormalisesVoiceEngineAndLanguage(string line, string field, string expected)
    {
        // A sentinel proves LoadConfig wrote the field; values it does not know fall back to
        // "legacy" or "en".
        TestSupport.Set(typeof(LauncherConfig), field, "unset");
        Ini(line);
        LauncherConfig.LoadConfig(m_Dir);
        Assert.Equal(expected, TestSupport.Get<string>(typeof(LauncherConfig), field));
    }

    [Fact]
    public void SaveConfigValue_ReplacesInPlace_AppendsMissing_KeepsComments()
    {
        string path = Ini("# launcher settings", "selectedserver = Old", "#Language=ru", "Other=1");
        LauncherConfig.SaveSelectedServer(m_Dir, "New");
        LauncherConfig.SaveLanguage(m_Dir, "RU");
        // An empty name is not saved: the file and SelectedServerName keep "New".
        LauncherConfig.SaveSelectedServer(m_Dir, "");

        // The existing key is rewritten on its own line in canonical case, "#Language" is not
        // matched, and the missing Language is appended in lower case.
        Assert.Equal(new[] { "# launcher settings", "SelectedServer=New", "#Language=ru", "Other=1", "Language=ru" },
            File.ReadAllLines(path));
        Assert.Equal("New", LauncherConfig.SelectedServerName);
    }

    /// <summary>
    /// Without VoiceUrl, a loopback host gives ws on port 8766 and any other host the wss default;
    /// an explicit ws URL to a public address throws.
    /// </summary>
    [Theory]
    [InlineData("", "127.0.0.1", "ws://127.0.0.1:8766/voice/")]
    [InlineData("", "LocalHost", "ws://localhost:8766/voice/")]
    [InlineData("", "203.0.113.10", "wss://shard.example/voice/")]
    [InlineData("wss://voice.example:9443/v", "127.0.0.1", "wss://voice.example:9443/v")]
    [InlineData("ws://192.168.1.175:8766/voice/", "203.0.113.10", "ws://192.168.1.175:8766/voice/")]
    [InlineData("ws://203.0.113.10/voice/", "127.0.0.1", null)]
    public void GetVoiceEndpoint_ExplicitUrlWins_DefaultsFollowHost_PublicWsRefused(string voiceUrl, string host, string expected)
    {
        LauncherConfig.VoiceUrl = voiceUrl;
        LauncherConfig.ServerHost = host;
        if (expected == null)
            Assert.Throws<InvalidOperationException>(() => LauncherConfig.GetVoiceEndpoint());
        else
            Assert.Equal(new Uri(expected), LauncherConfig.GetVoiceEndpoint());
    }

    [Theory]
    [InlineData("ws://127.0.0.1:1/", true)]
    [InlineData("ws://localhost/", true)]
    [InlineData("ws://10.2.3.4/", true)]
    [InlineData("ws://172.16.0.1/", true)]
    [InlineData("ws://172.32.0.1/", false)]
    [InlineData("ws://192.168.0.1/", true)]
    [InlineData("ws://192.169.0.1/", false)]
    [InlineData("ws://8.8.8.8/", false)]
    [InlineData("ws://[fd00::1]/", false)]
    [InlineData("wss://127.0.0.1/", false)]
    public void IsAllowedInsecureLocalEndpoint_OnlyWsOnLoopbackOrPrivateIPv4(string url, bool expected)
    {
        Assert.Equal(expected, LauncherConfig.IsAllowedInsecureLocalEndpoint(new Uri(url)));
    }
}
