using ConnectAL.Interop;

namespace Interrogator
{
    /// <summary>
    /// Starts CAL on the thread that runs DoWork; MainWindow polls m_bCalStarted.
    /// </summary>
    public class CALWorker
    {
        public bool m_bCalStarted;

        public void DoWork()
        {
            if (CalFunctions.Initialize() == 0)
            {
                m_bCalStarted = true;
            }
        }
    }
}
