using System.Windows;

namespace Interrogator
{
    /// <summary>
    /// A message and an indeterminate progress bar, with no close box: it is hidden and shown again.
    /// </summary>
    public partial class IndeterminateProgressWindow : Window
    {
        public IndeterminateProgressWindow(string message)
        {
            InitializeComponent();
            Message = message;
        }

        public string Message
        {
            get { return _messageTextBlock.Text; }
            set { _messageTextBlock.Text = value; }
        }
    }
}
