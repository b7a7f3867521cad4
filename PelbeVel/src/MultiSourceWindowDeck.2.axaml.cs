using Avalonia.Controls;

namespace PelbeVel
{
    public partial class MultiSourceWindowDeck : Window
    {
    }
}
