/*
 * A Windows Forms launcher for a game client, built around this one form. On load it reads the
 * saved configuration, account profiles, server list and audio devices. It then starts file
 * verification on a background thread through UpdaterEngine, and a successful check enables Play.
 * Play saves the profile, authorizes with the server unless a local server is selected, and starts
 * the client process with command-line arguments. While the game runs, a voice client and a
 * microphone monitor run, and a global keyboard hook decides when captured audio frames are sent.
 * Background work reaches the controls only through Invoke or BeginInvoke, and the flags m_IsBusy,
 * m_IsReadyToPlay and m_LaunchWhenReady coordinate verification with launching.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ObviTia
{
    public class MainForm : Form
    {
        /// <summary>
        /// Root folder of the game installation, which holds the client executable and the saved
        /// settings. The parameterless constructor leaves it null, and then MainForm_Load stops
        /// after filling the server list, so no configuration, profiles or verification are loaded.
        /// </summary>
        private readonly string m_ClientDirectory;
        
        // UI Controls
        private TabControl tabMain;
        private TabPage tabLauncher;
        private TabPage tabMicrophone;
        private Panel pnlHeader;
        private Label lblTitle;
        private Label lblSubtitle;
        private Label lblServerStatus;
        private Label lblVersionInfo;

        private GroupBox grpAccount;
        private Label lblProfile;
        private Label lblSavePassword;
        private Label lblShowPassword;
        private ComboBox cmbProfiles;
        private Button btnNewProfile;
        private Button btnDeleteProfile;
        
        private Label lblAccount;
        private TextBox txtAccount;
        private Label lblPassword;
        private TextBox txtPassword;
        private CheckBox chkSavePassword;
        private CheckBox chkShowPassword;
        private ComboBox cmbServers;
        private CheckBox chkAutoLogin;
        private CheckBox chkFastLogin;

        private Label lblStatusMessage;
        private ProgressBar progressBar;
        private Label lblProgressDetails;
        private TextBox txtLog;

        private Button btnPlay;
        private Button btnCheckFiles;
        private Button btnOpenFolder;
        private Button btnCancel;
        private CheckBox chkFullCheck;
        private GroupBox grpMicrophone;
        private Label lblMicrophoneDevice;
        private Label lblOutputDevice;
        private Label lblMicrophoneLevel;
        private Label lblMicrophoneStatus;
        private ComboBox cmbMicrophones;
        private ComboBox cmbOutputDevices;
        private Button btnRefreshMicrophones;
        private Label lblVoiceStatus;
        private Label lblMicrophoneCaptureStatus;
        /// <summary>
        /// Shows the full voice status when it hovers over lblVoiceStatus, because that label uses
        /// AutoEllipsis and can cut long messages short.
        /// </summary>
        private ToolTip m_VoiceStatusToolTip;
        private ProgressBar microphoneLevelBar;
        private Label lblHotkeys;
        private Label lblPushToTalkHotkey;
        private TextBox txtPushToTalkHotkey;
        private Button btnToggleMicrophone;
        /// <summary>
        /// Ticks every 50 ms to redraw the level bar. It is started only when a monitor opens and
        /// stopped whenever the monitor is torn down.
        /// </summary>
        private Timer microphoneMeterTimer;
        /// <summary>
        /// Ticks every 500 ms while a game process is tracked, so that the game window's title can
        /// be rewritten.
        /// </summary>
        private Timer m_WindowTitleTimer;
        /// <summary>
        /// Re-checks the selected server every 30 seconds. It is created in MainForm_Load and
        /// disposed when the form closes.
        /// </summary>
        private Timer m_ServerStatusTimer;
        /// <summary>
        /// Captures audio from the selected input device and feeds both the level meter and the
        /// voice client. It is null whenever the meter is paused.
        /// </summary>
        private WaveInLevelMonitor m_MicrophoneMonitor;
        private MicroDVoiceClient m_VoiceClient;
        /// <summary>
        /// Created only when the voice engine is webrtc, and disposed together with the voice
        /// client in StopVoiceClient.
        /// </summary>
        private IRtcHost m_RtcHost;
        private GlobalKeyboardHook m_KeyboardHook;
        /// <summary>
        /// Replaced by a new instance for each verification run. SaveCurrentProfiles and
        /// LaunchClassicUOClient also create one on demand to write client settings, and the Cancel
        /// button cancels whichever instance is current.
        /// </summary>
        private UpdaterEngine m_Updater;
        /// <summary>
        /// Set from just before the client starts until ReleaseGameProcess runs. IsGameRunning and
        /// the window-title timer both read it.
        /// </summary>
        private Process m_GameProcess;
        /// <summary>
        /// Set when the user closes the launcher while the game is running. It stops a second close
        /// attempt from starting another shutdown, and it keeps GameProcess_Exited from closing the
        /// form on its own. It goes back to false if the game could not be closed.
        /// </summary>
        private volatile bool m_IsClosing;
        private Thread m_WorkThread;

        /// <summary>
        /// True while a verification thread is running. It is set in StartVerificationProcess and
        /// cleared only in the UI-thread block at the end of that thread.
        /// </summary>
        private bool m_IsBusy;

        /// <summary>
        /// Set by SetReadyState and cleared by SetErrorState and at the start of each verification
        /// run. BtnPlay_Click launches directly only when it is true.
        /// </summary>
        private bool m_IsReadyToPlay;
        /// <summary>
        /// A pending Play request made while the files were not ready. It is volatile because the
        /// verification thread reads and clears it. Each request is used at most once: the ready
        /// path or the final UI block resets it.
        /// </summary>
        private volatile bool m_LaunchWhenReady;
        private List<AccountProfile> m_Profiles;
        /// <summary>
        /// While true, Credentials_Changed ignores control events. This stops the partly filled
        /// fields of a profile being loaded from being written back into it.
        /// </summary>
        private bool m_IsLoadingProfile;
        /// <summary>
        /// Guards against reentry. SaveCurrentProfiles returns at once while it is set, and
        /// Credentials_Changed ignores events raised during a save.
        /// </summary>
        private bool m_IsSavingProfile;
        private bool m_IsSelfUpdating;
        /// <summary>
        /// Shared by both device combo boxes. It stops a list refresh from saving a device choice
        /// or restarting the monitor.
        /// </summary>
        private bool m_IsLoadingMicrophones;
        private bool m_MicrophoneEnabled = true;
        /// <summary>
        /// Effective push-to-talk state, never true while the microphone is disabled. The keyboard
        /// hook handler writes it and the audio frame handler reads it, so it is volatile.
        /// </summary>
        private volatile bool m_IsPushToTalkPressed;
        /// <summary>
        /// True while the hotkey text box has focus. During that time key presses define a new
        /// binding instead of triggering push-to-talk.
        /// </summary>
        private volatile bool m_IsAssigningHotkey;
        /// <summary>
        /// Key and modifiers of the most recent push-to-talk press, kept so that the matching
        /// release can be recognized.
        /// </summary>
        private Keys m_PushToTalkKey;
        private Keys m_PushToTalkModifiers;
        private bool m_IsLoadingLanguage;
        /// <summary>
        /// Incremented for each status check. A reply updates the label only if its id is still the
        /// latest, so a slow older reply cannot overwrite a newer one.
        /// </summary>
        private int m_ServerStatusRequestId;
        /// <summary>
        /// Item stored in the server combo box. ToString returns Name, which is the text the list
        /// displays.
        /// </summary>
        private sealed class ServerEndpoint
        {
            public readonly string Name;
            public readonly string Host;
            public readonly int Port;

            public ServerEndpoint(string name, string host, int port)
            {
                Name = name;
                Host = host;
                Port = port;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        private System.ComponentModel.IContainer components = null;
        private Label lblConnection;
        private Label lblLanguage;
        private ComboBox cmbLanguage;
        private PictureBox brameroLogo;
        /// <summary>
        /// Win32 call that renames another process's window; the window-title timer uses it on the
        /// game window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr windowHandle, string windowTitle);

        /// <summary>
        /// Localized strings looked up by culture. Localized falls back to a caller-supplied
        /// default when a key is missing.
        /// </summary>
        private static readonly System.Resources.ResourceManager m_Strings = new System.Resources.ResourceManager("ObviTia.LauncherStrings", typeof(MainForm).Assembly);
        /// <summary>
        /// Russian strings read once from a satellite assembly next to the executable. The field is
        /// null when that file is missing or cannot be read.
        /// </summary>
        private static readonly System.Resources.ResourceSet m_RussianStrings = LoadRussianStrings();

        /// <summary>
        /// Leaves m_ClientDirectory null. The icon is read from the executable only outside design
        /// mode, because in the designer the executable path is not this launcher's.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InitializeLanguageSelector();
            if (System.ComponentModel.LicenseManager.UsageMode != System.ComponentModel.LicenseUsageMode.Designtime)
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        }

        /// <summary>
        /// Normal entry point. The directory is stored before InitializeComponent runs, so every
        /// handler sees it.
        /// </summary>
        public MainForm(string clientDirectory)
        {
            m_ClientDirectory = clientDirectory;
            InitializeComponent();
            InitializeLanguageSelector();
            if (System.ComponentModel.LicenseManager.UsageMode != System.ComponentModel.LicenseUsageMode.Designtime)
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        }

        /// <summary>
        /// The order matters here. The server list is filled before the early return so the combo
        /// box is never empty. The configuration must be loaded before anything reads
        /// LauncherConfig. SelectConfiguredServer raises the server-change handler, which saves the
        /// server choice and starts a status check; at that point m_Profiles is still null, so that
        /// handler skips the profile save.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            LoadServerEndpoints();
            if (string.IsNullOrEmpty(m_ClientDirectory))
                return;

            LauncherConfig.LoadConfig(m_ClientDirectory);
            SetLanguage(LauncherConfig.Language, false);
            m_MicrophoneEnabled = LauncherConfig.MicrophoneEnabled;
            txtPushToTalkHotkey.Text = DisplayHotkey(LauncherConfig.PushToTalkHotkey);
            RefreshMicrophoneDevices();
            RefreshOutputDevices();
            ApplyMicrophoneEnabledState();
            InstallKeyboardHook();
            SelectConfiguredServer();

            AppendLog("Bramero UO Launcher started.");
            AppendLog("Working directory: " + m_ClientDirectory);

            LoadProfilesToUI();
            // This check supersedes the one started during server selection, because it takes a
            // newer request id and only the latest reply is shown.
            CheckServerOnlineAsync();
            m_ServerStatusTimer = new Timer();
            // 30000 ms, so the status is polled every 30 seconds. Timer ticks pass showChecking as
            // false, so the label keeps its last result instead of flashing "Checking..." each
            // time.
            m_ServerStatusTimer.Interval = 30000;
            m_ServerStatusTimer.Tick += ServerStatusTimer_Tick;
            m_ServerStatusTimer.Start();

            // File verification starts on every launch, once the form's message loop runs, so that
            // its worker's log lines are marshalled to the UI thread.
            BeginInvoke((MethodInvoker)delegate { StartVerificationProcess(); });
        }

        /// <summary>
        /// The handler is attached only after the first selection is made, and the loading flag is
        /// set as well. This way filling the list never saves a language, and the form starts in
        /// English until MainForm_Load applies the saved language.
        /// </summary>
        private void InitializeLanguageSelector()
        {
            m_IsLoadingLanguage = true;
            cmbLanguage.Items.Add("English");
            cmbLanguage.Items.Add("Русский");
            cmbLanguage.SelectedIndex = 0;
            cmbLanguage.SelectedIndexChanged += CmbLanguage_SelectedIndexChanged;
            m_IsLoadingLanguage = false;
            ApplyLanguage("en");
        }

        private void CmbLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_IsLoadingLanguage)
                return;

            // Index 1 is the Russian entry and every other index means English. The choice is
            // saved only when a client directory is known.
            string language = cmbLanguage.SelectedIndex == 1 ? "ru" : "en";
            ApplyLanguage(language);
            if (!string.IsNullOrEmpty(m_ClientDirectory))
                LauncherConfig.SaveLanguage(m_ClientDirectory, language);
        }

        /// <summary>
        /// The loading flag suppresses the combo handler, so saving happens only when the save
        /// parameter asks for it; MainForm_Load passes false.
        /// </summary>
        private void SetLanguage(string language, bool save)
        {
            m_IsLoadingLanguage = true;
            cmbLanguage.SelectedIndex = string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            m_IsLoadingLanguage = false;
            ApplyLanguage(language);
            if (save && !string.IsNullOrEmpty(m_ClientDirectory))
                LauncherConfig.SaveLanguage(m_ClientDirectory, language);
        }

        /// <summary>
        /// Any value other than "ru" (ignoring case) selects English.
        /// </summary>
        private void ApplyLanguage(string language)
        {
            System.Globalization.CultureInfo culture = string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase)
                ? System.Globalization.CultureInfo.GetCultureInfo("ru")
                : System.Globalization.CultureInfo.GetCultureInfo("en");

            Text = Localized("FormTitle", "Bramero UO - Game Launcher", culture);
            tabLauncher.Text = Localized("TabLauncher", "Launcher", culture);
            tabMicrophone.Text = Localized("TabMicrophone", "Microphone", culture);
            lblSubtitle.Text = Localized("Subtitle", "Official Game Launcher BrameroUO/Razor", culture);
            grpAccount.Text = Localized("AccountProfile", " Account Profile ", culture);
            lblProfile.Text = Localized("Profile", "Profile:", culture);
            btnNewProfile.Text = Localized("Create", "+ Create", culture);
            btnDeleteProfile.Text = Localized("Delete", "Delete", culture);
            lblAccount.Text = Localized("Account", "Account:", culture);
            lblPassword.Text = Localized("Password", "Password:", culture);
            lblSavePassword.Text = Localized("SavePassword", "Save password", culture);
            lblShowPassword.Text = Localized("ShowPassword", "Show password", culture);
            lblConnection.Text = Localized("Connection", "Connection:", culture);
            lblLanguage.Text = Localized("Language", "Language:", culture);
            chkAutoLogin.Text = Localized("AutoLogin", "Auto Login", culture);
            chkFastLogin.Text = Localized("FastLogin", "Fast Login", culture);
            chkFullCheck.Text = Localized("FullCheck", "Full file verification", culture);
            btnOpenFolder.Text = Localized("GameFolder", "Game folder", culture);
            btnCheckFiles.Text = Localized("CheckAgain", "Check again", culture);
            btnCancel.Text = Localized("Cancel", "Cancel", culture);
            // Left alone while the game runs, so the "GAME RUNNING" caption set at launch survives
            // a language switch.
            if (!IsGameRunning())
                btnPlay.Text = Localized("Play", "PLAY", culture);
            lblMicrophoneDevice.Text = Localized("InputDevice", "Input device:", culture);
            btnRefreshMicrophones.Text = Localized("Refresh", "Refresh", culture);
            lblOutputDevice.Text = Localized("OutputDevice", "Output device:", culture);
            lblMicrophoneLevel.Text = Localized("MicrophoneLevel", "Microphone level:", culture);
            // The meter and voice labels are reset only when nothing live is writing to them, so a
            // current status such as "Listening to: ..." is kept.
            if (m_MicrophoneMonitor == null)
                lblMicrophoneCaptureStatus.Text = Localized("MeterPaused", "Meter paused.", culture);
            if (m_VoiceClient == null)
                lblVoiceStatus.Text = Localized("VoiceNotConnected", "Voice: not connected", culture);
            lblHotkeys.Text = Localized("Hotkeys", "Hotkeys", culture);
            lblPushToTalkHotkey.Text = Localized("PushToTalk", "Push-to-talk:", culture);
            btnToggleMicrophone.Text = GetMicrophoneToggleText(culture);
            m_VoiceStatusToolTip.SetToolTip(lblVoiceStatus, lblVoiceStatus.Text);
        }

        /// <summary>
        /// While the microphone is enabled, the fallback is the button's current text. If no
        /// resource entry exists, the caption from InitializeComponent stays as it is.
        /// </summary>
        private string GetMicrophoneToggleText(System.Globalization.CultureInfo culture)
        {
            return m_MicrophoneEnabled
                ? Localized("ToggleMicrophone", btnToggleMicrophone.Text, culture)
                : Localized("ToggleMicrophoneOn", "TURN ON MIC AND UNMUTE ALL", culture);
        }

        /// <summary>
        /// Lookup runs in order: the embedded Russian set (only for Russian and only when loaded),
        /// then the ResourceManager for the culture, then the fallback. For example, key "Play"
        /// with culture "en" and no entry found returns "PLAY".
        /// </summary>
        private static string Localized(string key, string fallback, System.Globalization.CultureInfo culture)
        {
            if (string.Equals(culture.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase) && m_RussianStrings != null)
            {
                string embedded = m_RussianStrings.GetString(key);
                if (embedded != null)
                    return embedded;
            }

            return m_Strings.GetString(key, culture) ?? fallback;
        }

        /// <summary>
        /// Any failure, whether a missing file, a load error or a missing resource stream, returns
        /// null, and Localized then falls back to the ResourceManager.
        /// </summary>
        private static System.Resources.ResourceSet LoadRussianStrings()
        {
            string satelliteAssembly = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(MainForm).Assembly.Location),
                "ObviTia.resources.dll");
            if (!System.IO.File.Exists(satelliteAssembly))
                return null;

            try
            {
                var assembly = System.Reflection.Assembly.LoadFrom(satelliteAssembly);
                System.IO.Stream stream = assembly.GetManifestResourceStream("ObviTia.LauncherStrings.ru.resources");
                return stream == null ? null : new System.Resources.ResourceSet(stream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Exactly two entries: index 0 is the main server and index 1 is the local server.
        /// SelectConfiguredServer falls back to index 0.
        /// </summary>
        private void LoadServerEndpoints()
        {
            cmbServers.Items.Clear();
            cmbServers.Items.Add(new ServerEndpoint("BrameroUO Main", LauncherConfig.DefaultServerHost, LauncherConfig.DefaultServerPort));
            cmbServers.Items.Add(new ServerEndpoint(LauncherConfig.LocalServerName, LauncherConfig.LocalServerHost, LauncherConfig.LocalServerPort));
        }

        /// <summary>
        /// Needs the catalog to return at least one entry, because devices[0] is the fallback
        /// choice. The saved name is matched without regard to case and never against the
        /// system-default entry, so a saved empty name lands on the first entry.
        /// </summary>
        private void RefreshMicrophoneDevices()
        {
            List<AudioInputDevice> devices = MicrophoneDeviceCatalog.GetDevices();
            // Suppresses SelectedIndexChanged while the list is rebuilt, so a refresh neither
            // saves a device nor restarts the monitor.
            m_IsLoadingMicrophones = true;
            try
            {
                cmbMicrophones.BeginUpdate();
                cmbMicrophones.Items.Clear();
                foreach (AudioInputDevice device in devices)
                    cmbMicrophones.Items.Add(device);

                AudioInputDevice selected = devices.Find(delegate(AudioInputDevice device)
                {
                    return !device.IsSystemDefault && string.Equals(device.Name, LauncherConfig.SelectedMicrophoneName, StringComparison.OrdinalIgnoreCase);
                });
                cmbMicrophones.SelectedItem = selected ?? devices[0];
            }
            finally
            {
                cmbMicrophones.EndUpdate();
                m_IsLoadingMicrophones = false;
            }

            // One entry is taken off before counting. A list of 3 entries reports "2 microphone
            // device(s) detected.", and a list holding just one entry reports none.
            int realDeviceCount = devices.Count - 1;
            lblMicrophoneStatus.Text = realDeviceCount == 0
                ? "No microphone devices detected."
                : string.Format("{0} microphone device(s) detected.", realDeviceCount);
        }

        /// <summary>
        /// Same rebuild and selection rules as the input list, matched against the saved output
        /// device name. It also shares the same loading flag.
        /// </summary>
        private void RefreshOutputDevices()
        {
            List<AudioOutputDevice> devices = MicrophoneDeviceCatalog.GetOutputDevices();
            m_IsLoadingMicrophones = true;
            try
            {
                cmbOutputDevices.BeginUpdate();
                cmbOutputDevices.Items.Clear();
                foreach (AudioOutputDevice device in devices)
                    cmbOutputDevices.Items.Add(device);

                AudioOutputDevice selected = devices.Find(delegate(AudioOutputDevice device)
                {
                    return !device.IsSystemDefault && string.Equals(device.Name, LauncherConfig.SelectedOutputDeviceName, StringComparison.OrdinalIgnoreCase);
                });
                cmbOutputDevices.SelectedItem = selected ?? devices[0];
            }
            finally
            {
                cmbOutputDevices.EndUpdate();
                m_IsLoadingMicrophones = false;
            }
        }

        /// <summary>
        /// An empty or null binding shows "Not set".
        /// </summary>
        private static string DisplayHotkey(string hotkey)
        {
            return string.IsNullOrEmpty(hotkey) ? "Not set" : hotkey;
        }

        /// <summary>
        /// Active only while the hotkey box has focus. The key press is swallowed so nothing is
        /// typed into the box.
        /// </summary>
        private void HotkeyInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (!m_IsAssigningHotkey)
                return;

            e.Handled = true;
            e.SuppressKeyPress = true;

            string hotkey = FormatHotkey(e);
            // Null means only a modifier was pressed so far, such as Ctrl on its own, and the box
            // keeps waiting for a real key.
            if (hotkey == null)
                return;

            if (sender is TextBox textBox && ReferenceEquals(textBox, txtPushToTalkHotkey))
            {
                // Releases transmission first, so a push-to-talk key that was being held cannot
                // stay stuck on after the binding changes.
                SetPushToTalkPressed(false);
                LauncherConfig.SavePushToTalkHotkey(m_ClientDirectory, hotkey);
                txtPushToTalkHotkey.Text = DisplayHotkey(hotkey);
                Keys key;
                Keys modifiers;
                // An empty binding from Escape, Backspace or Delete fails to parse, so both fields
                // become None and push-to-talk is cleared.
                if (TryParseHotkey(hotkey, out key, out modifiers))
                {
                    m_PushToTalkKey = key;
                    m_PushToTalkModifiers = modifiers;
                }
                else
                {
                    m_PushToTalkKey = Keys.None;
                    m_PushToTalkModifiers = Keys.None;
                }

                m_IsAssigningHotkey = false;
                // Moving focus away ends assignment mode, as does the Leave handler.
                btnToggleMicrophone.Focus();
            }
        }

        private void HotkeyInput_Enter(object sender, EventArgs e)
        {
            m_IsAssigningHotkey = true;
        }

        private void HotkeyInput_Leave(object sender, EventArgs e)
        {
            m_IsAssigningHotkey = false;
        }

        /// <summary>
        /// If the hook cannot be installed, the error is shown in the voice status and push-to-talk
        /// simply never fires. The launcher keeps running.
        /// </summary>
        private void InstallKeyboardHook()
        {
            try
            {
                m_KeyboardHook = new GlobalKeyboardHook();
                m_KeyboardHook.KeyChanged += GlobalKeyboardHook_KeyChanged;
            }
            catch (Exception ex)
            {
                lblVoiceStatus.Text = "Voice hotkeys unavailable: " + ex.Message;
            }
        }

        /// <summary>
        /// The saved binding is parsed again on every key event, so a newly assigned hotkey takes
        /// effect at once.
        /// </summary>
        private void GlobalKeyboardHook_KeyChanged(GlobalKeyboardEventArgs e)
        {
            if (m_IsAssigningHotkey)
            {
                // If the user released the PTT button while assigning a new hotkey, unlock it.
                if (!e.IsKeyDown && e.KeyCode == m_PushToTalkKey)
                    SetPushToTalkPressed(false);
                return;
            }

            Keys key;
            Keys modifiers;
            if (TryParseHotkey(LauncherConfig.PushToTalkHotkey, out key, out modifiers))
            {
                // A press must match the modifiers exactly. With the binding "Ctrl+V", the keys
                // Ctrl+Shift+V do not start transmission.
                if (e.IsKeyDown && e.KeyCode == key && e.Modifiers == modifiers)
                {
                    m_PushToTalkKey = key;
                    m_PushToTalkModifiers = modifiers;
                    SetPushToTalkPressed(true);
                }
                else if (!e.IsKeyDown && m_IsPushToTalkPressed)
                {
                    if (e.KeyCode == m_PushToTalkKey || IsReleasedPushToTalkModifier(e.KeyCode, modifiers))
                        SetPushToTalkPressed(false);
                }
            }
        }

        /// <summary>
        /// Splits on '+' and trims each part, so "Ctrl + Alt + F" gives modifiers Control|Alt and
        /// key F. A part that is not a modifier and not a Keys name makes the whole parse fail. A
        /// binding with only modifiers, such as "Shift", returns false because no key was found.
        /// </summary>
        private static bool TryParseHotkey(string binding, out Keys key, out Keys modifiers)
        {
            key = Keys.None;
            modifiers = Keys.None;
            if (string.IsNullOrWhiteSpace(binding))
                return false;

            string[] parts = binding.Split('+');
            foreach (string rawPart in parts)
            {
                string part = rawPart.Trim();
                if (string.Equals(part, "Ctrl", StringComparison.OrdinalIgnoreCase))
                    modifiers |= Keys.Control;
                else if (string.Equals(part, "Alt", StringComparison.OrdinalIgnoreCase))
                    modifiers |= Keys.Alt;
                else if (string.Equals(part, "Shift", StringComparison.OrdinalIgnoreCase))
                    modifiers |= Keys.Shift;
                else if (!Enum.TryParse(part, true, out key))
                    return false;
            }

            return key != Keys.None;
        }

        /// <summary>
        /// The hook reports the physical modifier keys, including their left and right variants,
        /// while the binding stores flag values. This maps one to the other, so releasing right
        /// Ctrl counts for a "Ctrl+..." binding.
        /// </summary>
        private static bool IsReleasedPushToTalkModifier(Keys keyCode, Keys modifiers)
        {
            if ((keyCode == Keys.ControlKey || keyCode == Keys.LControlKey || keyCode == Keys.RControlKey)
                && (modifiers & Keys.Control) != 0)
                return true;

            if ((keyCode == Keys.ShiftKey || keyCode == Keys.LShiftKey || keyCode == Keys.RShiftKey)
                && (modifiers & Keys.Shift) != 0)
                return true;

            if ((keyCode == Keys.Menu || keyCode == Keys.LMenu || keyCode == Keys.RMenu)
                && (modifiers & Keys.Alt) != 0)
                return true;

            return false;
        }

        /// <summary>
        /// A press counts only while the microphone is enabled. The state is pushed to the voice
        /// client when one exists.
        /// </summary>
        private void SetPushToTalkPressed(bool pressed)
        {
            m_IsPushToTalkPressed = pressed && m_MicrophoneEnabled;
            if (m_VoiceClient != null)
                m_VoiceClient.SetTransmitPressed(m_IsPushToTalkPressed);
        }

        /// <summary>
        /// Frames are dropped unless the microphone is on, push-to-talk is held and a voice client
        /// exists.
        /// </summary>
        private void MicrophoneMonitor_AudioFrameCaptured(byte[] frame)
        {
            if (m_MicrophoneEnabled && m_IsPushToTalkPressed && m_VoiceClient != null)
                m_VoiceClient.SendAudioFrame(frame);
        }

        /// <summary>
        /// Escape, Backspace and Delete return an empty string, which clears the binding. A bare
        /// modifier returns null. Otherwise modifiers come out in a fixed order followed by the
        /// key, so pressing Shift+Ctrl+F5 gives "Ctrl+Shift+F5".
        /// </summary>
        private static string FormatHotkey(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
                return "";

            if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu)
                return null;

            List<string> parts = new List<string>();
            if ((e.Modifiers & Keys.Control) != 0)
                parts.Add("Ctrl");
            if ((e.Modifiers & Keys.Alt) != 0)
                parts.Add("Alt");
            if ((e.Modifiers & Keys.Shift) != 0)
                parts.Add("Shift");
            parts.Add(e.KeyCode.ToString());

            return string.Join("+", parts.ToArray());
        }

        /// <summary>
        /// The monitor runs while the Microphone tab is shown or while the game is running, and is
        /// stopped otherwise.
        /// </summary>
        private void TabMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ReferenceEquals(tabMain.SelectedTab, tabMicrophone) || IsGameRunning())
                StartMicrophoneMonitor();
            else
                StopMicrophoneMonitor();
        }

        /// <summary>
        /// Always stops any earlier monitor first, so at most one capture is open at a time. It
        /// does nothing while the microphone is disabled or no device is selected.
        /// </summary>
        private void StartMicrophoneMonitor()
        {
            StopMicrophoneMonitor();
            if (!m_MicrophoneEnabled)
                return;

            AudioInputDevice device = cmbMicrophones.SelectedItem as AudioInputDevice;
            if (device == null)
                return;

            try
            {
                m_MicrophoneMonitor = new WaveInLevelMonitor(device.DeviceId);
                m_MicrophoneMonitor.AudioFrameCaptured += MicrophoneMonitor_AudioFrameCaptured;
                m_MicrophoneMonitor.Start();
                lblMicrophoneCaptureStatus.Text = "Listening to: " + device.Name;
                microphoneMeterTimer.Start();
            }
            catch (Exception ex)
            {
                // Tears down the half-opened monitor, then replaces the "Meter paused." text that
                // the stop writes with the error.
                StopMicrophoneMonitor();
                lblMicrophoneCaptureStatus.Text = "Could not open microphone: " + ex.Message;
            }
        }

        private void StopMicrophoneMonitor()
        {
            // Stops the meter timer before disposing the monitor, and resets the bar and its
            // label.
            microphoneMeterTimer.Stop();

            if (m_MicrophoneMonitor != null)
            {
                m_MicrophoneMonitor.AudioFrameCaptured -= MicrophoneMonitor_AudioFrameCaptured;
                m_MicrophoneMonitor.Dispose();
                m_MicrophoneMonitor = null;
            }

            microphoneLevelBar.Value = 0;
            if (lblMicrophoneCaptureStatus != null)
                lblMicrophoneCaptureStatus.Text = "Meter paused.";
        }

        /// <summary>
        /// Shows a peak that decays by 5 per tick, which is 100 per second at 50 ms. For example,
        /// bar at 80 with a level of 20 becomes max(20, 75) = 75. Level has to stay within the
        /// bar's default range of 0 to 100.
        /// </summary>
        private void MicrophoneMeterTimer_Tick(object sender, EventArgs e)
        {
            int currentLevel = m_MicrophoneMonitor == null ? 0 : m_MicrophoneMonitor.Level;
            int decayedLevel = Math.Max(0, microphoneLevelBar.Value - 5);
            microphoneLevelBar.Value = Math.Max(currentLevel, decayedLevel);
        }

        /// <summary>
        /// The system default is saved as an empty name. A running voice client is given the new
        /// device names, and the monitor is reopened on the new device when it should be running.
        /// </summary>
        private void CmbMicrophones_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_IsLoadingMicrophones)
                return;

            AudioInputDevice device = cmbMicrophones.SelectedItem as AudioInputDevice;
            if (device != null)
            {
                LauncherConfig.SaveMicrophoneDevice(m_ClientDirectory, device.IsSystemDefault ? "" : device.Name);
                if (m_VoiceClient != null)
                    m_VoiceClient.SetRtcDevices(GetSelectedInputName(), GetSelectedOutputName());
                if (ReferenceEquals(tabMain.SelectedTab, tabMicrophone) || IsGameRunning())
                    StartMicrophoneMonitor();
            }
        }

        /// <summary>
        /// Same handling for the output device, which is also passed to a running voice client by
        /// its device id.
        /// </summary>
        private void CmbOutputDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_IsLoadingMicrophones)
                return;

            AudioOutputDevice device = cmbOutputDevices.SelectedItem as AudioOutputDevice;
            if (device == null)
                return;

            LauncherConfig.SaveOutputDevice(m_ClientDirectory, device.IsSystemDefault ? "" : device.Name);
            if (m_VoiceClient != null)
            {
                m_VoiceClient.SetOutputDevice(device.DeviceId);
                m_VoiceClient.SetRtcDevices(GetSelectedInputName(), GetSelectedOutputName());
            }
        }

        /// <summary>
        /// Saves the new state and releases push-to-talk before the change is applied, so turning
        /// the microphone off stops any transmission in progress.
        /// </summary>
        private void BtnToggleMicrophone_Click(object sender, EventArgs e)
        {
            m_MicrophoneEnabled = !m_MicrophoneEnabled;
            LauncherConfig.SaveMicrophoneEnabled(m_ClientDirectory, m_MicrophoneEnabled);
            SetPushToTalkPressed(false);
            ApplyMicrophoneEnabledState();
        }

        /// <summary>
        /// A red button means the microphone is on and the button offers to turn it off; green
        /// means it is off. A running voice client is both enabled and unmuted together, or
        /// disabled and muted together.
        /// </summary>
        private void ApplyMicrophoneEnabledState()
        {
            bool isEnabled = m_MicrophoneEnabled;
            btnToggleMicrophone.Text = GetMicrophoneToggleText(GetSelectedCulture());
            btnToggleMicrophone.BackColor = isEnabled ? Color.FromArgb(185, 28, 28) : Color.FromArgb(22, 101, 52);
            btnToggleMicrophone.FlatAppearance.BorderColor = isEnabled ? Color.FromArgb(239, 68, 68) : Color.FromArgb(34, 197, 94);

            cmbMicrophones.Enabled = isEnabled;
            btnRefreshMicrophones.Enabled = isEnabled;
            microphoneLevelBar.Enabled = isEnabled;
            microphoneLevelBar.ForeColor = isEnabled ? Color.FromArgb(34, 197, 94) : Color.FromArgb(107, 114, 128);

            if (m_VoiceClient != null)
            {
                m_VoiceClient.SetMicrophoneEnabled(isEnabled);
                m_VoiceClient.SetVoiceMuted(!isEnabled);
            }

            if (isEnabled)
            {
                if (ReferenceEquals(tabMain.SelectedTab, tabMicrophone) || IsGameRunning())
                    StartMicrophoneMonitor();
            }
            else
            {
                // Stopping writes "Meter paused.", and the next line replaces it with the disabled
                // message.
                StopMicrophoneMonitor();
                lblMicrophoneCaptureStatus.Text = "Microphone disabled.";
            }
        }

        private void BtnRefreshMicrophones_Click(object sender, EventArgs e)
        {
            RefreshMicrophoneDevices();
            RefreshOutputDevices();
        }

        /// <summary>
        /// These checkboxes are 18 by 18 pixels and have no text, so their labels toggle them when
        /// clicked.
        /// </summary>
        private void LblSavePassword_Click(object sender, EventArgs e)
        {
            chkSavePassword.Checked = !chkSavePassword.Checked;
        }

        private void LblShowPassword_Click(object sender, EventArgs e)
        {
            chkShowPassword.Checked = !chkShowPassword.Checked;
        }

        private void BtnOpenFolder_Click(object sender, EventArgs e)
        {
            Process.Start("explorer.exe", m_ClientDirectory);
        }

        /// <summary>
        /// Ignored while the game is running. Otherwise it starts a check, which is a full one when
        /// that box is ticked.
        /// </summary>
        private void BtnCheckFiles_Click(object sender, EventArgs e)
        {
            if (IsGameRunning())
                return;

            StartVerificationProcess(chkFullCheck.Checked);
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            if (m_Updater != null)
                m_Updater.Cancel();
        }

        /// <summary>
        /// Picks the saved server by name first, then by the saved host and port, and otherwise the
        /// first entry. Setting SelectedIndex raises CmbServers_SelectedIndexChanged.
        /// </summary>
        private void SelectConfiguredServer()
        {
            if (!string.IsNullOrEmpty(LauncherConfig.SelectedServerName))
            {
                for (int i = 0; i < cmbServers.Items.Count; i++)
                {
                    ServerEndpoint endpoint = cmbServers.Items[i] as ServerEndpoint;
                    if (endpoint != null && string.Equals(endpoint.Name, LauncherConfig.SelectedServerName, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbServers.SelectedIndex = i;
                        return;
                    }
                }
            }

            for (int i = 0; i < cmbServers.Items.Count; i++)
            {
                ServerEndpoint endpoint = cmbServers.Items[i] as ServerEndpoint;
                if (endpoint != null && string.Equals(endpoint.Host, LauncherConfig.ServerHost, StringComparison.OrdinalIgnoreCase) && endpoint.Port == LauncherConfig.ServerPort)
                {
                    cmbServers.SelectedIndex = i;
                    return;
                }
            }

            cmbServers.SelectedIndex = 0;
        }

        /// <summary>
        /// Stores the chosen host and port in LauncherConfig for the launch. The auth URL always
        /// uses DefaultAuthPort, whatever the game port is.
        /// </summary>
        private void CmbServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            ServerEndpoint endpoint = cmbServers.SelectedItem as ServerEndpoint;
            if (endpoint == null)
                return;

            LauncherConfig.ServerHost = endpoint.Host;
            LauncherConfig.ServerPort = endpoint.Port;
            LauncherConfig.AuthUrl = string.Format("https://{0}:{1}/auth/", endpoint.Host, LauncherConfig.DefaultAuthPort);
            LauncherConfig.RequireSelectedServerAuthRoute = false;

            // Skip auth for local servers
            bool isLocal = string.Equals(endpoint.Host, LauncherConfig.LocalServerHost, StringComparison.OrdinalIgnoreCase) || 
                           string.Equals(endpoint.Host, LauncherConfig.LocalServerLanHost, StringComparison.OrdinalIgnoreCase);
    
            LauncherConfig.SkipLauncherAuthorization = isLocal && endpoint.Port == LauncherConfig.LocalServerPort;

            LauncherConfig.SaveSelectedServer(m_ClientDirectory, endpoint.Name);

            // A local server gets webrtc voice at a ws URL built from the LAN host, the voice port
            // and "/voice/". Other servers keep the current engine with an empty URL.
            if (isLocal)
            {
                Uri voiceUri = new UriBuilder("ws", LauncherConfig.LocalServerLanHost, LauncherConfig.DefaultVoicePort, "/voice/").Uri;
                LauncherConfig.SaveVoiceSettings(m_ClientDirectory, "webrtc", voiceUri.AbsoluteUri);
            }
            else
            {
                LauncherConfig.SaveVoiceSettings(m_ClientDirectory, LauncherConfig.VoiceEngine, "");
            }

            AppendLog("Selected connection: " + endpoint.Name);
            CheckServerOnlineAsync();
            // Skipped during startup, because MainForm_Load selects a server before the profiles
            // are loaded.
            if (m_Profiles != null)
                SaveCurrentProfiles();
        }

        private void ServerStatusTimer_Tick(object sender, EventArgs e)
        {
            CheckServerOnlineAsync(false);
        }

        /// <summary>
        /// ProfileManager has to return a list, even an empty one. The profile marked selected
        /// wins, and otherwise the first one is used. The handler is then run explicitly, and the
        /// save writes back the selection flags and the client settings. With no profiles, nothing
        /// is selected or saved.
        /// </summary>
        private void LoadProfilesToUI()
        {
            m_Profiles = ProfileManager.LoadProfiles(m_ClientDirectory);
            cmbProfiles.Items.Clear();
            foreach (var p in m_Profiles)
            {
                cmbProfiles.Items.Add(p);
            }

            if (cmbProfiles.Items.Count > 0)
            {
                int selectedIndex = m_Profiles.FindIndex(delegate(AccountProfile x) { return x.IsSelected; });
                cmbProfiles.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
                CmbProfiles_SelectedIndexChanged(cmbProfiles, EventArgs.Empty);
                SaveCurrentProfiles();
            }
        }

        /// <summary>
        /// Marks exactly the chosen profile as selected and copies its values into the controls.
        /// The loading flag keeps those control changes from being written back.
        /// </summary>
        private void CmbProfiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            AccountProfile selected = cmbProfiles.SelectedItem as AccountProfile;
            if (selected != null)
            {
                m_IsLoadingProfile = true;
                foreach (AccountProfile profile in m_Profiles)
                    profile.IsSelected = ReferenceEquals(profile, selected);

                txtAccount.Text = selected.Account ?? "";
                txtPassword.Text = selected.Password ?? "";
                chkSavePassword.Checked = selected.SavePassword;
                chkAutoLogin.Checked = selected.AutoLogin;
                chkFastLogin.Checked = selected.FastLogin;
                m_IsLoadingProfile = false;
            }
        }

        /// <summary>
        /// Every edit, down to each keystroke, copies all fields into the selected profile and
        /// saves the profiles to disk.
        /// </summary>
        private void Credentials_Changed(object sender, EventArgs e)
        {
            if (m_IsLoadingProfile || m_IsSavingProfile)
                return;

            AccountProfile selected = cmbProfiles.SelectedItem as AccountProfile;
            if (selected != null)
            {
                // Typing a password ticks "Save password" automatically. That tick raises
                // CheckedChanged, which runs this handler once more before this call goes on.
                if (ReferenceEquals(sender, txtPassword) && !string.IsNullOrEmpty(txtPassword.Text))
                    chkSavePassword.Checked = true;

                selected.Account = txtAccount.Text.Trim();
                selected.Password = txtPassword.Text;
                selected.SavePassword = chkSavePassword.Checked;
                selected.AutoLogin = chkAutoLogin.Checked;
                selected.FastLogin = chkFastLogin.Checked;
                SaveCurrentProfiles();
            }
        }

        private void ChkShowPassword_CheckedChanged(object sender, EventArgs e)
        {
            txtPassword.UseSystemPasswordChar = !chkShowPassword.Checked;
        }

        /// <summary>
        /// An empty result, including Cancel, creates nothing. The suggested name counts the
        /// existing profiles, so with 2 profiles it offers "Profile 3". Names are compared without
        /// regard to case, and a duplicate name just selects the existing profile.
        /// </summary>
        private void BtnNewProfile_Click(object sender, EventArgs e)
        {
            string newName = Microsoft.VisualBasic.Interaction.InputBox("Enter a name for the new ClassicUO profile:", "New Profile", "Profile " + (m_Profiles.Count + 1));
            if (!string.IsNullOrEmpty(newName))
            {
                newName = newName.Trim();
                AccountProfile existing = m_Profiles.Find(delegate(AccountProfile x) { return string.Equals(x.ProfileName, newName, StringComparison.OrdinalIgnoreCase); });
                if (existing != null)
                {
                    MessageBox.Show(this, "A profile with this name already exists.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    cmbProfiles.SelectedItem = existing;
                    return;
                }

                AccountProfile newProfile = new AccountProfile { ProfileName = newName, Account = "", Password = "", SavePassword = true, AutoLogin = false };
                m_Profiles.Add(newProfile);
                cmbProfiles.Items.Add(newProfile);
                // Selecting the new profile runs the profile handler, which clears the fields to
                // the new profile's empty values before the save.
                cmbProfiles.SelectedItem = newProfile;
                SaveCurrentProfiles();
            }
        }

        /// <summary>
        /// The last remaining profile cannot be deleted, and deletion asks for confirmation.
        /// Afterwards the first profile is selected.
        /// </summary>
        private void BtnDeleteProfile_Click(object sender, EventArgs e)
        {
            AccountProfile selected = cmbProfiles.SelectedItem as AccountProfile;
            if (selected == null)
                return;

            if (m_Profiles.Count <= 1)
            {
                MessageBox.Show(this, "The only profile cannot be deleted.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(this, "Delete profile '" + selected.ProfileName + "'?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                m_Profiles.Remove(selected);
                cmbProfiles.Items.Remove(selected);
                if (cmbProfiles.Items.Count > 0)
                    cmbProfiles.SelectedIndex = 0;
                SaveCurrentProfiles();
            }
        }

        /// <summary>
        /// Returns true without saving when called during another save. The current control values
        /// are copied into the selected profile before writing.
        /// </summary>
        private bool SaveCurrentProfiles()
        {
            if (m_IsSavingProfile)
                return true;

            m_IsSavingProfile = true;
            try
            {
                AccountProfile selected = cmbProfiles.SelectedItem as AccountProfile;
                if (selected != null)
                {
                    selected.Account = txtAccount.Text.Trim();
                    selected.Password = txtPassword.Text;
                    selected.SavePassword = chkSavePassword.Checked;
                    selected.AutoLogin = chkAutoLogin.Checked;
                    selected.FastLogin = chkFastLogin.Checked;
                    foreach (AccountProfile profile in m_Profiles)
                        profile.IsSelected = ReferenceEquals(profile, selected);
                }

                // "Default" is used as the active name when nothing is selected.
                string activeProfileName = selected != null ? selected.ProfileName : "Default";
                string saveError;
                // If the write fails, the error is logged and false is returned before the client
                // settings are touched. Callers on the launch path stop on false.
                if (!ProfileManager.SaveProfiles(m_ClientDirectory, m_Profiles, activeProfileName, out saveError))
                {
                    AppendLog("Failed to save profile: " + saveError);
                    return false;
                }

                if (m_Updater == null)
                    m_Updater = new UpdaterEngine(m_ClientDirectory);
                // The client settings are refreshed from the selected profile, which may be null.
                m_Updater.EnsureClassicUOSettings(selected);
                return true;
            }
            finally
            {
                m_IsSavingProfile = false;
            }
        }

        /// <summary>
        /// While the game runs, the close is cancelled and the game is shut down on a pool thread.
        /// CloseGameAndLauncher then calls Close again, and that call takes the second branch.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (IsGameRunning())
            {
                e.Cancel = true;
                if (!m_IsClosing)
                {
                    m_IsClosing = true;
                    SetPushToTalkPressed(false);
                    StopMicrophoneMonitor();
                    StopVoiceClient();
                    lblStatusMessage.Text = "Closing game client...";
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        CloseGameAndLauncher();
                    });
                }
            }
            else
            {
                // Full teardown: audio and voice, the status timer, the keyboard hook, the profile
                // save (skipped during a self-update restart), any running update and the game
                // process handle.
                StopMicrophoneMonitor();
                SetPushToTalkPressed(false);
                StopVoiceClient();
                if (m_ServerStatusTimer != null)
                {
                    m_ServerStatusTimer.Stop();
                    m_ServerStatusTimer.Dispose();
                    m_ServerStatusTimer = null;
                }
                if (m_KeyboardHook != null)
                {
                    m_KeyboardHook.KeyChanged -= GlobalKeyboardHook_KeyChanged;
                    m_KeyboardHook.Dispose();
                    m_KeyboardHook = null;
                }
                if (!m_IsSelfUpdating)
                    SaveCurrentProfiles();
                if (m_Updater != null)
                    m_Updater.Cancel();
                ReleaseGameProcess();
            }
        }

        /// <summary>
        /// HasExited throws when no process is attached or it cannot be queried; those cases count
        /// as not running.
        /// </summary>
        private bool IsGameRunning()
        {
            try
            {
                return m_GameProcess != null && !m_GameProcess.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The Exited event comes from a pool thread, so closing is posted to the UI thread. When
        /// the game exits on its own, the launcher closes, and the close handler then sees no
        /// running game. The handler does nothing during a close that is already under way.
        /// </summary>
        private void GameProcess_Exited(object sender, EventArgs e)
        {
            if (m_IsClosing || IsDisposed || !IsHandleCreated)
                return;

            try
            {
                BeginInvoke((MethodInvoker)(delegate
                {
                    if (!m_IsClosing && !IsDisposed)
                        Close();
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Polls every 500 ms. A title of the form "&lt;name&gt; - ClassicUO" is renamed to
        /// "&lt;name&gt; - BrameroUO". A title with nothing before the marker, or one already
        /// renamed, is left alone.
        /// </summary>
        private void WindowTitleTimer_Tick(object sender, EventArgs e)
        {
            Process process = m_GameProcess;
            if (process == null)
            {
                m_WindowTitleTimer.Stop();
                return;
            }

            try
            {
                if (process.HasExited)
                {
                    m_WindowTitleTimer.Stop();
                    return;
                }

                // Process caches its main window handle and title, so Refresh is needed to see the
                // current ones.
                process.Refresh();
                IntPtr windowHandle = process.MainWindowHandle;
                if (windowHandle == IntPtr.Zero)
                    return;

                string currentTitle = process.MainWindowTitle;
                const string marker = " - ClassicUO";
                int index = currentTitle.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                // A result of -1 means the marker is missing and 0 means nothing comes before it;
                // both leave the title unchanged. For a title made of "Mage" followed by the
                // marker, the name is "Mage".
                if (index <= 0)
                    return;

                string characterName = currentTitle.Substring(0, index).Trim();
                if (characterName.Length == 0)
                    return;

                string updatedTitle = characterName + " - BrameroUO";
                if (!string.Equals(currentTitle, updatedTitle, StringComparison.Ordinal))
                    SetWindowText(windowHandle, updatedTitle);
            }
            catch (InvalidOperationException)
            {
                m_WindowTitleTimer.Stop();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                m_WindowTitleTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on a pool thread. It first asks the game window to close and kills the process if
        /// that request fails. It waits up to 5 seconds, then kills and waits up to 5 more, so it
        /// can take about 10 seconds at worst.
        /// </summary>
        private void CloseGameAndLauncher()
        {
            Process process = m_GameProcess;
            bool gameClosed = process == null;
            string error = null;

            try
            {
                if (process != null)
                {
                    if (process.HasExited)
                    {
                        gameClosed = true;
                    }
                    else
                    {
                        if (!process.CloseMainWindow() && !process.HasExited)
                            process.Kill();

                        if (!process.WaitForExit(5000) && !process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                        }

                        gameClosed = process.HasExited;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                try
                {
                    gameClosed = process == null || process.HasExited;
                }
                catch
                {
                    gameClosed = false;
                }
            }

            try
            {
                // Back on the UI thread, a closed game lets Close go ahead through the no-game
                // branch. Otherwise closing is re-armed, the error is shown, and audio and voice
                // that were stopped for the close are restarted.
                BeginInvoke((MethodInvoker)(delegate
                {
                    if (IsDisposed)
                        return;

                    if (gameClosed || !IsGameRunning())
                    {
                        Close();
                        return;
                    }

                    m_IsClosing = false;
                    lblStatusMessage.Text = "Could not close game client" + (string.IsNullOrEmpty(error) ? "." : ": " + error);
                    AppendLog(lblStatusMessage.Text);
                    if (ReferenceEquals(tabMain.SelectedTab, tabMicrophone) || IsGameRunning())
                        StartMicrophoneMonitor();
                    StartVoiceClient();
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Stops the title timer, unhooks Exited so a disposed process raises nothing here, and
        /// drops the reference.
        /// </summary>
        private void ReleaseGameProcess()
        {
            m_WindowTitleTimer.Stop();
            if (m_GameProcess == null)
                return;

            m_GameProcess.Exited -= GameProcess_Exited;
            m_GameProcess.Dispose();
            m_GameProcess = null;
        }

        private void CheckServerOnlineAsync()
        {
            CheckServerOnlineAsync(true);
        }

        /// <summary>
        /// Does nothing when no server is selected. The request id is taken on the UI thread before
        /// the work is queued.
        /// </summary>
        private void CheckServerOnlineAsync(bool showChecking)
        {
            ServerEndpoint server = cmbServers.SelectedItem as ServerEndpoint;
            if (server == null)
                return;

            int requestId = Interlocked.Increment(ref m_ServerStatusRequestId);
            // Only the main server, matching the default host and port, is checked through the
            // HTTP status API. Every other server is probed with AuthClient.
            bool isMainServer = string.Equals(server.Host, LauncherConfig.DefaultServerHost, StringComparison.OrdinalIgnoreCase) && server.Port == LauncherConfig.DefaultServerPort;
            string statusName = isMainServer ? "BrameroUO" : server.Name;

            if (showChecking)
            {
                lblServerStatus.Text = statusName + ": Checking...";
                lblServerStatus.ForeColor = System.Drawing.Color.FromArgb(234, 179, 8);
            }

            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                bool online;
                int players = 0;
                try
                {
                    if (isMainServer)
                    {
                        // The main server reports its status through the HTTP API
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://status.example/api/server-status.php");
                        // 10000 ms, so a status request times out after 10 seconds.
                        req.Timeout = 10000;
                        req.UserAgent = "BrameroUOLauncher/1.0";
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                        {
                            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                            Dictionary<string, object> dict = serializer.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                            object onlineObj;
                            // The JSON has to contain "online" convertible to true. The "players"
                            // value is read only when online, and a value that does not parse
                            // leaves the count at 0.
                            online = dict != null && dict.TryGetValue("online", out onlineObj) && Convert.ToBoolean(onlineObj);
                    
                            object playersObj;
                            if (online && dict.TryGetValue("players", out playersObj))
                                int.TryParse(Convert.ToString(playersObj, System.Globalization.CultureInfo.InvariantCulture), out players);
                        }
                    }
                    else
                    {
                        // Other servers are checked directly
                        online = AuthClient.CheckServerStatus(server.Host, server.Port);
                    }
                }
                catch
                {
                    online = false;
                }

                try
                {
                    BeginInvoke((MethodInvoker)(delegate
                    {
                        if (requestId != Volatile.Read(ref m_ServerStatusRequestId))
                            return;

                        if (online)
                        {
                            // The main server shows a player count, as in "Online: 12". Other
                            // servers show their name with Online.
                            lblServerStatus.Text = isMainServer
                                ? string.Format("Online: {0}", Math.Max(0, players))
                                : "● " + statusName + ": Online";
                            lblServerStatus.ForeColor = System.Drawing.Color.FromArgb(34, 197, 94);
                        }
                        else
                        {
                            lblServerStatus.Text = isMainServer
                                ? "BrameroUO: Offline"
                                : "● " + statusName + ": Offline";
                            lblServerStatus.ForeColor = System.Drawing.Color.FromArgb(239, 68, 68);
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// Callable from any thread. Invoke is synchronous, so a worker waits until its line has
        /// been appended. Each line is stamped with local time as HH:mm:ss.
        /// </summary>
        private void AppendLog(string message)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    AppendLog(message);
                });
                return;
            }

            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            txtLog.AppendText(string.Format("[{0}] {1}{2}", timestamp, message, Environment.NewLine));
        }

        /// <summary>
        /// Does nothing while the game runs. A launch request is recorded even when a check is
        /// already running, and that running check then honours it.
        /// </summary>
        private void StartVerificationProcess(bool fullCheck = false, bool launchOnComplete = false)
        {
            if (IsGameRunning())
                return;

            if (launchOnComplete)
                m_LaunchWhenReady = true;

            if (m_IsBusy)
            {
                if (launchOnComplete)
                    lblStatusMessage.Text = "File verification is in progress. The game will start automatically.";
                return;
            }

            m_IsBusy = true;
            m_IsReadyToPlay = false;
            btnCheckFiles.Enabled = false;
            btnCancel.Visible = true;
            progressBar.Value = 0;

            // A new engine is made for each run, and its log and progress events are bound to this
            // form.
            m_Updater = new UpdaterEngine(m_ClientDirectory);
            m_Updater.LogMessage += (s, msg) => AppendLog(msg);
            m_Updater.ProgressChanged += Updater_ProgressChanged;

            m_WorkThread = new Thread(delegate()
            {
                try
                {
                    ManifestData manifest = m_Updater.FetchManifest();
                    // Without a manifest, the launcher can still play offline if the client
                    // executable is present, but it cannot repair anything.
                    if (manifest == null)
                    {
                        AppendLog("Could not reach the update server. Checking local files...");
                        if (System.IO.File.Exists(System.IO.Path.Combine(m_ClientDirectory, "ClassicUO", "ClassicUO.exe")))
                        {
                            m_Updater.EnsureClassicUOSettings(null);
                            SetReadyState("ReadyOffline", "Ready to play (Offline Mode)");
                            if (m_LaunchWhenReady)
                            {
                                m_LaunchWhenReady = false;
                                ExecuteLaunchSequence();
                            }
                        }
                        else
                        {
                            SetErrorState("Error: Game files are missing and the server cannot be reached.");
                        }
                        return;
                    }

                    // Returns the manifest entries that are missing or differ. fullCheck comes
                    // from the "Full file verification" box.
                    List<ManifestFileEntry> filesToDownload = m_Updater.VerifyFiles(manifest, fullCheck);
                    if (filesToDownload.Count > 0)
                    {
                        AppendLog(string.Format("Files to download or update: {0}", filesToDownload.Count));
                        bool success = m_Updater.DownloadFiles(filesToDownload, manifest.BaseUrl);
                        if (!success)
                        {
                            SetErrorState("Could not download all required files.");
                            return;
                        }

                        // The launcher replaced its own executable. The flag is set before exiting
                        // so that the cleanup below and the profile save on close are skipped.
                        // After a pause of 800 ms a new instance starts in the game folder.
                        if (m_Updater.SelfUpdated)
                        {
                            AppendLog("aresuo.exe was updated successfully. Restarting...");
                            m_IsSelfUpdating = true;
                            Thread.Sleep(800);
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = System.Windows.Forms.Application.ExecutablePath,
                                WorkingDirectory = m_ClientDirectory,
                                UseShellExecute = true
                            });
                            // Exit runs on the UI thread, whose message loop it has to end.
                            BeginInvoke((MethodInvoker)System.Windows.Forms.Application.Exit);
                            return;
                        }
                    }
                    else
                    {
                        AppendLog("All files are verified and up to date (checksums match).");
                    }

                    // Reached only when every file is in place. SetReadyState blocks until the UI
                    // shows ready, so the flag check after it already sees m_IsReadyToPlay set.
                    m_Updater.EnsureClassicUOSettings(null);
                    SetReadyState("ReadyUpToDate", "Client is up to date. Ready to play!");
                    if (m_LaunchWhenReady)
                    {
                        m_LaunchWhenReady = false;
                        ExecuteLaunchSequence();
                    }
                }
                catch (Exception ex)
                {
                    // The window may have been closed while the check ran; then nothing is shown.
                    try { SetErrorState("Verification error: " + ex.Message); }
                    catch (InvalidOperationException) { }
                }
                finally
                {
                    // Always runs, even after an error or a cancel, so the busy flag is cleared
                    // and the buttons are restored. Play stays disabled while the game is running,
                    // and while a launch handed on above is still being authorized.
                    // A launcher that is exiting to restart itself has no window left to update.
                    if (!m_IsSelfUpdating)
                    {
                        try
                        {
                            this.Invoke((MethodInvoker)delegate
                            {
                                m_IsBusy = false;
                                btnCheckFiles.Enabled = !IsGameRunning();
                                btnCancel.Visible = false;
                                btnPlay.Enabled &= !IsGameRunning();
                                // Play clicked after the check above looked at the flag launches
                                // now, or is dropped when the files are not ready.
                                if (m_LaunchWhenReady)
                                {
                                    m_LaunchWhenReady = false;
                                    if (m_IsReadyToPlay)
                                        ExecuteLaunchSequence();
                                }
                            });
                        }
                        catch (InvalidOperationException) { }
                    }
                }
            });
            m_WorkThread.IsBackground = true;
            m_WorkThread.Start();
        }

        /// <summary>
        /// Always runs on the UI thread. When downloading, percent comes from bytes: 25 MB of 100
        /// MB gives 25 and the text "25.0 / 100.0 MB (25%)". When verifying, it comes from file
        /// position: file 3 of 12 gives 25. Both are clamped to 0 to 100 before the bar is set.
        /// </summary>
        private void Updater_ProgressChanged(object sender, UpdateProgressEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    Updater_ProgressChanged(sender, e);
                });
                return;
            }

            lblStatusMessage.Text = e.StatusMessage;
            
            if (e.TotalBytesToDownload > 0)
            {
                int percent = (int)((e.BytesDownloaded * 100) / e.TotalBytesToDownload);
                progressBar.Value = Math.Min(100, Math.Max(0, percent));
                double speedMb = e.DownloadSpeedBytesPerSec / (1024.0 * 1024.0);
                lblProgressDetails.Text = string.Format("{0} ({1}/{2}) | {3:F1} / {4:F1} MB ({5}%) | {6:F2} MB/s", 
                    e.CurrentFileName, e.CurrentFileIndex, e.TotalFiles,
                    e.BytesDownloaded / (1024.0 * 1024.0), e.TotalBytesToDownload / (1024.0 * 1024.0), percent, speedMb);
            }
            else if (e.TotalFiles > 0)
            {
                int percent = (e.CurrentFileIndex * 100) / e.TotalFiles;
                progressBar.Value = Math.Min(100, Math.Max(0, percent));
                lblProgressDetails.Text = string.Format("Verifying: {0} ({1}/{2})", e.CurrentFileName, e.CurrentFileIndex, e.TotalFiles);
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread, marks the files ready, fills the bar and enables
        /// Play.
        /// </summary>
        private void SetReadyState(string resourceKey, string fallback)
        {
            this.Invoke((MethodInvoker)delegate
            {
                m_IsReadyToPlay = true;
                lblStatusMessage.Text = Localized(resourceKey, fallback, GetSelectedCulture());
                lblProgressDetails.Text = Localized("ChecksCompleted", "All checks completed successfully.", GetSelectedCulture());
                progressBar.Value = 100;
                btnPlay.Enabled = true;
                btnPlay.BackColor = Color.FromArgb(220, 38, 38);
            });
        }

        /// <summary>
        /// Mirrors the language combo: index 1 is Russian and everything else is English.
        /// </summary>
        private System.Globalization.CultureInfo GetSelectedCulture()
        {
            return cmbLanguage.SelectedIndex == 1
                ? System.Globalization.CultureInfo.GetCultureInfo("ru")
                : System.Globalization.CultureInfo.GetCultureInfo("en");
        }

        /// <summary>
        /// Runs synchronously on the UI thread, clears the ready flag, and shows and logs the
        /// message.
        /// </summary>
        private void SetErrorState(string message)
        {
            this.Invoke((MethodInvoker)delegate
            {
                m_IsReadyToPlay = false;
                lblStatusMessage.Text = message;
                AppendLog("ERROR: " + message);
                btnPlay.Enabled = true;
            });
        }

        /// <summary>
        /// There are three outcomes: while a check runs, the launch is queued; when the files are
        /// not ready, a check is started that launches on success; otherwise the launch starts now.
        /// </summary>
        private void BtnPlay_Click(object sender, EventArgs e)
        {
            if (IsGameRunning())
                return;

            if (m_IsBusy)
            {
                m_LaunchWhenReady = true;
                lblStatusMessage.Text = "File verification is in progress. The game will start when it finishes.";
                return;
            }

            if (!m_IsReadyToPlay)
            {
                m_LaunchWhenReady = true;
                StartVerificationProcess(chkFullCheck.Checked, true);
                return;
            }

            ExecuteLaunchSequence();
        }

        /// <summary>
        /// Can be called from the verification thread, so it moves itself onto the UI thread. Play
        /// stays disabled until the launch either fails or the game starts.
        /// </summary>
        private void ExecuteLaunchSequence()
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate
                {
                    ExecuteLaunchSequence();
                });
                return;
            }

            btnPlay.Enabled = false;
            lblStatusMessage.Text = "Saving profile and authorizing...";
    
            if (!SaveCurrentProfiles())
            {
                MessageBox.Show(this, "Could not save the profile. Check access to the game folder.", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnPlay.Enabled = true;
                return;
            }

            AppendLog("Authorizing launcher with the Bramero UO server...");

            // Skip auth for local servers
            if (LauncherConfig.SkipLauncherAuthorization)
            {
                AppendLog("Launcher authorization is skipped for Local Server.");
                LaunchClassicUOClient();
                return;
            }

            // The handshake runs on a pool thread so the window keeps responding. A null error is
            // reported as a timeout.
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string authError;
                bool authSuccess = AuthClient.PerformHandshake(out authError);

                // A launcher closed during the handshake has no window left to report to.
                try
                {
                    this.Invoke((MethodInvoker)delegate
                    {
                        if (!authSuccess)
                        {
                            string msg = "Could not authorize launch: " + (authError ?? "Response timed out");
                            AppendLog(msg);
                            lblStatusMessage.Text = msg;
                            btnPlay.Enabled = true;
                            return;
                        }

                        AppendLog("Launcher authorized successfully.");
                        LaunchClassicUOClient();
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Returns if the game is already running. Profiles are saved again and the client settings
        /// refreshed, so the started client sees the current values.
        /// </summary>
        private void LaunchClassicUOClient()
        {
            try
            {
                if (IsGameRunning())
                    return;

                string gameExe = System.IO.Path.Combine(m_ClientDirectory, "ClassicUO", "ClassicUO.exe");
                if (!System.IO.File.Exists(gameExe))
                {
                    MessageBox.Show(this, "ClassicUO.exe was not found in the ClassicUO folder.", "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    btnPlay.Enabled = true;
                    return;
                }

                if (!SaveCurrentProfiles())
                {
                    MessageBox.Show(this, "Could not save the profile. Check access to the game folder.", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    btnPlay.Enabled = true;
                    return;
                }

                AccountProfile activeProfile = cmbProfiles.SelectedItem as AccountProfile;
                if (m_Updater == null)
                    m_Updater = new UpdaterEngine(m_ClientDirectory);
                m_Updater.EnsureClassicUOSettings(activeProfile);

                // Each option becomes " -name" followed by a quoted value, for example -port
                // "1234". Missing profile fields become empty quotes, and "RUS" is added only for
                // Russian.
                StringBuilder arguments = new StringBuilder();
                AppendClassicUOArgument(arguments, "username", activeProfile != null ? activeProfile.Account : "");
                AppendClassicUOArgument(arguments, "password", activeProfile != null ? activeProfile.Password : "");
                AppendClassicUOArgument(arguments, "ip", LauncherConfig.ServerHost);
                AppendClassicUOArgument(arguments, "port", LauncherConfig.ServerPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AppendClassicUOArgument(arguments, "ultimaonlinedirectory", m_ClientDirectory);
                AppendClassicUOArgument(arguments, "clientversion", LauncherConfig.RequiredClientVersion);
                AppendClassicUOArgument(arguments, "saveaccount", activeProfile != null && activeProfile.SavePassword ? "true" : "false");
                AppendClassicUOArgument(arguments, "autologin", activeProfile != null && activeProfile.AutoLogin ? "true" : "false");
                if (string.Equals(LauncherConfig.Language, "ru", StringComparison.OrdinalIgnoreCase))
                    AppendClassicUOArgument(arguments, "lang", "RUS");

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = gameExe,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(gameExe),
                    UseShellExecute = false,
                    Arguments = arguments.ToString()
                };

                AppendLog("Starting ClassicUO with Razor Enhanced.");
                Process process = new Process();
                process.StartInfo = psi;
                process.EnableRaisingEvents = true;
                process.Exited += GameProcess_Exited;
                // The process is stored before Start so its Exited handler is in place. If Start
                // fails, the handle is released and the error goes on to the outer catch.
                m_GameProcess = process;
                try
                {
                    if (!process.Start())
                        throw new InvalidOperationException("ClassicUO did not start.");

                    m_WindowTitleTimer.Start();
                }
                catch
                {
                    process.Exited -= GameProcess_Exited;
                    process.Dispose();
                    m_GameProcess = null;
                    throw;
                }

                // After a successful start, Play and Check stay disabled, and voice and the
                // microphone monitor start for the running game.
                lblStatusMessage.Text = "Game started.";
                btnPlay.Text = "GAME RUNNING";
                btnPlay.Enabled = false;
                btnCheckFiles.Enabled = false;
                StartVoiceClient();
                StartMicrophoneMonitor();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not start ClassicUO: " + ex.Message, "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnPlay.Enabled = true;
            }
        }

        private static void AppendClassicUOArgument(StringBuilder arguments, string name, string value)
        {
            arguments.Append(" -").Append(name).Append(' ').Append(QuoteCommandLineArgument(value));
        }

        /// <summary>
        /// Quotes one argument under the Windows argument-parsing rules. Backslashes stay literal
        /// unless a quote follows them; before a quote they are doubled and one more is added, and
        /// a trailing run is doubled before the closing quote. For example, a"b becomes "a\"b",
        /// C:\Games\ becomes "C:\Games\\", and null becomes "".
        /// </summary>
        private static string QuoteCommandLineArgument(string value)
        {
            if (value == null)
                return "\"\"";

            StringBuilder result = new StringBuilder();
            int backslashCount = 0;

            result.Append('"');
            foreach (char current in value)
            {
                if (current == '\\')
                {
                    backslashCount++;
                    continue;
                }

                if (current == '"')
                    result.Append('\\', backslashCount * 2 + 1);
                else if (backslashCount > 0)
                    result.Append('\\', backslashCount);

                result.Append(current);
                backslashCount = 0;
            }

            if (backslashCount > 0)
                result.Append('\\', backslashCount * 2);
            result.Append('"');

            return result.ToString();
        }

        /// <summary>
        /// Tears down any earlier session first. The voice settings are chosen from the endpoint: a
        /// local server uses webrtc with its LAN URL, the main server uses webrtc with no URL, and
        /// any other server uses legacy.
        /// </summary>
        private async void StartVoiceClient()
        {
            StopVoiceClient();

            try
            {
                ServerEndpoint endpoint = cmbServers.SelectedItem as ServerEndpoint;
                bool isLocalEndpoint = endpoint != null && (string.Equals(endpoint.Host, LauncherConfig.LocalServerLanHost, StringComparison.OrdinalIgnoreCase) || string.Equals(endpoint.Host, LauncherConfig.LocalServerHost, StringComparison.OrdinalIgnoreCase)) && endpoint.Port == LauncherConfig.LocalServerPort;
                bool usesMainVoiceEndpoint = isLocalEndpoint || endpoint != null && string.Equals(endpoint.Host, LauncherConfig.DefaultServerHost, StringComparison.OrdinalIgnoreCase) && endpoint.Port == LauncherConfig.DefaultServerPort;
                if (isLocalEndpoint)
                {
                    Uri voiceUri = new UriBuilder("ws", LauncherConfig.LocalServerLanHost, LauncherConfig.DefaultVoicePort, "/voice/").Uri;
                    LauncherConfig.SaveVoiceSettings(m_ClientDirectory, "webrtc", voiceUri.AbsoluteUri);
                }
                else if (usesMainVoiceEndpoint)
                    LauncherConfig.SaveVoiceSettings(m_ClientDirectory, "webrtc", "");
                else
                    LauncherConfig.SaveVoiceSettings(m_ClientDirectory, "legacy", "");

                AccountProfile activeProfile = cmbProfiles.SelectedItem as AccountProfile;
                // Voice needs both an account name and a password from the selected profile.
                if (activeProfile == null || string.IsNullOrWhiteSpace(activeProfile.Account) || string.IsNullOrEmpty(activeProfile.Password))
                {
                    VoiceStatusChanged("Voice: enter account credentials in the launcher");
                    return;
                }

                AudioOutputDevice outputDevice = cmbOutputDevices.SelectedItem as AudioOutputDevice;
                // uint.MaxValue is passed when no output device is selected.
                uint outputDeviceId = outputDevice == null ? uint.MaxValue : outputDevice.DeviceId;
                if (string.Equals(LauncherConfig.VoiceEngine, "webrtc", StringComparison.Ordinal))
                {
                    VoiceStatusChanged("Voice: checking WebView2 Runtime...");
                    try
                    {
                        // The runtime check runs off the UI thread, and execution comes back to
                        // the UI thread after the await. The form or the game may have gone away
                        // in the meantime, so the next line checks before building the host.
                        string runtimeDescription = await Task.Run(delegate
                        {
                            return WebViewRtcSupport.EnsureRuntimeAvailable();
                        });

                        if (IsDisposed || !IsGameRunning())
                            return;

                        AppendLog("WebView2 Runtime: " + runtimeDescription);
                        m_RtcHost = CreateRtcHost(isLocalEndpoint);
                    }
                    catch (Exception rtcException)
                    {
                        m_RtcHost = null;
                        VoiceStatusChanged("Voice: WebRTC setup failed (" + rtcException.Message + ")");
                        return;
                    }
                }

                m_VoiceClient = new MicroDVoiceClient(LauncherConfig.GetVoiceEndpoint(), activeProfile.Account, activeProfile.Password, outputDeviceId, VoiceStatusChanged, m_RtcHost, GetSelectedInputName(), GetSelectedOutputName());
                m_VoiceClient.Start(m_MicrophoneEnabled);
                // The new client starts with the current push-to-talk state, so a key already held
                // down is honoured.
                m_VoiceClient.SetTransmitPressed(m_IsPushToTalkPressed);
            }
            catch (Exception ex)
            {
                StopVoiceClient();
                VoiceStatusChanged("Voice: unavailable (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// NoInlining keeps this as its own unit for the JIT compiler, so the types it refers to
        /// are resolved only when it first runs, after the runtime check.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IRtcHost CreateRtcHost(bool allowInsecureLocalRtc)
        {
            if (!WebViewRtcSupport.IsAvailable())
                throw new InvalidOperationException("Microsoft Edge WebView2 Runtime is not installed");
            return new WebViewRtcHost(allowInsecureLocalRtc);
        }

        /// <summary>
        /// An empty string stands for the system default device.
        /// </summary>
        private string GetSelectedInputName()
        {
            var selected = cmbMicrophones.SelectedItem as AudioInputDevice;
            return selected != null && !selected.IsSystemDefault ? selected.Name : "";
        }

        private string GetSelectedOutputName()
        {
            var selected = cmbOutputDevices.SelectedItem as AudioOutputDevice;
            return selected != null && !selected.IsSystemDefault ? selected.Name : "";
        }

        /// <summary>
        /// Transmission is released before disposal. The voice client is disposed before the RTC
        /// host it was given.
        /// </summary>
        private void StopVoiceClient()
        {
            if (m_VoiceClient != null)
            {
                m_VoiceClient.SetTransmitPressed(false);
                m_VoiceClient.Dispose();
                m_VoiceClient = null;
            }

            if (m_RtcHost != null)
            {
                m_RtcHost.Dispose();
                m_RtcHost = null;
            }
        }

        /// <summary>
        /// Can be called from the voice client's callbacks, so the update is posted to the UI
        /// thread. Nothing is shown once the form is disposed or has no handle.
        /// </summary>
        private void VoiceStatusChanged(string status)
        {
            if (IsDisposed || !IsHandleCreated)
                return;

            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (!IsDisposed)
                    {
                        lblVoiceStatus.Text = status;
                        m_VoiceStatusToolTip.SetToolTip(lblVoiceStatus, status);
                    }
                });
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Builds the layout. The language combo box gets no handler here;
        /// InitializeLanguageSelector attaches it. Auto Login, Fast Login and the version label are
        /// hidden, but the two checkboxes still feed Credentials_Changed. Both timers are owned by
        /// the components container.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tabLauncher = new System.Windows.Forms.TabPage();
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.brameroLogo = new System.Windows.Forms.PictureBox();
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.lblServerStatus = new System.Windows.Forms.Label();
            this.lblVersionInfo = new System.Windows.Forms.Label();
            this.grpAccount = new System.Windows.Forms.GroupBox();
            this.chkFastLogin = new System.Windows.Forms.CheckBox();
            this.lblLanguage = new System.Windows.Forms.Label();
            this.cmbLanguage = new System.Windows.Forms.ComboBox();
            this.lblConnection = new System.Windows.Forms.Label();
            this.lblProfile = new System.Windows.Forms.Label();
            this.cmbProfiles = new System.Windows.Forms.ComboBox();
            this.btnNewProfile = new System.Windows.Forms.Button();
            this.btnDeleteProfile = new System.Windows.Forms.Button();
            this.chkAutoLogin = new System.Windows.Forms.CheckBox();
            this.lblAccount = new System.Windows.Forms.Label();
            this.txtAccount = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.chkSavePassword = new System.Windows.Forms.CheckBox();
            this.lblSavePassword = new System.Windows.Forms.Label();
            this.chkShowPassword = new System.Windows.Forms.CheckBox();
            this.lblShowPassword = new System.Windows.Forms.Label();
            this.cmbServers = new System.Windows.Forms.ComboBox();
            this.lblStatusMessage = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblProgressDetails = new System.Windows.Forms.Label();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.chkFullCheck = new System.Windows.Forms.CheckBox();
            this.btnOpenFolder = new System.Windows.Forms.Button();
            this.btnCheckFiles = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnPlay = new System.Windows.Forms.Button();
            this.tabMicrophone = new System.Windows.Forms.TabPage();
            this.lblMicrophoneDevice = new System.Windows.Forms.Label();
            this.cmbMicrophones = new System.Windows.Forms.ComboBox();
            this.btnRefreshMicrophones = new System.Windows.Forms.Button();
            this.lblMicrophoneStatus = new System.Windows.Forms.Label();
            this.lblOutputDevice = new System.Windows.Forms.Label();
            this.cmbOutputDevices = new System.Windows.Forms.ComboBox();
            this.lblMicrophoneLevel = new System.Windows.Forms.Label();
            this.microphoneLevelBar = new System.Windows.Forms.ProgressBar();
            this.lblMicrophoneCaptureStatus = new System.Windows.Forms.Label();
            this.lblVoiceStatus = new System.Windows.Forms.Label();
            this.lblHotkeys = new System.Windows.Forms.Label();
            this.lblPushToTalkHotkey = new System.Windows.Forms.Label();
            this.txtPushToTalkHotkey = new System.Windows.Forms.TextBox();
            this.btnToggleMicrophone = new System.Windows.Forms.Button();
            this.m_VoiceStatusToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.microphoneMeterTimer = new System.Windows.Forms.Timer(this.components);
            this.m_WindowTitleTimer = new System.Windows.Forms.Timer(this.components);
            this.tabMain.SuspendLayout();
            this.tabLauncher.SuspendLayout();
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.brameroLogo).BeginInit();
            this.grpAccount.SuspendLayout();
            this.tabMicrophone.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tabLauncher);
            this.tabMain.Controls.Add(this.tabMicrophone);
            this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabMain.Location = new System.Drawing.Point(0, 0);
            this.tabMain.Name = "tabMain";
            this.tabMain.SelectedIndex = 0;
            this.tabMain.Size = new System.Drawing.Size(759, 700);
            this.tabMain.TabIndex = 0;
            this.tabMain.SelectedIndexChanged += new System.EventHandler(this.TabMain_SelectedIndexChanged);
            // 
            // tabLauncher
            // 
            this.tabLauncher.BackColor = System.Drawing.Color.FromArgb(18, 18, 22);
            this.tabLauncher.Controls.Add(this.pnlHeader);
            this.tabLauncher.Controls.Add(this.grpAccount);
            this.tabLauncher.Controls.Add(this.lblStatusMessage);
            this.tabLauncher.Controls.Add(this.progressBar);
            this.tabLauncher.Controls.Add(this.lblProgressDetails);
            this.tabLauncher.Controls.Add(this.txtLog);
            this.tabLauncher.Controls.Add(this.chkFullCheck);
            this.tabLauncher.Controls.Add(this.btnOpenFolder);
            this.tabLauncher.Controls.Add(this.btnCheckFiles);
            this.tabLauncher.Controls.Add(this.btnCancel);
            this.tabLauncher.Controls.Add(this.btnPlay);
            this.tabLauncher.Location = new System.Drawing.Point(4, 26);
            this.tabLauncher.Name = "tabLauncher";
            this.tabLauncher.Size = new System.Drawing.Size(751, 670);
            this.tabLauncher.TabIndex = 0;
            this.tabLauncher.Text = "Launcher";
            // 
            // pnlHeader
            // 
            this.pnlHeader.BackColor = System.Drawing.Color.FromArgb(28, 28, 35);
            this.pnlHeader.Controls.Add(this.brameroLogo);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Controls.Add(this.lblSubtitle);
            this.pnlHeader.Controls.Add(this.lblServerStatus);
            this.pnlHeader.Controls.Add(this.lblVersionInfo);
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(755, 75);
            this.pnlHeader.TabIndex = 0;
            // 
            // brameroLogo
            // 
            this.brameroLogo.Image = global::ObviTia.LauncherStrings.areslogo;
            this.brameroLogo.Location = new System.Drawing.Point(9, 7);
            this.brameroLogo.MinimumSize = new System.Drawing.Size(100, 10);
            this.brameroLogo.Name = "brameroLogo";
            this.brameroLogo.Size = new System.Drawing.Size(141, 44);
            this.brameroLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.brameroLogo.TabIndex = 4;
            this.brameroLogo.TabStop = false;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 20F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.FromArgb(245, 158, 11);
            this.lblTitle.Location = new System.Drawing.Point(20, 10);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(130, 37);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "BRAMERO UO";
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblSubtitle.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            this.lblSubtitle.Location = new System.Drawing.Point(12, 54);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(208, 15);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Text = "Official Game Launcher BrameroUO/Razor";
            // 
            // lblServerStatus
            // 
            this.lblServerStatus.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.lblServerStatus.ForeColor = System.Drawing.Color.FromArgb(234, 179, 8);
            this.lblServerStatus.Location = new System.Drawing.Point(450, 27);
            this.lblServerStatus.Name = "lblServerStatus";
            this.lblServerStatus.Size = new System.Drawing.Size(277, 24);
            this.lblServerStatus.TabIndex = 2;
            this.lblServerStatus.Text = "BrameroUO: Checking...";
            this.lblServerStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblVersionInfo
            // 
            this.lblVersionInfo.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lblVersionInfo.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            this.lblVersionInfo.Location = new System.Drawing.Point(510, 44);
            this.lblVersionInfo.Name = "lblVersionInfo";
            this.lblVersionInfo.Size = new System.Drawing.Size(185, 20);
            this.lblVersionInfo.TabIndex = 3;
            this.lblVersionInfo.Text = "Client version: 7.0.20.0";
            this.lblVersionInfo.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblVersionInfo.Visible = false;
            // 
            // grpAccount
            // 
            this.grpAccount.BackColor = System.Drawing.Color.FromArgb(24, 24, 30);
            this.grpAccount.Controls.Add(this.chkFastLogin);
            this.grpAccount.Controls.Add(this.lblLanguage);
            this.grpAccount.Controls.Add(this.cmbLanguage);
            this.grpAccount.Controls.Add(this.lblConnection);
            this.grpAccount.Controls.Add(this.lblProfile);
            this.grpAccount.Controls.Add(this.cmbProfiles);
            this.grpAccount.Controls.Add(this.btnNewProfile);
            this.grpAccount.Controls.Add(this.btnDeleteProfile);
            this.grpAccount.Controls.Add(this.chkAutoLogin);
            this.grpAccount.Controls.Add(this.lblAccount);
            this.grpAccount.Controls.Add(this.txtAccount);
            this.grpAccount.Controls.Add(this.lblPassword);
            this.grpAccount.Controls.Add(this.txtPassword);
            this.grpAccount.Controls.Add(this.chkSavePassword);
            this.grpAccount.Controls.Add(this.lblSavePassword);
            this.grpAccount.Controls.Add(this.chkShowPassword);
            this.grpAccount.Controls.Add(this.lblShowPassword);
            this.grpAccount.Controls.Add(this.cmbServers);
            this.grpAccount.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.grpAccount.ForeColor = System.Drawing.Color.FromArgb(245, 158, 11);
            this.grpAccount.Location = new System.Drawing.Point(8, 85);
            this.grpAccount.Name = "grpAccount";
            this.grpAccount.Size = new System.Drawing.Size(735, 134);
            this.grpAccount.TabIndex = 1;
            this.grpAccount.TabStop = false;
            this.grpAccount.Text = " Account Profile ";
            // 
            // chkFastLogin
            // 
            this.chkFastLogin.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.chkFastLogin.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.chkFastLogin.Location = new System.Drawing.Point(6, 98);
            this.chkFastLogin.Name = "chkFastLogin";
            this.chkFastLogin.Size = new System.Drawing.Size(80, 24);
            this.chkFastLogin.TabIndex = 15;
            this.chkFastLogin.Text = "Fast Login";
            this.chkFastLogin.Visible = false;
            this.chkFastLogin.CheckedChanged += new System.EventHandler(this.Credentials_Changed);
            // 
            // lblLanguage
            // 
            this.lblLanguage.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblLanguage.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblLanguage.Location = new System.Drawing.Point(488, 100);
            this.lblLanguage.Name = "lblLanguage";
            this.lblLanguage.Size = new System.Drawing.Size(92, 22);
            this.lblLanguage.TabIndex = 16;
            this.lblLanguage.Text = "Language:";
            // 
            // cmbLanguage
            // 
            this.cmbLanguage.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.cmbLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLanguage.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.cmbLanguage.ForeColor = System.Drawing.Color.White;
            this.cmbLanguage.Location = new System.Drawing.Point(588, 97);
            this.cmbLanguage.Name = "cmbLanguage";
            this.cmbLanguage.Size = new System.Drawing.Size(133, 21);
            this.cmbLanguage.TabIndex = 15;
            // 
            // lblConnection
            // 
            this.lblConnection.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblConnection.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblConnection.Location = new System.Drawing.Point(488, 69);
            this.lblConnection.Name = "lblConnection";
            this.lblConnection.Size = new System.Drawing.Size(92, 22);
            this.lblConnection.TabIndex = 14;
            this.lblConnection.Text = "Connection:";
            // 
            // lblProfile
            // 
            this.lblProfile.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblProfile.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblProfile.Location = new System.Drawing.Point(15, 32);
            this.lblProfile.Name = "lblProfile";
            this.lblProfile.Size = new System.Drawing.Size(70, 22);
            this.lblProfile.TabIndex = 0;
            this.lblProfile.Text = "Profile:";
            // 
            // cmbProfiles
            // 
            this.cmbProfiles.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.cmbProfiles.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbProfiles.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.cmbProfiles.ForeColor = System.Drawing.Color.White;
            this.cmbProfiles.Location = new System.Drawing.Point(90, 29);
            this.cmbProfiles.Name = "cmbProfiles";
            this.cmbProfiles.Size = new System.Drawing.Size(208, 25);
            this.cmbProfiles.TabIndex = 1;
            this.cmbProfiles.SelectedIndexChanged += new System.EventHandler(this.CmbProfiles_SelectedIndexChanged);
            // 
            // btnNewProfile
            // 
            this.btnNewProfile.BackColor = System.Drawing.Color.FromArgb(55, 65, 81);
            this.btnNewProfile.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(75, 85, 99);
            this.btnNewProfile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnNewProfile.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnNewProfile.ForeColor = System.Drawing.Color.White;
            this.btnNewProfile.Location = new System.Drawing.Point(309, 26);
            this.btnNewProfile.Name = "btnNewProfile";
            this.btnNewProfile.Size = new System.Drawing.Size(85, 27);
            this.btnNewProfile.TabIndex = 2;
            this.btnNewProfile.Text = "+ Create";
            this.btnNewProfile.UseVisualStyleBackColor = false;
            this.btnNewProfile.Click += new System.EventHandler(this.BtnNewProfile_Click);
            // 
            // btnDeleteProfile
            // 
            this.btnDeleteProfile.BackColor = System.Drawing.Color.FromArgb(45, 45, 52);
            this.btnDeleteProfile.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(75, 85, 99);
            this.btnDeleteProfile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnDeleteProfile.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.btnDeleteProfile.ForeColor = System.Drawing.Color.FromArgb(239, 68, 68);
            this.btnDeleteProfile.Location = new System.Drawing.Point(399, 26);
            this.btnDeleteProfile.Name = "btnDeleteProfile";
            this.btnDeleteProfile.Size = new System.Drawing.Size(75, 27);
            this.btnDeleteProfile.TabIndex = 3;
            this.btnDeleteProfile.Text = "Delete";
            this.btnDeleteProfile.UseVisualStyleBackColor = false;
            this.btnDeleteProfile.Click += new System.EventHandler(this.BtnDeleteProfile_Click);
            // 
            // chkAutoLogin
            // 
            this.chkAutoLogin.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.chkAutoLogin.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.chkAutoLogin.Location = new System.Drawing.Point(333, 97);
            this.chkAutoLogin.Name = "chkAutoLogin";
            this.chkAutoLogin.Size = new System.Drawing.Size(101, 24);
            this.chkAutoLogin.TabIndex = 14;
            this.chkAutoLogin.Text = "Auto Login";
            this.chkAutoLogin.Visible = false;
            this.chkAutoLogin.CheckedChanged += new System.EventHandler(this.Credentials_Changed);
            // 
            // lblAccount
            // 
            this.lblAccount.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblAccount.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblAccount.Location = new System.Drawing.Point(15, 70);
            this.lblAccount.Name = "lblAccount";
            this.lblAccount.Size = new System.Drawing.Size(70, 22);
            this.lblAccount.TabIndex = 4;
            this.lblAccount.Text = "Account:";
            // 
            // txtAccount
            // 
            this.txtAccount.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.txtAccount.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtAccount.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.txtAccount.ForeColor = System.Drawing.Color.White;
            this.txtAccount.Location = new System.Drawing.Point(90, 66);
            this.txtAccount.Name = "txtAccount";
            this.txtAccount.Size = new System.Drawing.Size(150, 24);
            this.txtAccount.TabIndex = 5;
            this.txtAccount.TextChanged += new System.EventHandler(this.Credentials_Changed);
            // 
            // lblPassword
            // 
            this.lblPassword.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblPassword.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblPassword.Location = new System.Drawing.Point(248, 69);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(60, 22);
            this.lblPassword.TabIndex = 6;
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.txtPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtPassword.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.txtPassword.ForeColor = System.Drawing.Color.White;
            this.txtPassword.Location = new System.Drawing.Point(319, 65);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(155, 24);
            this.txtPassword.TabIndex = 7;
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.TextChanged += new System.EventHandler(this.Credentials_Changed);
            // 
            // chkSavePassword
            // 
            this.chkSavePassword.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.chkSavePassword.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.chkSavePassword.Location = new System.Drawing.Point(90, 100);
            this.chkSavePassword.Name = "chkSavePassword";
            this.chkSavePassword.Size = new System.Drawing.Size(18, 18);
            this.chkSavePassword.TabIndex = 8;
            this.chkSavePassword.CheckedChanged += new System.EventHandler(this.Credentials_Changed);
            // 
            // lblSavePassword
            // 
            this.lblSavePassword.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lblSavePassword.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblSavePassword.Location = new System.Drawing.Point(108, 96);
            this.lblSavePassword.Name = "lblSavePassword";
            this.lblSavePassword.Size = new System.Drawing.Size(110, 24);
            this.lblSavePassword.TabIndex = 9;
            this.lblSavePassword.Text = "Save password";
            this.lblSavePassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblSavePassword.Click += new System.EventHandler(this.LblSavePassword_Click);
            // 
            // chkShowPassword
            // 
            this.chkShowPassword.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.chkShowPassword.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.chkShowPassword.Location = new System.Drawing.Point(217, 100);
            this.chkShowPassword.Name = "chkShowPassword";
            this.chkShowPassword.Size = new System.Drawing.Size(18, 18);
            this.chkShowPassword.TabIndex = 10;
            this.chkShowPassword.CheckedChanged += new System.EventHandler(this.ChkShowPassword_CheckedChanged);
            // 
            // lblShowPassword
            // 
            this.lblShowPassword.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lblShowPassword.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblShowPassword.Location = new System.Drawing.Point(235, 96);
            this.lblShowPassword.Name = "lblShowPassword";
            this.lblShowPassword.Size = new System.Drawing.Size(100, 24);
            this.lblShowPassword.TabIndex = 11;
            this.lblShowPassword.Text = "Show password";
            this.lblShowPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblShowPassword.Click += new System.EventHandler(this.LblShowPassword_Click);
            // 
            // cmbServers
            // 
            this.cmbServers.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.cmbServers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbServers.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.cmbServers.ForeColor = System.Drawing.Color.White;
            this.cmbServers.Location = new System.Drawing.Point(586, 67);
            this.cmbServers.Name = "cmbServers";
            this.cmbServers.Size = new System.Drawing.Size(133, 21);
            this.cmbServers.TabIndex = 13;
            this.cmbServers.SelectedIndexChanged += new System.EventHandler(this.CmbServers_SelectedIndexChanged);
            // 
            // lblStatusMessage
            // 
            this.lblStatusMessage.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblStatusMessage.ForeColor = System.Drawing.Color.FromArgb(243, 244, 246);
            this.lblStatusMessage.Location = new System.Drawing.Point(20, 230);
            this.lblStatusMessage.Name = "lblStatusMessage";
            this.lblStatusMessage.Size = new System.Drawing.Size(665, 24);
            this.lblStatusMessage.TabIndex = 2;
            this.lblStatusMessage.Text = "Initializing launcher...";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(20, 258);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(723, 22);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 3;
            // 
            // lblProgressDetails
            // 
            this.lblProgressDetails.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lblProgressDetails.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            this.lblProgressDetails.Location = new System.Drawing.Point(20, 285);
            this.lblProgressDetails.Name = "lblProgressDetails";
            this.lblProgressDetails.Size = new System.Drawing.Size(665, 20);
            this.lblProgressDetails.TabIndex = 4;
            this.lblProgressDetails.Text = "Waiting to start...";
            // 
            // txtLog
            // 
            this.txtLog.BackColor = System.Drawing.Color.FromArgb(24, 24, 28);
            this.txtLog.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtLog.Font = new System.Drawing.Font("Consolas", 8.5F);
            this.txtLog.ForeColor = System.Drawing.Color.FromArgb(209, 213, 219);
            this.txtLog.Location = new System.Drawing.Point(8, 310);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(735, 220);
            this.txtLog.TabIndex = 5;
            // 
            // chkFullCheck
            // 
            this.chkFullCheck.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.chkFullCheck.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            this.chkFullCheck.Location = new System.Drawing.Point(8, 536);
            this.chkFullCheck.Name = "chkFullCheck";
            this.chkFullCheck.Size = new System.Drawing.Size(230, 24);
            this.chkFullCheck.TabIndex = 6;
            this.chkFullCheck.Text = "Full file verification";
            // 
            // btnOpenFolder
            // 
            this.btnOpenFolder.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.btnOpenFolder.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(63, 63, 70);
            this.btnOpenFolder.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnOpenFolder.ForeColor = System.Drawing.Color.White;
            this.btnOpenFolder.Location = new System.Drawing.Point(8, 566);
            this.btnOpenFolder.Name = "btnOpenFolder";
            this.btnOpenFolder.Size = new System.Drawing.Size(110, 34);
            this.btnOpenFolder.TabIndex = 7;
            this.btnOpenFolder.Text = "Game folder";
            this.btnOpenFolder.UseVisualStyleBackColor = false;
            this.btnOpenFolder.Click += new System.EventHandler(this.BtnOpenFolder_Click);
            // 
            // btnCheckFiles
            // 
            this.btnCheckFiles.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.btnCheckFiles.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(63, 63, 70);
            this.btnCheckFiles.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCheckFiles.ForeColor = System.Drawing.Color.White;
            this.btnCheckFiles.Location = new System.Drawing.Point(126, 566);
            this.btnCheckFiles.Name = "btnCheckFiles";
            this.btnCheckFiles.Size = new System.Drawing.Size(120, 34);
            this.btnCheckFiles.TabIndex = 8;
            this.btnCheckFiles.Text = "Check again";
            this.btnCheckFiles.UseVisualStyleBackColor = false;
            this.btnCheckFiles.Click += new System.EventHandler(this.BtnCheckFiles_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(127, 29, 29);
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.ForeColor = System.Drawing.Color.FromArgb(239, 68, 68);
            this.btnCancel.Location = new System.Drawing.Point(253, 566);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 34);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Visible = false;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // btnPlay
            // 
            this.btnPlay.BackColor = System.Drawing.Color.FromArgb(220, 38, 38);
            this.btnPlay.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(239, 68, 68);
            this.btnPlay.FlatAppearance.BorderSize = 2;
            this.btnPlay.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnPlay.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.btnPlay.ForeColor = System.Drawing.Color.White;
            this.btnPlay.Location = new System.Drawing.Point(551, 545);
            this.btnPlay.Name = "btnPlay";
            this.btnPlay.Size = new System.Drawing.Size(190, 55);
            this.btnPlay.TabIndex = 10;
            this.btnPlay.Text = "PLAY";
            this.btnPlay.UseVisualStyleBackColor = false;
            this.btnPlay.Click += new System.EventHandler(this.BtnPlay_Click);
            // 
            // tabMicrophone
            // 
            this.tabMicrophone.BackColor = System.Drawing.Color.FromArgb(18, 18, 22);
            this.tabMicrophone.Controls.Add(this.lblMicrophoneDevice);
            this.tabMicrophone.Controls.Add(this.cmbMicrophones);
            this.tabMicrophone.Controls.Add(this.btnRefreshMicrophones);
            this.tabMicrophone.Controls.Add(this.lblMicrophoneStatus);
            this.tabMicrophone.Controls.Add(this.lblOutputDevice);
            this.tabMicrophone.Controls.Add(this.cmbOutputDevices);
            this.tabMicrophone.Controls.Add(this.lblMicrophoneLevel);
            this.tabMicrophone.Controls.Add(this.microphoneLevelBar);
            this.tabMicrophone.Controls.Add(this.lblMicrophoneCaptureStatus);
            this.tabMicrophone.Controls.Add(this.lblVoiceStatus);
            this.tabMicrophone.Controls.Add(this.lblHotkeys);
            this.tabMicrophone.Controls.Add(this.lblPushToTalkHotkey);
            this.tabMicrophone.Controls.Add(this.txtPushToTalkHotkey);
            this.tabMicrophone.Controls.Add(this.btnToggleMicrophone);
            this.tabMicrophone.Location = new System.Drawing.Point(4, 26);
            this.tabMicrophone.Name = "tabMicrophone";
            this.tabMicrophone.Size = new System.Drawing.Size(751, 670);
            this.tabMicrophone.TabIndex = 1;
            this.tabMicrophone.Text = "Microphone";
            // 
            // lblMicrophoneDevice
            // 
            this.lblMicrophoneDevice.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblMicrophoneDevice.Location = new System.Drawing.Point(110, 94);
            this.lblMicrophoneDevice.Name = "lblMicrophoneDevice";
            this.lblMicrophoneDevice.Size = new System.Drawing.Size(140, 24);
            this.lblMicrophoneDevice.TabIndex = 0;
            this.lblMicrophoneDevice.Text = "Input device:";
            this.lblMicrophoneDevice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cmbMicrophones
            // 
            this.cmbMicrophones.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.cmbMicrophones.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMicrophones.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.cmbMicrophones.ForeColor = System.Drawing.Color.White;
            this.cmbMicrophones.Location = new System.Drawing.Point(110, 124);
            this.cmbMicrophones.Name = "cmbMicrophones";
            this.cmbMicrophones.Size = new System.Drawing.Size(420, 25);
            this.cmbMicrophones.TabIndex = 1;
            this.cmbMicrophones.SelectedIndexChanged += new System.EventHandler(this.CmbMicrophones_SelectedIndexChanged);
            // 
            // btnRefreshMicrophones
            // 
            this.btnRefreshMicrophones.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.btnRefreshMicrophones.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(63, 63, 70);
            this.btnRefreshMicrophones.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRefreshMicrophones.ForeColor = System.Drawing.Color.White;
            this.btnRefreshMicrophones.Location = new System.Drawing.Point(542, 123);
            this.btnRefreshMicrophones.Name = "btnRefreshMicrophones";
            this.btnRefreshMicrophones.Size = new System.Drawing.Size(100, 29);
            this.btnRefreshMicrophones.TabIndex = 2;
            this.btnRefreshMicrophones.Text = "Refresh";
            this.btnRefreshMicrophones.UseVisualStyleBackColor = false;
            this.btnRefreshMicrophones.Click += new System.EventHandler(this.BtnRefreshMicrophones_Click);
            // 
            // lblMicrophoneStatus
            // 
            this.lblMicrophoneStatus.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            this.lblMicrophoneStatus.Location = new System.Drawing.Point(110, 166);
            this.lblMicrophoneStatus.Name = "lblMicrophoneStatus";
            this.lblMicrophoneStatus.Size = new System.Drawing.Size(620, 24);
            this.lblMicrophoneStatus.TabIndex = 3;
            this.lblMicrophoneStatus.Text = "No microphone devices detected.";
            this.lblMicrophoneStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblOutputDevice
            // 
            this.lblOutputDevice.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblOutputDevice.Location = new System.Drawing.Point(110, 198);
            this.lblOutputDevice.Name = "lblOutputDevice";
            this.lblOutputDevice.Size = new System.Drawing.Size(140, 24);
            this.lblOutputDevice.TabIndex = 4;
            this.lblOutputDevice.Text = "Output device:";
            this.lblOutputDevice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cmbOutputDevices
            // 
            this.cmbOutputDevices.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.cmbOutputDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbOutputDevices.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.cmbOutputDevices.ForeColor = System.Drawing.Color.White;
            this.cmbOutputDevices.Location = new System.Drawing.Point(110, 228);
            this.cmbOutputDevices.Name = "cmbOutputDevices";
            this.cmbOutputDevices.Size = new System.Drawing.Size(532, 25);
            this.cmbOutputDevices.TabIndex = 5;
            this.cmbOutputDevices.SelectedIndexChanged += new System.EventHandler(this.CmbOutputDevices_SelectedIndexChanged);
            // 
            // lblMicrophoneLevel
            // 
            this.lblMicrophoneLevel.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblMicrophoneLevel.Location = new System.Drawing.Point(110, 266);
            this.lblMicrophoneLevel.Name = "lblMicrophoneLevel";
            this.lblMicrophoneLevel.Size = new System.Drawing.Size(180, 24);
            this.lblMicrophoneLevel.TabIndex = 6;
            this.lblMicrophoneLevel.Text = "Microphone level:";
            this.lblMicrophoneLevel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // microphoneLevelBar
            // 
            this.microphoneLevelBar.ForeColor = System.Drawing.Color.FromArgb(34, 197, 94);
            this.microphoneLevelBar.Location = new System.Drawing.Point(110, 296);
            this.microphoneLevelBar.Name = "microphoneLevelBar";
            this.microphoneLevelBar.Size = new System.Drawing.Size(532, 24);
            this.microphoneLevelBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.microphoneLevelBar.TabIndex = 7;
            // 
            // lblMicrophoneCaptureStatus
            // 
            this.lblMicrophoneCaptureStatus.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            this.lblMicrophoneCaptureStatus.Location = new System.Drawing.Point(110, 328);
            this.lblMicrophoneCaptureStatus.Name = "lblMicrophoneCaptureStatus";
            this.lblMicrophoneCaptureStatus.Size = new System.Drawing.Size(620, 24);
            this.lblMicrophoneCaptureStatus.TabIndex = 8;
            this.lblMicrophoneCaptureStatus.Text = "Meter paused.";
            this.lblMicrophoneCaptureStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblVoiceStatus
            // 
            this.lblVoiceStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right));
            this.lblVoiceStatus.AutoEllipsis = true;
            this.lblVoiceStatus.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            this.lblVoiceStatus.Location = new System.Drawing.Point(110, 352);
            this.lblVoiceStatus.Name = "lblVoiceStatus";
            this.lblVoiceStatus.Size = new System.Drawing.Size(620, 24);
            this.lblVoiceStatus.TabIndex = 9;
            this.lblVoiceStatus.Text = "Voice: not connected";
            this.lblVoiceStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.m_VoiceStatusToolTip.SetToolTip(this.lblVoiceStatus, "Voice: not connected");
            // 
            // lblHotkeys
            // 
            this.lblHotkeys.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            this.lblHotkeys.ForeColor = System.Drawing.Color.FromArgb(245, 158, 11);
            this.lblHotkeys.Location = new System.Drawing.Point(110, 395);
            this.lblHotkeys.Name = "lblHotkeys";
            this.lblHotkeys.Size = new System.Drawing.Size(180, 28);
            this.lblHotkeys.TabIndex = 10;
            this.lblHotkeys.Text = "Hotkeys";
            this.lblHotkeys.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblPushToTalkHotkey
            // 
            this.lblPushToTalkHotkey.ForeColor = System.Drawing.Color.FromArgb(212, 212, 216);
            this.lblPushToTalkHotkey.Location = new System.Drawing.Point(110, 428);
            this.lblPushToTalkHotkey.Name = "lblPushToTalkHotkey";
            this.lblPushToTalkHotkey.Size = new System.Drawing.Size(200, 26);
            this.lblPushToTalkHotkey.TabIndex = 11;
            this.lblPushToTalkHotkey.Text = "Push-to-talk:";
            this.lblPushToTalkHotkey.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtPushToTalkHotkey
            // 
            this.txtPushToTalkHotkey.BackColor = System.Drawing.Color.FromArgb(39, 39, 45);
            this.txtPushToTalkHotkey.ForeColor = System.Drawing.Color.White;
            this.txtPushToTalkHotkey.Location = new System.Drawing.Point(326, 428);
            this.txtPushToTalkHotkey.Name = "txtPushToTalkHotkey";
            this.txtPushToTalkHotkey.ReadOnly = true;
            this.txtPushToTalkHotkey.Size = new System.Drawing.Size(204, 24);
            this.txtPushToTalkHotkey.TabIndex = 12;
            this.txtPushToTalkHotkey.Text = "Not set";
            this.txtPushToTalkHotkey.Enter += new System.EventHandler(this.HotkeyInput_Enter);
            this.txtPushToTalkHotkey.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HotkeyInput_KeyDown);
            this.txtPushToTalkHotkey.Leave += new System.EventHandler(this.HotkeyInput_Leave);
            // 
            // btnToggleMicrophone
            // 
            this.btnToggleMicrophone.BackColor = System.Drawing.Color.FromArgb(185, 28, 28);
            this.btnToggleMicrophone.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(239, 68, 68);
            this.btnToggleMicrophone.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnToggleMicrophone.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.btnToggleMicrophone.ForeColor = System.Drawing.Color.White;
            this.btnToggleMicrophone.Location = new System.Drawing.Point(110, 489);
            this.btnToggleMicrophone.Name = "btnToggleMicrophone";
            this.btnToggleMicrophone.Size = new System.Drawing.Size(532, 38);
            this.btnToggleMicrophone.TabIndex = 13;
            this.btnToggleMicrophone.Text = "TURN OFF MIC AND MUTE ALL";
            this.btnToggleMicrophone.UseVisualStyleBackColor = false;
            this.btnToggleMicrophone.Click += new System.EventHandler(this.BtnToggleMicrophone_Click);
            // 
            // microphoneMeterTimer
            // 
            this.microphoneMeterTimer.Interval = 50;
            this.microphoneMeterTimer.Tick += new System.EventHandler(this.MicrophoneMeterTimer_Tick);
            // 
            // m_WindowTitleTimer
            // 
            this.m_WindowTitleTimer.Interval = 500;
            this.m_WindowTitleTimer.Tick += new System.EventHandler(this.WindowTitleTimer_Tick);
            // 
            // MainForm
            // 
            this.BackColor = System.Drawing.Color.FromArgb(18, 18, 22);
            this.ClientSize = new System.Drawing.Size(759, 700);
            this.Controls.Add(this.tabMain);
            this.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Bramero UO - Game Launcher";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.tabMain.ResumeLayout(false);
            this.tabLauncher.ResumeLayout(false);
            this.tabLauncher.PerformLayout();
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.brameroLogo).EndInit();
            this.grpAccount.ResumeLayout(false);
            this.grpAccount.PerformLayout();
            this.tabMicrophone.ResumeLayout(false);
            this.tabMicrophone.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
