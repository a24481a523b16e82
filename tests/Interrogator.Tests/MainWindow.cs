namespace Interrogator
{
    /// <summary>
    /// Test double of the WPF MainWindow: Target only reports its progress to it.
    /// </summary>
    public class MainWindow
    {
        internal void UpdateProgressMessage(string message)
        {
        }
    }
}
