using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Quavono.StartupHelper
{
    /// <summary>
    /// Lightweight launcher that runs at sign-in and decides whether to launch
    /// the app (shown or minimized) or exit, based on the persisted mode.
    ///
    /// The app's own state is the single source of truth for the mode. It is
    /// read from a JSON store at one of:
    ///   A) %LOCALAPPDATA%\Packages\&lt;packageFamily&gt;\LocalCache\Roaming\&lt;appDataFolder&gt;\config.json
    ///   B) %APPDATA%\&lt;appDataFolder&gt;\config.json
    /// with an "auto_start_mode" key = "disabled" | "minimized" | "shown".
    ///
    /// The packaged exe and app data folder are read from startup-config.json
    /// next to this exe, so nothing per-build is hardcoded here.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Name of the generated config file next to this executable.
        /// Contains mainExe and appDataFolder.
        /// </summary>
        private const string ConfigFileName = "startup-config.json";

        /// <summary>File name of the app's config store.</summary>
        private const string StoreFileName = "config.json";

        /// <summary>JSON key holding the configured mode.</summary>
        private const string ModeKey = "auto_start_mode";

        private const string ModeDisabled = "disabled";
        private const string ModeMinimized = "minimized";

        /// <summary>Args handed to the app when minimized.</summary>
        private const string MinimizedArgs = "--hidden --autostart --autostart-minimized";

        /// <summary>Args handed to the app when shown: --autostart only (no hidden flag).</summary>
        private const string ShownArgs = "--autostart";

        /// <summary>
        /// Launches the app for the configured auto-start mode, or exits silently
        /// when auto-start is disabled. Never throws: a failure to read the config
        /// or launch the app just results in a non-zero exit.
        /// </summary>
        private static int Main()
        {
            try
            {
                // BaseDirectory is this exe's folder. The main exe, startup-config.json and the
                // working directory are all resolved against it.
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string mainExe = ReadConfigValue(appDir, "mainExe");
                string appDataFolder = ReadConfigValue(appDir, "appDataFolder");
                // Both values are required, because without them neither the exe path nor the
                // store path can be built. Exit code 1 means the setup is not usable.
                if (string.IsNullOrEmpty(mainExe) || string.IsNullOrEmpty(appDataFolder))
                    return 1;

                string hostPath = Path.Combine(appDir, mainExe);
                // Checking for the exe here gives exit code 1 when it is missing, rather than the
                // 2 that the failed Process.Start would produce.
                if (!File.Exists(hostPath))
                    return 1;

                string mode = ReadMode(appDir, appDataFolder);
                // "disabled" is the only mode that stops the launch. This check has to come before
                // the arguments are chosen.
                if (string.Equals(mode, ModeDisabled, StringComparison.OrdinalIgnoreCase))
                    return 0;

                // Any value other than "disabled" or "minimized", including null from a missing
                // store, falls back to the shown arguments. A stray or misspelled value therefore
                // still launches the app visibly.
                string args = string.Equals(mode, ModeMinimized, StringComparison.OrdinalIgnoreCase)
                    ? MinimizedArgs
                    : ShownArgs;

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = hostPath,
                    Arguments = args,
                    WorkingDirectory = appDir,
                    UseShellExecute = false
                };
                // The launcher does not wait for the started app. Exit code 0 only means the start
                // call did not throw.
                Process.Start(psi);
                return 0;
            }
            catch
            {
                // Exit code 2 marks an unexpected exception, as opposed to the configuration
                // failures reported as 1.
                return 2;
            }
        }

        /// <summary>
        /// Reads a top-level string value out of the generated startup-config.json
        /// living next to this exe. Returns null when the file is missing or
        /// unreadable.
        /// </summary>
        /// <param name="appDir">The app directory (this exe's folder).</param>
        /// <param name="key">JSON key to look up, e.g. "mainExe" or "appDataFolder".</param>
        private static string ReadConfigValue(string appDir, string key)
        {
            try
            {
                string configPath = Path.Combine(appDir, ConfigFileName);
                if (!File.Exists(configPath))
                    return null;
                string json = File.ReadAllText(configPath);
                return ReadJsonString(json, key);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves and reads the app-written auto-start mode from its config
        /// store, trying the MSIX per-package location first and falling back to
        /// the unpackaged %APPDATA% location. Returns null when no mode is stored
        /// (caller falls back to "shown").
        /// </summary>
        private static string ReadMode(string appDir, string appDataFolder)
        {
            try
            {
                string packageFamily = TryGetPackageFamilyName(appDir);
                if (!string.IsNullOrEmpty(packageFamily))
                {
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string packagedPath = Path.Combine(localAppData, "Packages", packageFamily, "LocalCache", "Roaming",
                        appDataFolder, StoreFileName);
                    // A stored value in the packaged store wins. A missing file or a missing key
                    // here falls through to the unpackaged location.
                    string mode = ReadModeFromStoreFile(packagedPath);
                    if (!string.IsNullOrEmpty(mode))
                        return mode;
                }

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string unpackagedPath = Path.Combine(appData, appDataFolder, StoreFileName);
                return ReadModeFromStoreFile(unpackagedPath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Extracts the "auto_start_mode" value from a JSON store file.</summary>
        private static string ReadModeFromStoreFile(string path)
        {
            if (!File.Exists(path))
                return null;
            string json = File.ReadAllText(path);
            // Text written with a leading byte order mark keeps it as U+FEFF after ReadAllText. It
            // is stripped so the store is handled the same with or without a BOM.
            if (json.Length > 0 && json[0] == '\uFEFF') // BOM
                json = json.Substring(1);
            return ReadJsonString(json, ModeKey);
        }

        /// <summary>Tiny targeted JSON string-value extractor for the flat key/value
        /// startup-config.json and config.json stores.</summary>
        private static string ReadJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            // Match "key" : "value" allowing whitespace around the colon.
            // Escaped key in the pattern in case it ever contains regex metachars.
            string pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"";
            // The regex matches the first occurrence anywhere in the text, ignoring case, and does
            // not track nesting. A value that contains an escaped quote is not matched, so the
            // result is null.
            Match m = Regex.Match(json, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Derives the MSIX package family name ("{packageName}_{publisherId}")
        /// from the name of this exe's parent folder, or null when that folder
        /// is not an MSIX package install folder.
        /// </summary>
        private static string TryGetPackageFamilyName(string appDir)
        {
            try
            {
                // Going up one level from this exe's folder gives the package install folder. The
                // trailing separator is trimmed first, because with it GetParent would return this
                // exe's own folder instead.
                DirectoryInfo root = Directory.GetParent(appDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (root == null)
                    return null;
                Match m = Regex.Match(root.Name,
                    @"^(.+)_(\d+\.\d+\.\d+\.\d+)_(neutral|x86|x64|arm|arm64)_(.*)_([a-hjkmnp-tv-z0-9]+)$",
                    RegexOptions.IgnoreCase);
                // When the match fails, the folder is not a package install folder. That makes
                // ReadMode skip the packaged store and go straight to the %APPDATA% path.
                return m.Success ? (m.Groups[1].Value + "_" + m.Groups[5].Value) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
