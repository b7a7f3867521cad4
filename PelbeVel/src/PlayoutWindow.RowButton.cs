/*
 * Creates in code the button used for each playout row. Every visible property is bound by
 * reflection to the row the button gets as its DataContext, so the button updates as the row
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace PelbeVel
{
    /// <summary>
    /// A window that shows the playout rows as a stack of PGM buttons.
    /// </summary>
    public partial class PlayoutWindow : Window
    {
        /// <summary>
        /// Builds the PGM button used for each playout row. The row's Text is
        /// shown as content, its Command is invoked with the row itself as the
        /// parameter, and the "active" class follows the row's IsActive flag.
        /// </summary>
        private static Button BuildPlayoutButton()
        {
            // A fixed 60×30 size with zero padding makes every button in the column the same size.
            // IsTabStop false keeps keyboard focus off the buttons.
            var button = new Button
            {
                Width = 60,
                Height = 30,
                MinHeight = 30,
                Padding = new Thickness(0, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsTabStop = false
            };

            button.Bind(ContentControl.ContentProperty, new ReflectionBinding("Text"));
            button.Bind(Button.CommandProperty, new ReflectionBinding("Command"));
            // With no path, this binding yields the whole DataContext, so the command receives the
            // row itself.
            button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            // When IsActive turns false, the class is removed again, so styles for active buttons
            // stop applying.
            button.BindClass("active", new ReflectionBinding("IsActive"), null);
            button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("IsEnabled"));
            // Text fills {0}. A row named Cam1 shows "Put Cam1 on Program — the same as its PGM
            // button in the main window".
            button.Bind(ToolTip.TipProperty, new ReflectionBinding("Text")
            {
                StringFormat = "Put {0} on Program — the same as its PGM button in the main window"
            });

            return button;
        }
    }
}
