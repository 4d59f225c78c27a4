using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace ObviTia
{
    public class InstallerForm : Form
    {
        private string m_InstallDirectory;
        private UpdaterEngine m_Updater;
        private Thread m_WorkThread;

        private Label lblTitle;
        private Label lblSubtitle;
        private Label lblPath;
        private TextBox txtPath;
        private Button btnBrowse;
        private Label lblStatusMessage;
        private Label lblProgressDetails;
        private ProgressBar progressBar;
        private TextBox txtLog;
        private Button btnStartInstall;
        private Button btnCancel;
        private Button btnFinish;

        private bool m_IsInstalling = false;
        private bool m_IsComplete = false;

        public InstallerForm()
        {
            // The default is C:\Games when that folder or the C: drive exists, then D:\Games,
            // otherwise the user profile. ClassicBramero is always appended.
            string baseAppPath;
            if (Directory.Exists(@"C:\Games"))
            {
                baseAppPath = @"C:\Games";
            }
            else if (Directory.Exists(@"C:\"))
            {
                baseAppPath = @"C:\Games";
            }
            else if (Directory.Exists(@"D:\Games"))
            {
                baseAppPath = @"D:\Games";
            }
            else
            {
                baseAppPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            m_InstallDirectory = Path.Combine(baseAppPath, "ClassicBramero");

            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "Bramero UO - ClassicUO Setup & Client Installer";
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.Size = new Size(680, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(18, 18, 22);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5f);

            // Header Panel
            Panel pnlHeader = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(680, 80),
                BackColor = Color.FromArgb(28, 28, 35)
            };
            this.Controls.Add(pnlHeader);

            lblTitle = new Label
            {
                Text = "BRAMERO UO CLASSICUO INSTALLER",
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 158, 11),
                Location = new Point(20, 12),
                AutoSize = true
            };
            pnlHeader.Controls.Add(lblTitle);

            lblSubtitle = new Label
            {
                Text = "Game client with ClassicUO and Razor Enhanced",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(156, 163, 175),
                Location = new Point(24, 48),
                AutoSize = true
            };
            pnlHeader.Controls.Add(lblSubtitle);

            // Path selection
            lblPath = new Label
            {
                Text = "Game installation folder (the ClassicBramero folder will be created):",
                Location = new Point(20, 95),
                Size = new Size(625, 22),
                ForeColor = Color.FromArgb(212, 212, 216)
            };
            this.Controls.Add(lblPath);

            txtPath = new TextBox
            {
                Text = m_InstallDirectory,
                Location = new Point(20, 120),
                Size = new Size(505, 26),
                BackColor = Color.FromArgb(39, 39, 45),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(txtPath);

            btnBrowse = new Button
            {
                Text = "Browse...",
                Location = new Point(535, 118),
                Size = new Size(110, 28),
                BackColor = Color.FromArgb(63, 63, 70),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(82, 82, 91);
            btnBrowse.Click += BtnBrowse_Click;
            this.Controls.Add(btnBrowse);

            // Progress Status
            lblStatusMessage = new Label
            {
                Text = "Choose an installation folder and click Start Installation.",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(243, 244, 246),
                Location = new Point(20, 160),
                Size = new Size(625, 24)
            };
            this.Controls.Add(lblStatusMessage);

            progressBar = new ProgressBar
            {
                Location = new Point(20, 188),
                Size = new Size(625, 24),
                Style = ProgressBarStyle.Continuous
            };
            this.Controls.Add(progressBar);

            lblProgressDetails = new Label
            {
                Text = "Waiting to start...",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(156, 163, 175),
                Location = new Point(20, 218),
                Size = new Size(625, 20)
            };
            this.Controls.Add(lblProgressDetails);

            // Installation Log
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(24, 24, 28),
                ForeColor = Color.FromArgb(209, 213, 219),
                Font = new Font("Consolas", 8.5f),
                Location = new Point(20, 245),
                Size = new Size(625, 200),
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(txtLog);

            // Buttons
            btnStartInstall = new Button
            {
                Text = "START INSTALLATION",
                Location = new Point(445, 460),
                Size = new Size(200, 44),
                BackColor = Color.FromArgb(185, 28, 28), // Dark red
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };
            btnStartInstall.FlatAppearance.BorderColor = Color.FromArgb(239, 68, 68);
            btnStartInstall.Click += BtnStartInstall_Click;
            this.Controls.Add(btnStartInstall);

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(335, 460),
                Size = new Size(100, 44),
                BackColor = Color.FromArgb(39, 39, 45),
                ForeColor = Color.FromArgb(212, 212, 216),
                FlatStyle = FlatStyle.Flat
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(63, 63, 70);
            btnCancel.Click += BtnCancel_Click;
            this.Controls.Add(btnCancel);

            btnFinish = new Button
            {
                Text = "LAUNCH GAME",
                Location = new Point(445, 460),
                Size = new Size(200, 44),
                BackColor = Color.FromArgb(22, 163, 74), // Green
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Visible = false
            };
            btnFinish.FlatAppearance.BorderColor = Color.FromArgb(34, 197, 94);
            btnFinish.Click += BtnFinish_Click;
            this.Controls.Add(btnFinish);

            this.FormClosing += InstallerForm_FormClosing;
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            // The folder cannot change while files are being written to it.
            if (m_IsInstalling) return;

            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                folderDialog.Description = "Select a folder for the Bramero UO installation";
                folderDialog.SelectedPath = txtPath.Text;
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    string selected = folderDialog.SelectedPath;
                    // ClassicBramero is appended unless the chosen path already ends with it, so
                    // picking the same folder again does not nest it twice.
                    if (!selected.EndsWith("ClassicBramero", StringComparison.OrdinalIgnoreCase))
                    {
                        selected = Path.Combine(selected, "ClassicBramero");
                    }
                    txtPath.Text = selected;
                    m_InstallDirectory = selected;
                }
            }
        }

        private void AppendLog(string message)
        {
            // This is reached from the worker thread through LogMessage. Invoke marshals the call
            // to the UI thread and blocks the worker until the line is appended.
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => AppendLog(message)));
                return;
            }
            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            txtLog.AppendText($"[{timestamp}] {message}{Environment.NewLine}");
        }

        private void BtnStartInstall_Click(object sender, EventArgs e)
        {
            // The text box is read again here, so a typed path wins over the one picked in Browse.
            m_InstallDirectory = txtPath.Text.Trim();
            if (string.IsNullOrEmpty(m_InstallDirectory))
            {
                MessageBox.Show(this, "Please specify an installation folder.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // A creation failure returns before the install flags are set, so the user can
                // correct the path and retry.
                if (!Directory.Exists(m_InstallDirectory))
                {
                    Directory.CreateDirectory(m_InstallDirectory);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to create the folder: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            m_IsInstalling = true;
            btnStartInstall.Enabled = false;
            btnBrowse.Enabled = false;
            txtPath.ReadOnly = true;

            // The config is loaded from the chosen folder before the worker thread writes the
            // manifest's server settings into it.
            LauncherConfig.LoadConfig(m_InstallDirectory);

            m_Updater = new UpdaterEngine(m_InstallDirectory);
            m_Updater.LogMessage += (s, msg) => AppendLog(msg);
            m_Updater.ProgressChanged += Updater_ProgressChanged;

            AppendLog("Installing Bramero UO to: " + m_InstallDirectory);

            // The install runs off the UI thread so the form stays responsive. Every UI update
            // from here goes through Invoke in AppendLog, Updater_ProgressChanged, SetErrorState
            // or SetSuccessState.
            m_WorkThread = new Thread(() =>
            {
                try
                {
                    ManifestData manifest = m_Updater.FetchManifest();
                    if (manifest == null)
                    {
                        SetErrorState("Failed to download the manifest from the server. Check your internet connection.");
                        return;
                    }

                    // Manifest values override the loaded config only when present. An empty host
                    // or a port of 0 leaves the values from LoadConfig in place.
                    if (!string.IsNullOrEmpty(manifest.ServerHost))
                    {
                        LauncherConfig.ServerHost = manifest.ServerHost;
                    }
                    if (manifest.ServerPort > 0)
                    {
                        LauncherConfig.ServerPort = manifest.ServerPort;
                    }

                    AppendLog("Verifying required files...");
                    List<ManifestFileEntry> outdatedFiles = m_Updater.VerifyFiles(manifest, true);

                    if (outdatedFiles.Count > 0)
                    {
                        AppendLog($"Downloading game files ({outdatedFiles.Count} files)...");
                        bool success = m_Updater.DownloadFiles(outdatedFiles, manifest.BaseUrl);
                        if (!success)
                        {
                            SetErrorState("Installation was cancelled or not all files were downloaded.");
                            return;
                        }
                    }

                    m_Updater.EnsureClassicUOSettings(null);

                    // Copy the setup program itself into the game folder as the game executable
                    string localGameExe = Path.Combine(m_InstallDirectory, "aresuo.exe");
                    string currentExe = Application.ExecutablePath;
                    // The copy happens only when aresuo.exe is absent, so an existing game
                    // executable is never replaced. A failed copy is ignored and the install still
                    // reports success.
                    if (!File.Exists(localGameExe) && File.Exists(currentExe))
                    {
                        try { File.Copy(currentExe, localGameExe, true); } catch { }
                    }

                    // Create Desktop shortcut
                    CreateDesktopShortcut(localGameExe, "Bramero UO");

                    SetSuccessState();
                }
                catch (Exception ex)
                {
                    // After Cancel or closing, the window is gone and nothing is shown.
                    try { SetErrorState("Installation error: " + ex.Message); }
                    catch (InvalidOperationException) { }
                }
            });

            // As a background thread it does not keep the process alive after Application.Exit.
            m_WorkThread.IsBackground = true;
            m_WorkThread.Start();
        }

        private void Updater_ProgressChanged(object sender, UpdateProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => Updater_ProgressChanged(sender, e)));
                return;
            }

            lblStatusMessage.Text = e.StatusMessage;

            if (e.TotalBytesToDownload > 0)
            {
                // Multiplying before dividing keeps the integer division from truncating to zero.
                // For example, 52,428,800 of 209,715,200 bytes gives 5,242,880,000 / 209,715,200 =
                // 25.
                int pct = (int)((e.BytesDownloaded * 100) / e.TotalBytesToDownload);
                // ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum
                // (0..100 here), so the percentage is clamped.
                progressBar.Value = Math.Min(100, Math.Max(0, pct));
                double speedMB = e.DownloadSpeedBytesPerSec / (1024.0 * 1024.0);
                lblProgressDetails.Text = string.Format("{0} ({1}/{2}) | {3:F1} / {4:F1} MB ({5}%) | {6:F2} MB/s", e.CurrentFileName, e.CurrentFileIndex, e.TotalFiles, e.BytesDownloaded / 1048576.0, e.TotalBytesToDownload / 1048576.0, pct, speedMB);
            }
            else if (e.TotalFiles > 0)
            {
                // When no byte total is known, progress counts files instead; for example, file 3
                // of 12 gives 300 / 12 = 25.
                int pct = (e.CurrentFileIndex * 100) / e.TotalFiles;
                progressBar.Value = Math.Min(100, Math.Max(0, pct));
                lblProgressDetails.Text = string.Format("Verifying: {0} ({1}/{2})", e.CurrentFileName, e.CurrentFileIndex, e.TotalFiles);
            }
        }

        private void SetSuccessState()
        {
            // Runs on the UI thread. Clearing m_IsInstalling here means a later Cancel or close no
            // longer calls Cancel on the updater.
            this.Invoke(new MethodInvoker(() =>
            {
                m_IsInstalling = false;
                m_IsComplete = true;
                lblStatusMessage.Text = "Bramero UO installation completed successfully!";
                lblProgressDetails.Text = "An Bramero UO shortcut was created on the Desktop.";
                progressBar.Value = 100;
                btnStartInstall.Visible = false;
                btnCancel.Text = "Close";
                btnFinish.Visible = true;
                AppendLog("==========================================");
                AppendLog("Installation completed successfully!");
                AppendLog("Executable: " + Path.Combine(m_InstallDirectory, "aresuo.exe"));
                AppendLog("==========================================");
            }));
        }

        /// <summary>
        /// This reverses the locks set when the install starts, so the user can retry. The Finish
        /// button stays hidden.
        /// </summary>
        private void SetErrorState(string message)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                m_IsInstalling = false;
                lblStatusMessage.Text = message;
                AppendLog("ERROR: " + message);
                btnStartInstall.Enabled = true;
                btnBrowse.Enabled = true;
                txtPath.ReadOnly = false;
            }));
        }

        private void BtnFinish_Click(object sender, EventArgs e)
        {
            // The copied executable is started with the install folder as its working directory.
            // The app exits even if the file is missing.
            string gameExe = Path.Combine(m_InstallDirectory, "aresuo.exe");
            if (File.Exists(gameExe))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = gameExe,
                    WorkingDirectory = m_InstallDirectory,
                    UseShellExecute = true
                });
            }
            Application.Exit();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Cancel is requested only while the worker is running; the app exits either way.
            if (m_IsInstalling && m_Updater != null)
            {
                m_Updater.Cancel();
            }
            Application.Exit();
        }

        /// <summary>
        /// Closing the window by its frame also cancels a running install, the same way the Cancel
        /// button does.
        /// </summary>
        private void InstallerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_IsInstalling && m_Updater != null)
            {
                m_Updater.Cancel();
            }
        }

        /// <summary>
        /// The shortcut is made through the WScript.Shell COM object, late-bound with dynamic.
        /// Without that ProgID no shortcut is made, and any failure is ignored so the install still
        /// completes.
        /// </summary>
        private static void CreateDesktopShortcut(string targetExePath, string shortcutName)
        {
            try
            {
                string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcutName + ".lnk");
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType);
                    dynamic shortcut = shell.CreateShortcut(desktopPath);
                    shortcut.TargetPath = targetExePath;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(targetExePath);
                    shortcut.Description = "Bramero UO Game";
                    shortcut.Save();
                }
            }
            catch { }
        }
    }
}
