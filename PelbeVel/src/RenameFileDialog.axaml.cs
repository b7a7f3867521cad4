/*
 * Shows a modal window that asks for a file or folder name and resolves to the chosen full name,
 * or null if cancelled. The static Show methods build the window, call Setup to fill the labels,
 * name box and known folder names, then await ShowDialog. Every keystroke reruns Validate, which
 * shows the first rule that fails and enables Ok only for a valid, changed name. Ok validates once
 * more before closing with the trimmed name plus the kept extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PelbeVel
{
    /// <summary>
    /// Dialog for renaming a clip or a project. The file name box shows ONLY the name
    /// (the original extension is shown separately and is always kept), and only English
    /// letters, digits, space and a few connector characters are allowed (no accents).
    /// </summary>
    public partial class RenameFileDialog : Window
    {
        private string _originalName = "";            // e.g. "Marked 05.wav"
        private string _extension = "";               // ".wav" including the dot (empty for folders)
        /// <summary>
        /// Case-insensitive, so "clip.WAV" counts as taken when "Clip.wav" is listed.
        /// </summary>
        private HashSet<string> _existingNames = new(StringComparer.OrdinalIgnoreCase); // current names in the folder

        public RenameFileDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the dialog for a file rename and resolves to the new full file name
        /// (name + extension) or null if cancelled.
        /// </summary>
        public static Task<string?> ShowAsync(Window owner, string fileName,
            IEnumerable<string> namesInFolder)
        {
            // Copying the owner's Topmost keeps the dialog from opening behind an owner that is
            // itself topmost.
            var dlg = new RenameFileDialog
            {
                Topmost = owner.Topmost
            };
            dlg.Setup(fileName, namesInFolder, false);
            return dlg.ShowDialog<string?>(owner);
        }

        /// <summary>
        /// Opens the dialog in "new folder" mode: name box starts as "New folder",
        /// there is no extension, Cancel button reads "Cancel" still, Ok button reads "Create".
        /// </summary>
        public static Task<string?> ShowNewFolderAsync(Window owner, IEnumerable<string> namesInFolder)
        {
            var dlg = new RenameFileDialog
            {
                Topmost = owner.Topmost
            };
            // An empty original name never equals a valid entry, so the duplicate check always
            // applies here and "New folder" is rejected if the folder already holds that name.
            dlg.Setup("", namesInFolder, true);
            return dlg.ShowDialog<string?>(owner);
        }

        // isNewFolder = true → treat as a new-folder dialog: no extension, default name "New folder"
        private void Setup(string fileName, IEnumerable<string> namesInFolder,
            bool isNewFolder = false)
        {
            _originalName = fileName;
            // Only the text after the last dot is kept, so "a.b.wav" shows "a.b" in the box and
            // ".wav" beside it.
            _extension = isNewFolder ? "" : Path.GetExtension(fileName);  // keep dot, e.g. ".wav"
            _existingNames = new HashSet<string>(namesInFolder, StringComparer.OrdinalIgnoreCase);

            Title = isNewFolder ? "New Folder" : $"Rename {fileName}";
            NameLabel.Text = isNewFolder ? "Folder name" : "New name";
            Button_Ok.Content = isNewFolder ? "Create" : "Rename";
            ExtensionText.Text = _extension;

            NameBox.Text = isNewFolder ? "New folder"
                                       : Path.GetFileNameWithoutExtension(fileName);
            // Focus and select the name portion after the window is shown,
            // so typing replaces it directly.
            NameBox.AttachedToVisualTree += (_, _) =>
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };

            // Runs once before any typing so the error text and the Ok state are correct from the
            // start; an untouched rename name leaves Ok disabled.
            Validate();
        }

        // Full name with the kept extension.
        private string NewFileName => ((NameBox.Text ?? "").Trim()) + _extension;

        // English letters (both cases), digits, space and a few connector characters.
        // Everything else (accents, brackets, commas, quotes, slashes...) makes the name invalid.
        private static bool IsAllowedChar(char c)
        {
            return (c >= 'a' && c <= 'z') ||
                   (c >= 'A' && c <= 'Z') ||
                   (c >= '0' && c <= '9') ||
                   c == ' ' || c == '-' || c == '_' || c == '(' || c == ')' || c == '.';
        }

        private bool Validate()
        {
            // Trimmed the same way as NewFileName, so typing "Take 1 " with extension ".wav" is
            // checked and returned as "Take 1.wav".
            var name = (NameBox.Text ?? "").Trim();
            string? error = null;

            if (name.Length == 0)
            {
                error = "The name cannot be empty.";
            }
            else if (name.Any(c => !IsAllowedChar(c)))
            {
                error = "The name contains a character that is not allowed (for example an accented letter).";
            }
            else if (name.EndsWith('.'))
            {
                // Checked on the bare name, because "Take." would otherwise become "Take..wav".
                error = "The name cannot end with a dot.";
            }
            else if (!string.Equals(NewFileName, _originalName, StringComparison.OrdinalIgnoreCase) &&
                     _existingNames.Contains(NewFileName))
            {
                // Skipped when the new name equals the original ignoring case, so renaming
                // "clip.wav" to "Clip.wav" is not flagged as a duplicate of itself.
                error = "A file or folder with this name already exists in this folder.";
            }

            ErrorText.Text = error ?? "";
            ErrorText.IsVisible = error != null;
            // The ordinal comparison still enables Ok for that case-only change, while an exactly
            // unchanged name keeps Ok disabled without showing an error.
            Button_Ok.IsEnabled = error == null &&
                                  !string.Equals(NewFileName, _originalName, StringComparison.Ordinal);
            return Button_Ok.IsEnabled;
        }

        private void OnNameChanged(object? sender, TextChangedEventArgs e) => Validate();

        private void OnOkClick(object? sender, RoutedEventArgs e)
        {
            // Re-checks before closing so the returned name always passes the same rules as the
            // live check.
            if (Validate())
                Close(NewFileName);
        }

        /// <summary>
        /// Null tells the awaiting caller that no name was chosen.
        /// </summary>
        private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
    }
}
