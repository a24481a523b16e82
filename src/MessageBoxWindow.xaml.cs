using System.Windows;
using System.Windows.Controls;

namespace Interrogator
{
    /// <summary>
    /// A dialog with a message and the buttons asked for; OK and Yes give DialogResult true.
    /// </summary>
    public partial class MessageBoxWindow : Window
    {
        public MessageBoxWindow(string title, string message, MessageBoxButton buttons)
        {
            InitializeComponent();
            Title = title;
            _messageTextBlock.Text = message;
            // The names of MessageBoxButton's values are made of the names of their buttons.
            foreach (string name in new[] { "OK", "Yes", "No", "Cancel" })
            {
                if (buttons.ToString().Contains(name))
                {
                    Button button = new Button { Content = name, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0) };
                    button.IsDefault = name == "OK" || name == "Yes";
                    button.IsCancel = name == "Cancel";
                    button.Click += (sender, e) => DialogResult = ((Button)sender).IsDefault;
                    _buttonsPanel.Children.Add(button);
                }
            }
        }
    }
}
