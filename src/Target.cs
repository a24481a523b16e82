using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using ConnectAL.Interop;

namespace Interrogator
{
    /// <summary>
    /// A phone target reached through CAL, and what its interrogation agent reported.
    /// </summary>
    public class Target
    {
        /// <summary>
        /// Class ID of the interrogation agent applet.
        /// </summary>
        private const UInt32 AgentClassId = 0x0103A1F0;

        /// <summary>
        /// The files the agent writes on the target.
        /// </summary>
        private static readonly string[] AgentResultFiles = { "interrogator/InterrogatorNew.xml", "interrogator/bmpversion.xml" };

        /// <summary>
        /// How often and how long to wait for the agent to exit: 60 times 500 ms.
        /// </summary>
        private const int AgentPollCount = 60;
        private const int AgentPollMilliseconds = 500;

        private readonly UInt32 _handle;
        private readonly MainWindow _mainWindow;

        /// <param name="uniqueId">the target's unique identifier in CAL; the handle is what the calls use</param>
        public Target(string name, UInt32 handle, string uniqueId, MainWindow mainWindow)
        {
            Name = name;
            _handle = handle;
            _mainWindow = mainWindow;
            InterrogationData = new Dictionary<string, string>();
        }

        public string Name { get; private set; }

        /// <summary>
        /// The agent's results: key "/" + the element names from the root, value the leaf's text.
        /// </summary>
        public Dictionary<string, string> InterrogationData { get; private set; }

        /// <summary>
        /// Runs the interrogation agent on the target and reads its results. Returns true when the
        /// agent ended and data came back; otherwise output says what went wrong.
        /// </summary>
        public bool InterrogateTargetDetails(out string output)
        {
            output = string.Empty;
            InterrogationData = new Dictionary<string, string>();

            _mainWindow.UpdateProgressMessage(string.Format("Starting the interrogation agent on {0}", Name));
            UInt32 result = CalFunctions.StartApplet(_handle, AgentClassId);
            if (result != 0)
            {
                output = string.Format("Applet failed to start, error {0}", result);
                return false;
            }

            _mainWindow.UpdateProgressMessage(string.Format("Waiting for the interrogation agent on {0}", Name));
            bool running = true;
            for (int poll = 0; poll < AgentPollCount; poll++)
            {
                CalFunctions.IsAppletRunning(_handle, AgentClassId, ref running);
                if (!running)
                {
                    break;
                }
                Thread.Sleep(AgentPollMilliseconds);
            }
            if (running)
            {
                output = "Timed out waiting for applet to exit";
            }

            _mainWindow.UpdateProgressMessage(string.Format("Reading the interrogation results of {0}", Name));
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                foreach (string targetPath in AgentResultFiles)
                {
                    string hostPath = Path.Combine(folder, Path.GetFileName(targetPath));
                    if (CalFunctions.GetFile(_handle, targetPath, hostPath) == 0)
                    {
                        Flatten(XDocument.Load(hostPath).Root, string.Empty);
                    }
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
            return !running && InterrogationData.Count > 0;
        }

        private void Flatten(XElement element, string parentKey)
        {
            string key = parentKey + "/" + element.Name.LocalName;
            if (!element.HasElements)
            {
                InterrogationData[key] = element.Value.Trim();
            }
            foreach (XElement child in element.Elements())
            {
                Flatten(child, key);
            }
        }

        public static bool isDesEnabled(Target target, MainWindow mainWindow)
        {
            mainWindow.UpdateProgressMessage(string.Format("Checking DES enablement of {0}", target.Name));
            bool enabled = false;
            return CalFunctions.IsTargetDesEnabled(target._handle, ref enabled) == 0 && enabled;
        }

        /// <summary>
        /// Whether BMPIds/idFileName.bid is there beside the program.
        /// </summary>
        public static bool BMPIdsFileExists(string idFileName)
        {
            return File.Exists(ClassIdDataBase.IdFilePath(idFileName));
        }
    }
}
