/*
 * Holds one listing row as raw values, plus text properties for the grid that are derived again on
 * every read.
 */
using System;
using System.IO;

namespace PelbeVel
{
    /// <summary>
    /// Eine FTP-Datei/Ordner-Zeile für DataGrid.
    /// Sizes are stored as raw bytes; the size column shows MiB (1024×1024) with two decimals.
    /// </summary>
    public class FtpFileInfo
    {
        public string Name { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime DateCreated { get; set; }

        public string DisplayName
        {
            get
            {
                // Files lose only their last extension, so "clip.final.mp4" shows as "clip.final".
                if(IsDirectory) return Name;
                // Remove extension from file name for Name column display
                return Path.GetFileNameWithoutExtension(Name);
            }
        }
        /// <summary>
        /// Drops the dot and upper-cases, so "mp4" becomes "MP4". A file without an extension gives
        /// an empty string.
        /// </summary>
        public string TypeText => IsDirectory ? "Folder" : Path.GetExtension(Name).TrimStart('.').ToUpper();
        public string SizeText
        {
            get
            {
                if(IsDirectory) return "<DIR>";
                // 1572864 bytes is 1.5 MiB and shows as "1.50" under the current culture.
                return $"{ Size / 1024.0 /1024.0:F2}";
            }
        }
        public string DateText => DateCreated.ToString("yyyy-MM-dd HH:mm");
    }
}
