/*
 * Finds the manual beside the running executable and reads it. It then either returns rendered
 * HTML or writes the HTML to a temp file and opens that through the shell. RenderFile and Open
 * both start from ReadMarkdown, which turns any failure into null. Open and OpenHtml report
 * failure as a returned message rather than an exception.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ValsaRo.Manual;

/// <summary>
/// Reads the Markdown manual and renders it to HTML or opens it in the user's default browser.
/// </summary>
public static class ManualService
{
    /// <summary>
    /// Environment.ProcessPath can be null, and AppContext.BaseDirectory is used in that case.
    /// </summary>
    public static string ExeDirectory =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    /// <summary>
    /// Loads the Markdown manual shipped beside the executable; null if it is missing or unreadable.
    /// </summary>
    public static string? ReadMarkdown(string fileName)
    {
        try
        {
            var path = Path.Combine(ExeDirectory, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            // Any exception while reading counts as a missing file, so callers only need to test
            // for null.
            return null;
        }
    }

    /// <summary>Renders a manual Markdown file to a full HTML page; never throws, and
    /// falls back to the themed missing-file page. <paramref name="fileName"/> is the file
    /// name, <paramref name="title"/> the page <c>&lt;title&gt;</c>, <paramref name="theme"/>
    /// the theme (null = dark).</summary>
    public static string RenderFile(string fileName, string title, ManualTheme? theme = null)
    {
        var md = ReadMarkdown(fileName);
        return md != null ? ManualRenderer.ToHtml(md, title, theme) : ManualRenderer.NotFoundPage(fileName, title, theme);
    }

    /// <summary>
    /// Exports the styled manual to a temp HTML page and opens it in the default
    /// browser (click-to-scroll contents). Returns null on success, else an error message.
    /// </summary>
    public static string? Open(string fileName, string title, ManualTheme? theme = null)
    {
        var md = ReadMarkdown(fileName);
        if (md is null)
            return $"User manual not found: {fileName}";
        // The temp page is named after the manual without its extension, so "Manual.md" is written
        // as "Manual.html".
        return OpenHtml(ManualRenderer.ToHtml(md, title, theme), Path.GetFileNameWithoutExtension(fileName));
    }

    /// <summary>Writes already-rendered HTML (e.g. built on a background thread
    /// by <see cref="RenderFile"/>) to a temp page and opens it in the default
    /// browser. Returns null on success, else an error message.</summary>
    public static string? OpenHtml(string html, string name)
    {
        try
        {
            // Opening the same manual again overwrites the same temp file rather than adding new
            // ones.
            var out_ = Path.Combine(Path.GetTempPath(), name + ".html");
            File.WriteAllText(out_, html);
            // UseShellExecute lets the operating system open the .html path with its registered
            // handler, normally the default browser.
            Process.Start(new ProcessStartInfo(out_) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            return $"Cannot open user manual: {ex.Message}";
        }
    }
}
