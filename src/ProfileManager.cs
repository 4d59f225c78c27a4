/*
 * Stores launcher login profiles in an XML file inside the client directory. LoadProfiles reads
 * profile elements into AccountProfile objects, base64-decoding account and password when an
 * element is marked that way, and falls back to a single Default profile when the file is missing,
 * unreadable or empty. SaveProfiles writes the whole list back as hand-built XML, always
 * base64-encoding accounts and flagging the selected name. EscapeXml and the two base64 helpers
 * serve both directions.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace ObviTia
{
    /// <summary>
    /// New profiles start with SavePassword on, but a loaded profile without that attribute gets it
    /// off, because LoadProfiles accepts only the exact text true.
    /// </summary>
    public class AccountProfile
    {
        public string ProfileName { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public bool AutoLogin { get; set; }
        public bool SavePassword { get; set; }
        public bool FastLogin { get; set; }
        public bool IsSelected { get; set; }

        public AccountProfile()
        {
            ProfileName = "Default";
            Account = "";
            Password = "";
            AutoLogin = false;
            SavePassword = true;
            FastLogin = false;
            IsSelected = false;
        }

        /// <summary>
        /// Shows, for example, Main (player1) when an account is set, and otherwise only the
        /// profile name.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Account))
            {
                return string.Format("{0} ({1})", ProfileName, Account);
            }
            return ProfileName;
        }
    }

    public static class ProfileManager
    {
        public static string LauncherProfilesXmlPath(string clientDir)
        {
            return Path.Combine(clientDir, "aresuo-profiles.xml");
        }

        public static List<AccountProfile> LoadProfiles(string clientDir)
        {
            List<AccountProfile> profiles = new List<AccountProfile>();
            string xmlPath = LauncherProfilesXmlPath(clientDir);
            
            if (!File.Exists(xmlPath))
            {
                // Create a default profile if none exists
                profiles.Add(new AccountProfile { ProfileName = "Default" });
                return profiles;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops loading from fetching external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(xmlPath);

                // The root-level layout is tried first; if it yields nothing, profile elements
                // under any server_profile element anywhere in the document are used instead.
                XmlNodeList nodes = doc.SelectNodes("/profiles/profile");
                if (nodes == null || nodes.Count == 0)
                {
                    nodes = doc.SelectNodes("//server_profile/profile");
                }

                if (nodes != null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        AccountProfile profile = new AccountProfile();
                        profile.ProfileName = node.Attributes["name"] != null ? node.Attributes["name"].Value : "Profile";
                        
                        // This flag and the four options below count as set only for the exact
                        // lowercase value true; True or 1 reads as false.
                        bool isBase64 = node.Attributes["base64encrypted"] != null && node.Attributes["base64encrypted"].Value == "true";
                        
                        string accRaw = node.Attributes["account"] != null ? node.Attributes["account"].Value : "";
                        string pwRaw = node.Attributes["password"] != null ? node.Attributes["password"].Value : "";
                        
                        // Decoding applies to both fields together, and a value that is not valid
                        // base64 comes back unchanged.
                        profile.Account = isBase64 ? DecodeBase64(accRaw) : accRaw;
                        profile.Password = isBase64 ? DecodeBase64(pwRaw) : pwRaw;
                        
                        profile.AutoLogin = node.Attributes["optionautologin"] != null && node.Attributes["optionautologin"].Value == "true";
                        profile.SavePassword = node.Attributes["optionsavepassword"] != null && node.Attributes["optionsavepassword"].Value == "true";
                        profile.FastLogin = node.Attributes["optionfastlogin"] != null && node.Attributes["optionfastlogin"].Value == "true";
                        profile.IsSelected = node.Attributes["isselected"] != null && node.Attributes["isselected"].Value == "true";
                        
                        profiles.Add(profile);
                    }
                }
            }
            catch
            {
                // Suppress parse exceptions gracefully
            }

            // Profiles read before a parse error are kept; only a completely empty result is
            // replaced by Default.
            if (profiles.Count == 0)
            {
                profiles.Add(new AccountProfile { ProfileName = "Default" });
            }

            return profiles;
        }

        public static bool SaveProfiles(string clientDir, List<AccountProfile> profiles, string selectedProfileName, out string error)
        {
            error = null;
            try
            {
                string xmlPath = LauncherProfilesXmlPath(clientDir);
                string dir = Path.GetDirectoryName(xmlPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                StringBuilder xmlBuilder = new StringBuilder();
                xmlBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                // The root's selected attribute records the name as given, while each profile's
                // isselected flag compares names ignoring case, so Default and default both match.
                xmlBuilder.AppendLine(string.Format("<profiles selected=\"{0}\">", EscapeXml(selectedProfileName)));
                
                foreach (var profile in profiles)
                {
                    bool isProfSelected = string.Equals(profile.ProfileName, selectedProfileName, StringComparison.OrdinalIgnoreCase);
                    
                    // Base64 output uses only letters, digits, plus, slash and equals, so these
                    // values go into attributes without escaping.
                    string encAcc = EncodeBase64(profile.Account);
                    // A password is kept on disk only when its profile asks to save it.
                    string encPw = profile.SavePassword ? EncodeBase64(profile.Password) : "";
                    
                    xmlBuilder.AppendLine(string.Format("    <profile name=\"{0}\" base64encrypted=\"true\" account=\"{1}\" password=\"{2}\" optionautologin=\"{3}\" optionsavepassword=\"{4}\" optionfastlogin=\"{5}\" isselected=\"{6}\"/>",
                        EscapeXml(profile.ProfileName),
                        encAcc,
                        encPw,
                        profile.AutoLogin ? "true" : "false",
                        profile.SavePassword ? "true" : "false",
                        profile.FastLogin ? "true" : "false",
                        isProfSelected ? "true" : "false"));
                }
                
                xmlBuilder.AppendLine("</profiles>");

                // Write as UTF-8 without BOM
                UTF8Encoding utf8NoBom = new UTF8Encoding(false);
                // Overwrites the whole file in one call; on any failure the exception message goes
                // to error and false is returned.
                File.WriteAllText(xmlPath, xmlBuilder.ToString(), utf8NoBom);

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static string EncodeBase64(string text)
        {
            // Null and empty both map to an empty attribute.
            if (string.IsNullOrEmpty(text)) return "";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(bytes);
        }

        private static string DecodeBase64(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            try
            {
                byte[] bytes = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                // Invalid base64, such as a plain-text value under a true flag, is returned
                // exactly as it was read.
                return text;
            }
        }

        private static string EscapeXml(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Ampersand is replaced first, because otherwise the & inside later entities would be
            // escaped again and < would become &amp;lt; instead of &lt;.
            return text.Replace("&", "&amp;")
                       .Replace("<", "&lt;")
                       .Replace(">", "&gt;")
                       .Replace("\"", "&quot;")
                       .Replace("'", "&apos;");
        }
    }
}
