using System.Windows.Controls;

namespace Interrogator
{
    /// <summary>
    /// Panel saying that the interrogation agent is not installed on the target.
    /// </summary>
    public partial class AgentMissingControl : UserControl
    {
        public AgentMissingControl()
        {
            InitializeComponent();
        }
    }
}
