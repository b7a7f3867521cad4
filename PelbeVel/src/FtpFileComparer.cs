/*
 * Orders FTP listing rows: nulls first, then folders before files, then one column comparison, and
 * finally NaturalStringComparer on Name to break ties. The four shared instances differ only in
 * that column comparison.
 */
using System;
using System.Collections.Generic;

namespace PelbeVel
{
    /// <summary>
    /// Sorts FTP rows: folders first, then by the chosen column, then naturally by name.
    /// </summary>
    public sealed class FtpFileComparer : IComparer<FtpFileInfo?>, System.Collections.IComparer
    {
        /// <summary>
        /// Returns 0 for every pair, so the name order comes entirely from the natural tie-break.
        /// </summary>
        public static FtpFileComparer ByName { get; } = new FtpFileComparer(static (_, _) => 0);
        public static FtpFileComparer ByType { get; } = new FtpFileComparer(static (a, b) =>
            string.Compare(a.TypeText, b.TypeText, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Compares raw byte counts; for example, 500 against 2048 gives a negative result. Equal
        /// sizes fall through to the name.
        /// </summary>
        public static FtpFileComparer BySize { get; } = new FtpFileComparer(static (a, b) =>
            a.Size.CompareTo(b.Size));
        public static FtpFileComparer ByDate { get; } = new FtpFileComparer(static (a, b) =>
            a.DateCreated.CompareTo(b.DateCreated));

        private readonly Comparison<FtpFileInfo> _primary;

        private FtpFileComparer(Comparison<FtpFileInfo> primary)
        {
            _primary = primary;
        }

        public int Compare(FtpFileInfo? x, FtpFileInfo? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            // Folders always above files regardless of column / sort direction.
            if (x.IsDirectory != y.IsDirectory)
                return x.IsDirectory ? -1 : 1;

            int primary = _primary(x, y);
            return primary != 0 ? primary : NaturalStringComparer.Instance.Compare(x.Name, y.Name);
        }

        public int Compare(object? x, object? y)
        {
            // Objects that are not FtpFileInfo become null and sort ahead of real rows.
            return Compare(x as FtpFileInfo, y as FtpFileInfo);
        }
    }
}
