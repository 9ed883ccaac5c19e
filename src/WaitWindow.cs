using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Small topmost window shown while the plug-in waits; the cashier can cancel the wait.
    /// Created, shown and closed on the UI dispatcher; UserCancelled is read from workers.
    /// </summary>
    public class WaitWindow : Window
    {
        private volatile bool userCancelled;
        private bool closingFromCode;

        public WaitWindow(string text)
        {
            Title = "SWiP";
            Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            var cancel = new Button { Content = "Отмена", Margin = new Thickness(10), Padding = new Thickness(20, 5, 20, 5) };
            cancel.Click += (sender, args) => { userCancelled = true; Close(); };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(20), FontSize = 18 });
            panel.Children.Add(cancel);
            Content = panel;
        }

        /// <summary>
        /// True once the cashier pressed cancel or closed the window.
        /// </summary>
        public bool UserCancelled => userCancelled;

        /// <summary>
        /// Closing from code after the wait is not a cancel by the cashier.
        /// </summary>
        public new void Close()
        {
            closingFromCode = true;
            base.Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!closingFromCode) userCancelled = true;
            base.OnClosing(e);
        }
    }
}
