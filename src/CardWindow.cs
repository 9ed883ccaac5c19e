using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Modal window that reads the guest's QR code or card track from the scanner, which types
    /// it and ends with Enter. Track stays empty when nothing was read.
    /// </summary>
    public class CardWindow : Window
    {
        private readonly TextBox input = new TextBox { Margin = new Thickness(20), MinWidth = 300 };

        public CardWindow()
        {
            Title = "SWiP";
            Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "Отсканируйте QR-код гостя", Margin = new Thickness(20, 20, 20, 0), FontSize = 18 });
            panel.Children.Add(input);
            Content = panel;
            input.KeyDown += (sender, args) =>
            {
                if (args.Key != Key.Enter) return;
                Track = input.Text.Trim();
                Close();
            };
            Loaded += (sender, args) => input.Focus();
        }

        public string Track { get; private set; } = "";
    }
}
