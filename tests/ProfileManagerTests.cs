using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace ObviTia.Tests;

public class ProfileManagerTests : IDisposable
{
    private readonly string m_Dir = TestSupport.NewDirectory();

    public void Dispose()
    {
        TestSupport.DeleteDirectory(m_Dir);
    }

    // Name, account, password, auto login, save password, fast login, selected.
    private static string Describe(AccountProfile p)
    {
        // Booleans print as "True"/"False", so the expected strings spell them that way.
        return string.Join("|", p.ProfileName, p.Account, p.Password, p.AutoLogin, p.SavePassword, p.FastLogin, p.IsSelected);
    }

    private static string B64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("<profiles><profile name=\"A\"")]
    [InlineData("<profiles/>")]
    public void LoadProfiles_MissingEmptyOrBrokenFile_GivesOneDefault(string content)
    {
        if (content != null)
            File.WriteAllText(ProfileManager.LauncherProfilesXmlPath(m_Dir), content);
        AccountProfile only = Assert.Single(ProfileManager.LoadProfiles(m_Dir));
        Assert.Equal("Default", only.ProfileName);
    }

    [Theory]
    [InlineData("<profiles>{0}</profiles>")]
    [InlineData("<launcher><server_profile name=\"s\">{0}</server_profile></launcher>")]
    public void LoadProfiles_ReadsBothLayouts_Base64AndPlainValues_ExactTrueFlags(string layout)
    {
        // "Enc" decodes because base64encrypted is "true". Its save-password flag stays False
        // because only lower-case "true" counts. "Plain" has no flag, so its values load as
        // written, still Base64 text. The third profile has no name and gets "Profile". Its
        // account is not Base64, so it is kept raw, and the missing password loads empty.
        string profiles =
            "<profile name=\"Enc\" base64encrypted=\"true\" account=\"" + B64("ädmin") + "\" password=\"" + B64("p&w") + "\" optionautologin=\"true\" optionsavepassword=\"True\" isselected=\"true\"/>" +
            "<profile name=\"Plain\" account=\"" + B64("bob") + "\" password=\"" + B64("x") + "\" optionfastlogin=\"true\"/>" +
            "<profile base64encrypted=\"true\" account=\"not*base64\"/>";
        // The same profiles are also nested under launcher/server_profile to show both layouts are
        // read.
        File.WriteAllText(ProfileManager.LauncherProfilesXmlPath(m_Dir), string.Format(layout, profiles));

        List<AccountProfile> loaded = ProfileManager.LoadProfiles(m_Dir);

        Assert.Equal(new[] { "Enc|ädmin|p&w|True|False|False|True", "Plain|" + B64("bob") + "|" + B64("x") + "|False|False|True|False",
            "Profile|not*base64||False|False|False|False" }, loaded.ConvertAll(Describe));
    }

    [Fact]
    public void SaveProfiles_EscapesNames_EncodesValues_MarksSelectedIgnoringCase_RoundTrips()
    {
        List<AccountProfile> profiles = new List<AccountProfile>
        {
            new AccountProfile { ProfileName = "A&B <\"q\"> 'x'", Account = "acc", Password = "sëcret\"<", AutoLogin = true },
            new AccountProfile { ProfileName = "Second", Account = "", Password = "not kept", SavePassword = false, FastLogin = true }
        };
        string error;
        // "SECOND" selects "Second": the name match ignores case.
        Assert.True(ProfileManager.SaveProfiles(m_Dir, profiles, "SECOND", out error));
        Assert.Null(error);
        // The password must not appear as plain text in the file.
        Assert.DoesNotContain("sëcret", File.ReadAllText(ProfileManager.LauncherProfilesXmlPath(m_Dir)));

        List<AccountProfile> loaded = ProfileManager.LoadProfiles(m_Dir);

        Assert.Equal(new[] { "A&B <\"q\"> 'x'|acc|sëcret\"<|True|True|False|False", "Second|||False|False|True|True" }, loaded.ConvertAll(Describe));
    }

    [Fact]
    public void SaveProfiles_UnwritableFolder_ReturnsFalseWithError()
    {
        // A file where the folder should be makes the save fail with an error instead of throwing.
        string file = Path.Combine(m_Dir, "blocker");
        File.WriteAllText(file, "");
        string error;
        Assert.False(ProfileManager.SaveProfiles(file, new List<AccountProfile> { new AccountProfile() }, "Default", out error));
        Assert.False(string.IsNullOrEmpty(error));
    }
}
