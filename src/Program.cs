/*
 * Starts the launcher by adding an assembly fallback, forcing TLS 1.2 for web requests, removing a
 * leftover .old executable, and then choosing between the installer form and the main form. The
 * installer runs when the executable name contains install, or when the base directory holds none
 * of the game data files or client executable it checks for; otherwise the main form opens on that
 * directory.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ObviTia
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Registered before any form is created, so a missing System.Resources.Extensions can
            // be resolved when resources load.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveResourceExtensions;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Remove stale old executable if possible
            try
            {
                string oldExe = Application.ExecutablePath + ".old";
                if (File.Exists(oldExe))
                {
                    // Deletion errors, such as the file still being locked, are ignored and the
                    // launch continues.
                    File.Delete(oldExe);
                }
            }
            catch { }

            string exeName = Path.GetFileName(Application.ExecutablePath).ToLowerInvariant();
            string currentDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            bool isInstallerExe = exeName.Contains("install");
            bool hasGameFiles = File.Exists(Path.Combine(currentDir, "tiledata.mul")) ||
                                  File.Exists(Path.Combine(currentDir, "map0.mul")) ||
                                  File.Exists(Path.Combine(currentDir, "ClassicUO", "ClassicUO.exe"));

            if (isInstallerExe || !hasGameFiles)
            {
                Application.Run(new InstallerForm());
            }
            else
            {
                Application.Run(new MainForm(currentDir));
            }
        }

        private static Assembly ResolveResourceExtensions(object sender, ResolveEventArgs args)
        {
            AssemblyName name = new AssemblyName(args.Name);
            // Other assemblies get null so normal resolution goes on; this one loads from the base
            // directory when the DLL exists there.
            if (!string.Equals(name.Name, "System.Resources.Extensions", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "System.Resources.Extensions.dll");
            return File.Exists(assemblyPath) ? Assembly.LoadFrom(assemblyPath) : null;
        }
    }
}
