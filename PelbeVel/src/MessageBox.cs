/*
 * A small modal message dialog with OK or Yes/No buttons, for callers written in the classic
 * MessageBox.Show style. Show returns which button closed the dialog; closing it any other way
 * gives None. The icon kind is accepted for those callers but not drawn.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace PelbeVel;

public enum MessageBoxButtons
{
    Ok,
    YesNo,
}

public enum MessageBoxIcon
{
    None,
    Information,
    Question,
    Warning,
    Error,
}

public enum MessageBoxResult
{
    None,
    Ok,
    Yes,
    No,
}

public static class MessageBox
{
    public static Task<MessageBoxResult> Show(Window owner, string text, string caption,
        MessageBoxButtons buttons, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        var dialog = new Window
        {
            Title = caption,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Topmost = owner.Topmost,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        void Add(string label, MessageBoxResult result, bool isDefault)
        {
            var button = new Button { Content = label, MinWidth = 80, IsDefault = isDefault };
            button.Click += (_, _) => dialog.Close(result);
            row.Children.Add(button);
        }
        if (buttons == MessageBoxButtons.YesNo)
        {
            Add("Yes", MessageBoxResult.Yes, true);
            Add("No", MessageBoxResult.No, false);
        }
        else
        {
            Add("OK", MessageBoxResult.Ok, true);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                row,
            },
        };
        return dialog.ShowDialog<MessageBoxResult>(owner);
    }
}
