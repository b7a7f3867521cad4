/*
 * Works out where the app keeps its saved files: next to the exe by default, or in a per-user
 * folder under the macOS profile. A named data subfolder is created on first read and cached.
 * Callers read DataDirectory for paths, and may first call MigrateToDataDirectory to carry an
 * older file over from the exe folder.
 */
using System;
using System.Globalization;
using System.IO;

namespace PelbeVel
{
    public static class AppPaths
    {
        /// <summary>
        /// Environment.ProcessPath can be null, so the app's base directory is used instead.
        /// </summary>
        public static readonly string ExeDirectory =
            Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

        public static readonly string WritableRoot =
            OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               "Library", "Application Support", "PelbeVel")
                : ExeDirectory;

        public const string DataDirectoryName = "CalveLioSettings";

        private static string? _dataDirectory;

        /// <summary>
        /// Writable location for persisted state. Created on first use. On macOS this is
        /// ~/Library/Application Support/PelbeVel/CalveLioSettings, so a
        /// double-clicked .app (whose bundle sits outside $HOME) still has a writable folder;
        /// elsewhere it sits next to the exe. Falls back to the exe folder if the folder
        /// can't be created.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                if (_dataDirectory != null) return _dataDirectory;

                string dir = Path.Combine(WritableRoot, DataDirectoryName);
                // A failed create is swallowed and the exe folder is used, so later reads and
                // writes still get a path. The result is cached either way, so the create is never
                // retried.
                try { Directory.CreateDirectory(dir); }
                catch (Exception) { dir = ExeDirectory; }

                _dataDirectory = dir;
                return _dataDirectory;
            }
        }

        /// <summary>
        /// Move a legacy file from the exe folder into DataDirectory on first run.
        /// No-op when the destination already exists, the source is missing, or the
        /// two paths resolve to the same file (exe folder == data dir).
        /// </summary>
        public static void MigrateToDataDirectory(string fileName)
        {
            try
            {
                string dest = Path.Combine(DataDirectory, fileName);
                if (File.Exists(dest)) return;

                string src = Path.Combine(ExeDirectory, fileName);
                // The case-insensitive comparison catches the exe folder being the data folder, so
                // a file is never moved onto itself.
                if (!File.Exists(src) || string.Equals(src, dest, StringComparison.OrdinalIgnoreCase))
                    return;

                File.Move(src, dest);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies a saved file that could not be read to a dated .bad file beside it, so the next
        /// save does not replace the only copy of its data.
        /// </summary>
        public static void KeepUnreadable(string path)
        {
            try { if (File.Exists(path)) File.Copy(path, path + "." + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bad", false); }
            catch (Exception) { }
        }
    }
}
