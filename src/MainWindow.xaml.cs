/*
 * Runs the main window of the interrogation tool. The constructor loads the ConnectAL native
 * library and waits for CAL to start. On Loaded, the window resolves an optional command-line
 * unique identifier to a target name. It then starts a two-second poll that rebuilds the shared
 * target dictionary and the combo box. Choosing a different target runs the interrogation on a
 * BackgroundWorker. Its completion handler, back on the UI thread, either fills the device
 * property list or turns the output text into a message, then hands a class-ID database, the
 * selected target and the target dictionary to the compare control. The _isInterrogating flag
 * pauses polling and blocks a second interrogation until the worker completes.
 */
using System;
using System.IO;
using System.Security;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ConnectAL.Interop;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Threading;
using System.ComponentModel.Design;
using System.Xml.XPath;
using Common.FileSystemUtilities;
using System.Runtime.InteropServices.ComTypes;


namespace Interrogator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Data
        /// <summary>
        /// Represents the enumerated list of targets. Safe for multiple reads.
        /// </summary>
        public SortedDictionary<string, Target> _targets = new SortedDictionary<string, Target>();
        /// <summary>
        /// Created only in StartTargetComboBoxUpdateTimer on Loaded, so it is still null if the
        /// window closes from the constructor or during Loaded; Window_Closing checks for that.
        /// </summary>
        private DispatcherTimer _targetsComboBoxUpdater;

        /// <summary>
        /// Set just before the worker or the DES check runs and cleared in the completion handler.
        /// While it is true, timer ticks skip PopulateTargets and InterrogateTargetDetails returns
        /// at once.
        /// </summary>
        private bool _isInterrogating = false;
        /// <summary>
        /// Filled through the out parameter of Target.InterrogateTargetDetails on the worker thread
        /// and read afterwards by the completion handler. InterrogateTargetDetails sets it to
        /// "enablement" itself when a target is not DES enabled, so AnalyseOutput takes the closing
        /// branch.
        /// </summary>
        public string output = "";

        /// <summary>
        /// Contains the currently selected target name.
        /// </summary>
        public string _selectedTarget;

        /// <summary>
        /// Used to display a progress window with an indeterminate progress bar.
        /// </summary>
        private IndeterminateProgressWindow _progressWindow;

        /// <summary>
        /// Delegate signatures used to marshal progress text and property dictionaries onto a
        /// dispatcher thread through Dispatcher.Invoke.
        /// </summary>
        private delegate void UpdateMessageDelegate(string message);
        private delegate void UpdateProperties(Dictionary<string, string> properties);

        /// <summary>
        /// Only one interrogation runs at a time, because RunWorkerAsync throws while the worker is
        /// busy; the _isInterrogating guard keeps calls from overlapping.
        /// </summary>
        private BackgroundWorker mainWindowWorker;
        #endregion

        /// <summary>
        /// LoadConnectAL runs right after InitializeComponent, so CAL is started before any poll or
        /// interrogation can use it. If it fails and calls Close, the rest of the constructor still
        /// creates the hidden progress window and the worker.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            LoadConnectAL();
            _progressWindow = new IndeterminateProgressWindow("Collecting target details...");
            _progressWindow.Owner = UIHelper.TryFindParent<Window>(this);
            _progressWindow.Hide();

            // DoWork runs on a thread-pool thread. RunWorkerCompleted comes back on the UI thread
            // because RunWorkerAsync is called from it, which is why the completion handler can
            // touch controls directly.
            mainWindowWorker = new BackgroundWorker();
            mainWindowWorker.DoWork += new DoWorkEventHandler(mainWindowWorker_DoWork);
            mainWindowWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mainWindowWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// The argument is the Target passed to RunWorkerAsync. The boolean result says whether
        /// interrogation succeeded, while the message text goes into the shared output field.
        /// </summary>
        void mainWindowWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Target selectedTarget = e.Argument as Target;
            e.Result = (selectedTarget.InterrogateTargetDetails(out output));
        }

        void mainWindowWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A missing or non-boolean result (for example when DoWork threw) leaves succeeded
            // false, so the code falls through to AnalyseOutput instead of showing data; an
            // exception from DoWork is shown first.
            if (e.Error != null)
            {
                // Shows the worker's exception before the normal flow. The flow then continues
                // with succeeded left false.
                MessageBox.Show(e.Error.Message, "Interrogation Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            bool succeeded = false;
            try
            {
                succeeded = (bool)e.Result;
            }
            catch (Exception)
            {
            }

            // Looks the target up again by the combo box's current name rather than using the
            // worker's argument. The dictionary indexer throws if that name is not a key.
            string selectedTargetName = (string)_targetsComboBox.SelectedItem;
            Target selectedTarget = _targets[selectedTargetName];

            // Device data is shown only when the call succeeded and returned at least one
            // property. Every other case goes to AnalyseOutput, which picks a message from the
            // output text.
            if (succeeded && selectedTarget.InterrogationData != null && selectedTarget.InterrogationData.Count > 0)
            {
                UpdateDevicePropertiesListBox(selectedTarget.InterrogationData);
                // AnalyseOutput hides the classes tab on an "error 3" output; a later successful
                // interrogation makes it visible again here.
                if (_classesTabItem.Visibility == Visibility.Hidden)
                {
                    _classesTabItem.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                // AnalyseOutput does nothing for null or empty output, so a failure without a
                // message leaves the property list as it was.
                AnalyseOutput(output);
            }

            // Blocks the UI thread for 100 ms before the class-ID lookup.
            System.Threading.Thread.Sleep(100);

            // Retrieve the class IDs from the device. We will compare these against the class
            // IDs retrieved from the target platform.
            ClassIdDataBase deviceClassIDDataBase = null;
            // Picks the class IDs of the device's platform build. The file name is Version and
            // BuildID joined by a dot: Version "2.1" and BuildID "7" give "2.1.7". A missing key
            // or a missing file gives a default-constructed database instead.
            if (selectedTarget.InterrogationData.Count > 0 && selectedTarget.InterrogationData.ContainsKey("/bmpversion/platform/BuildInfo/Version") && selectedTarget.InterrogationData.ContainsKey("/bmpversion/platform/BuildInfo/BuildID"))
            {
                string version = selectedTarget.InterrogationData["/bmpversion/platform/BuildInfo/Version"];
                string buildId = selectedTarget.InterrogationData["/bmpversion/platform/BuildInfo/BuildID"];

                string idFileName = string.Format("{0}.{1}", version, buildId);
                // Opens the build's database only when Target.BMPIdsFileExists reports a file of
                // that name; otherwise it falls back to the default database.
                if (idFileName != null && Target.BMPIdsFileExists(idFileName))
                {
                    deviceClassIDDataBase = new ClassIdDataBase(idFileName);
                }
                else
                {
                    deviceClassIDDataBase = new ClassIdDataBase();
                }
            }
            else
            {
                deviceClassIDDataBase = new ClassIdDataBase();
            }

            // The compare control uses this database's keys for the Platform comparison and the
            // dictionary to list other targets. It shares the same dictionary instance that
            // PopulateTargets clears and refills.
            _compareClassIdsControl.ClassId_DataBase = deviceClassIDDataBase;
            _compareClassIdsControl.SelectedTarget = selectedTarget;
            _compareClassIdsControl.Targets = _targets;

            // Re-enabling the work area and clearing the flag lets the timer resume polling on its
            // next tick.
            _workAreaGrid.IsEnabled = true;
            _isInterrogating = false;
            // An empty dictionary clears any comparison rows left over from the previous target.
            _compareClassIdsControl.LoadData(new Dictionary<string, string>());
            if (_progressWindow != null)
            {
                _progressWindow.Hide();
            }
        }

        #region Toolset Initialization
        private void LoadConnectAL()
        {
            // Tries the default DLL search path first, then falls back to the bin folder under the
            // machine-level BREWMP_TOOLSET variable; when that is unset, the failure names the DLL.
            IntPtr ModuleHandle = Kernel32.LoadLibrary("ConnectAL.dll");
            if (ModuleHandle == IntPtr.Zero)
            {
                // something wrong here
                if (ModuleHandle == IntPtr.Zero)
                {
                    string szToolsetPath = Environment.GetEnvironmentVariable("BREWMP_TOOLSET", EnvironmentVariableTarget.Machine);
                    szToolsetPath = szToolsetPath != null ? System.IO.Path.Combine(szToolsetPath, @"bin\ConnectAL.dll") : "ConnectAL.dll";

                    ModuleHandle = Kernel32.LoadLibrary(szToolsetPath);
                    if (ModuleHandle == IntPtr.Zero)
                    {
                        MessageBox.Show("Failed to load " + szToolsetPath + ".");
                        // Close in the constructor does not stop construction, so return skips
                        // the CAL startup below after a failed load.
                        this.Close();
                        return;
                    }
                }
            }

            // CAL is started on its own thread while this thread polls m_bCalStarted once a
            // second, at most 15 times, so startup waits about 15 seconds before giving up. For
            // example, if the flag is set 3.5 seconds in, the check after the fourth sleep (about
            // 4 s) ends the loop.
            CALWorker calWorker = new CALWorker();
            Thread thread = new Thread(new ThreadStart(calWorker.DoWork));
            // The flag is reset before Start, so only a signal from this thread's run can end the
            // wait loop.
            calWorker.m_bCalStarted = false;
            thread.Start();
            for (int nNumberOfTimesAttempted = 0; calWorker.m_bCalStarted == false && nNumberOfTimesAttempted < 15; nNumberOfTimesAttempted++)
            {
                System.Threading.Thread.Sleep(1000);
            }
            if (calWorker.m_bCalStarted == false)
            {
                // On timeout the CAL thread is aborted and the window closed; Window_Closing then
                // uninitializes CAL.
                thread.Abort();
                MessageBox.Show("CalFunctions.Initialize() Timed Out.", "Unable To Startup CAL", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.Close();
            }
        }

        #region Event Handlers
        /// <summary>
        /// Handles the MainWindow Loaded event. Performs any remaining initialization tasks and populates the
        /// target data.
        /// </summary>
        /// <param name="sender">sender of event</param>
        /// <param name="e">routed event arguments</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The command-line target is resolved and selected before the poll starts. Later ticks
            // call PopulateTargets(null), which keeps that selection as long as the name is still
            // listed.
            ProcessCommandLineArguments();
            StartTargetComboBoxUpdateTimer();
        }

        /// <summary>
        /// Handles the Window_Closing event.  We need to make sure to dispose of our Connect&L instance.
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event args</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // CAL is uninitialized on every close path, including closes requested from the
            // constructor or during Loaded.
            CalFunctions.Uninitialize();
            // Close can come before the timer or the progress window exist: from the
            // constructor when CAL fails to load or start, or during Loaded for a command-line
            // target that is not DES enabled.
            if (_targetsComboBoxUpdater != null)
            {
                _targetsComboBoxUpdater.Stop();
            }
            if (_progressWindow != null)
            {
                _progressWindow.Close();
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Handles the Exit menu's Execute event.  Stops the update timer.
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event args</param>
        private void Exit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // DialogResult is set only when the window has an owner; closing then proceeds through
            // Close as on the other paths.
            if (this.Owner != null)
            {
                this.DialogResult = true;
            }
            // The timer and the progress window are stopped and closed here as well as in
            // Window_Closing, which also runs when Close is called.
            _targetsComboBoxUpdater.Stop();
            _progressWindow.Close();
            Close();
        }

        /// <summary>
        /// Handles the Help menu's Execute event.  Opens the reference help window.
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event args</param>
        private void Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Looks for the help file at ../../documentation first and, when no file exists there,
            // at ../documentation, both passed to ResolvePath with the executable's path.
            string assemblyPath = System.Windows.Forms.Application.ExecutablePath;
            string helpPath = FileSystem.ResolvePath(assemblyPath, "../../documentation/InterrogatorHelp.chm");
            if (!File.Exists(helpPath))
            {
                helpPath = FileSystem.ResolvePath(assemblyPath, "../documentation/InterrogatorHelp.chm");
            }
            
            try
            {
                // Opens the .chm through the shell. A Win32Exception, such as no file at the final
                // path, is turned into a message box.
                Process.Start(helpPath);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show("        InterrogatorHelp.chm not found.        ");
            }
        }
        #endregion

       
        /// <summary>
        /// Maps a unique identifier to a target name by enumerating all targets from GetTargets,
        /// not just the connected ones. Each CAL string uses a two-call pattern: the first call
        /// reports the length, the second fills a buffer of that length plus one. The method
        /// returns an empty string when no identifier matches, and shows a message box for each
        /// failure. The first target whose identifier matches and whose name is read successfully
        /// ends the search.
        /// </summary>
        private string GetTargetName(string uniqueIdentifier)
        {
            string targetName = string.Empty;
            // Retrieve the target list again and store in local array.
            UInt32 targetCount = 0;
            IntPtr buffer = IntPtr.Zero;
            IntPtr bufferTarget = IntPtr.Zero;
            string targetIdentifier = string.Empty;
            // The first call only reports the number of targets in targetCount; the buffer is then
            // allocated and the same call fills it with handles.
            int result = (int)CalFunctions.GetTargets(ref bufferTarget, ref targetCount);
            if (result == 0)
            {
                // One pointer-sized slot per target: 3 targets in a 64-bit process need 24 bytes.
                int size = (Marshal.SizeOf(typeof(IntPtr)) * (int)targetCount);
                bufferTarget = Marshal.AllocHGlobal(size);
                result = (int)CalFunctions.GetTargets(ref bufferTarget, ref targetCount);
                if (result == 0)
                {
                    // For each target handle:
                    for (int i = 0; i < targetCount; i++)
                    {
                        // data will contain our handle indexed by i
                        IntPtr data = new IntPtr(bufferTarget.ToInt64() + i * Marshal.SizeOf(typeof(IntPtr)));
                        // Reads 32 bits at the start of each pointer-sized slot as the target
                        // handle.
                        UInt32 targetHandle = (UInt32)Marshal.ReadInt32(data);
                        UInt32 strLen = 0;
                        result = (int)CalFunctions.GetTargetUniqueIdentifier(targetHandle, buffer, ref strLen);
                        if (result == 0)
                        {
                            // One extra byte is allocated beyond the reported length so
                            // PtrToStringAnsi finds a terminating null.
                            buffer = Marshal.AllocHGlobal((int)(strLen) + 1);
                        }
                        else
                        {
                            MessageBox.Show("Target unique Identifier length could not be retrived.", "RC Target Enumeration Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                            Marshal.FreeHGlobal(bufferTarget);
                            return targetName;
                        }

                        result = (int)CalFunctions.GetTargetUniqueIdentifier(targetHandle, buffer, ref strLen);
                        if (result == 0)
                        {
                            targetIdentifier = Marshal.PtrToStringAnsi(buffer);
                        }
                        else
                        {
                            MessageBox.Show("Target unique Identifier could not be retrieved.", "RC Target Enumeration Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                            Marshal.FreeHGlobal(buffer);
                            Marshal.FreeHGlobal(bufferTarget);
                            return targetName;
                        }
                        // The identifier buffer is freed per target, before the name lookup, so
                        // the next iteration can allocate its own.
                        Marshal.FreeHGlobal(buffer);

                        IntPtr nameBuffer = IntPtr.Zero;
                        strLen = 0;
                        // Only the target with a matching identifier has its name read. If its
                        // name lookup fails, a message is shown and the loop moves on to the
                        // remaining targets.
                        if (targetIdentifier == uniqueIdentifier)
                        {
                            result = (int)CalFunctions.GetTargetName(targetHandle, nameBuffer, ref strLen);

                            if (result == 0)
                            {
                                //allocate name
                                nameBuffer = Marshal.AllocHGlobal((int)(strLen) + 1);
                                result = (int)CalFunctions.GetTargetName(targetHandle, nameBuffer, ref strLen);
                                if (result == 0)
                                {
                                    targetName = Marshal.PtrToStringAnsi(nameBuffer);
                                    Marshal.FreeHGlobal(nameBuffer);
                                    break;
                                }
                                else
                                {
                                    MessageBox.Show("Target Name could not be retrieved.", "RC Target Enumeration Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                                    Marshal.FreeHGlobal(nameBuffer);
                                }
                            }
                            else
                            {
                                MessageBox.Show("Failed to get length of target name.", "RC Target Enumeration Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }
                    }
                    // Reached after a match (break) or after all targets are checked; targetName
                    // is still empty when nothing matched.
                    Marshal.FreeHGlobal(bufferTarget);
                    return targetName;
                }
                else
                {
                    MessageBox.Show("Target list handles could not be retrieved.", "RC Target Enumeration Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Marshal.FreeHGlobal(bufferTarget);
                    return targetName;
                }
            }
            else
            {
                MessageBox.Show("Target list for count could not retrived.", "RC Target Enumeration Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                return targetName;
            }
        }


        /// <summary>
        /// Retrieves target specific information from the device. This will block until the target information call
        /// to the target times out.
        /// </summary>
        /// <param name="checkIfSameTarget">if true will only interrogate if the selected target is different than
        /// the already selected target.  if false will always interrogate the selected target.</param>
        public void InterrogateTargetDetails(bool checkIfSameTarget)
        {
            // A request made while a worker is running is dropped, not queued.
            if (!_isInterrogating)
            {
                string selectedTargetName = (string)_targetsComboBox.SelectedItem;
                bool interrogate = false;
                if (checkIfSameTarget)
                {
                    // With checkIfSameTarget, only a name different from the last interrogated one
                    // triggers work. When a poll re-selects the same name, "A" compared with "A"
                    // gives 0, so no new interrogation starts.
                    interrogate = !string.IsNullOrEmpty(selectedTargetName) && (string.Compare(selectedTargetName, _selectedTarget) != 0);
                }
                else
                {
                    interrogate = !string.IsNullOrEmpty(selectedTargetName);
                }
                if (interrogate)
                {
                    // Clears the comparison state of the previous target so the compare control
                    // starts fresh for the new one.
                    _compareClassIdsControl._comparison = false;
                    _compareClassIdsControl._showOnlyDiffsButton.IsEnabled = false;
                    // Recorded before the worker starts; the property list reads it for "Device
                    // Name" and looks up the target with it.
                    _selectedTarget = selectedTargetName;
                    _workAreaGrid.IsEnabled = false;
                     // Setting Owner can throw InvalidOperationException in some window states;
                     // that case is ignored and the progress window is shown anyway.
                     try
                    {
                     _progressWindow.Owner = this;
                    }
                    catch (InvalidOperationException) { }

                    _progressWindow.Message = string.Format("Interrogating {0} for details", selectedTargetName);
                    _progressWindow.Show();
                    _isInterrogating = true;
                    // The dictionary indexer throws if the selected name is no longer a key.
                    Target selectedTarget = _targets[selectedTargetName];
                    // A target that is not DES enabled causes AnalyseOutput to show a message and
                    // close the window, so the worker is not started.
                    if (!Target.isDesEnabled(selectedTarget, this))
                    {
                        output = "enablement";
                        AnalyseOutput(output);
                        return;
                    }
                    // The target object itself is handed to the worker; DoWork reads it from
                    // e.Argument.
                    mainWindowWorker.RunWorkerAsync(selectedTarget);
                }
                else
                {
                    // An empty selection or an unchanged target hides the progress window and
                    // re-enables the work area without starting a worker.
                    if (_progressWindow != null)
                    {
                        _progressWindow.Hide();
                    }
                    _workAreaGrid.IsEnabled = true;
                }
            }
        }

        #region Thread Safe User Interface Updaters
        /// <summary>
        /// Thread safety updates the progress message on the progress window.
        /// </summary>
        /// <param name="message">progress message</param>
        internal void UpdateProgressMessage(string message)
        {
            // A null progress window makes the update a no-op.
            if (_progressWindow != null)
            {
                if (!_progressWindow.Dispatcher.CheckAccess())
                {
                    // Dispatcher.Invoke is synchronous, so the caller's thread waits until the UI
                    // thread has set the message.
                    _progressWindow.Dispatcher.Invoke(new UpdateMessageDelegate(SafeUpdateProgressMessage), new object[] { message });
                }
                else
                {
                    this.SafeUpdateProgressMessage(message);
                }
            }
        }

        /// <summary>
        /// Invokes the the progress message on the progress window.
        /// </summary>
        /// <param name="message">progress message</param>
        private void SafeUpdateProgressMessage(string message)
        {
            _progressWindow.Message = message;
        }
      
        /// <summary>
        /// Thread safely updates the device properties list box.
        /// </summary>
        /// <param name="properties">properties retrieved from device</param>
        private void UpdateDevicePropertiesListBox(Dictionary<string, string> properties)
        {
            if (!_devicePropertiesListBox.Dispatcher.CheckAccess())
            {
                // Marshals to the list box's dispatcher when called from another thread; Invoke
                // blocks until the list is rebuilt.
                _devicePropertiesListBox.Dispatcher.Invoke(new UpdateProperties(SafeUpdateDevicePropertiesListBox), new object[] { properties });
            }
            else
            {
                SafeUpdateDevicePropertiesListBox(properties);
            }
        }

        /// <summary>
        /// Updates the device properties list box.
        /// </summary>
        /// <param name="properties">properties retrieved from device</param>
        private void SafeUpdateDevicePropertiesListBox(Dictionary<string, string> properties)
        {
            // Hides the agent-missing panel that AnalyseOutput shows on an "error 3" output.
            this._agentMissingControl1.Visibility = System.Windows.Visibility.Collapsed;
                // An empty dictionary leaves the existing list untouched; only the agent-missing
                // panel is hidden.
                if (properties.Count > 0)
                {
                    // The list is rebuilt from scratch each time, in a fixed order of groups and
                    // lines.
                    _devicePropertiesListBox.Items.Clear();

                    UIHelper.AddBlankLine(_devicePropertiesListBox);
                    UIHelper.AddGroupTitle(_devicePropertiesListBox, "Device Information");
                    UIHelper.AddBlankLine(_devicePropertiesListBox);

                    // The combined line appears only when both keys exist; there is no line for
                    // just one of them.
                    if (properties.ContainsKey(@"/InterrogatorNew/Hardware/Manufacturer") && properties.ContainsKey(@"/InterrogatorNew/Hardware/Model"))
                    {
                        _devicePropertiesListBox.Items.Add(string.Format("     Manufacturer & Model: {0}, {1}",
                            properties[@"/InterrogatorNew/Hardware/Manufacturer"], properties[@"/InterrogatorNew/Hardware/Model"]));
                    }

                        // The device name comes from the selected combo box name, not from the
                        // interrogation data.
                        _devicePropertiesListBox.Items.Add(string.Format("     Device Name : {0}",
                            _selectedTarget));
                  
                    // Each call passes a display label and a property key to UIHelper, which
                    // writes the line for that key.
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "MDN", "DeviceMDN");

                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "RUIM ID", "RUIMID");

                    UIHelper.AddBlankLine(_devicePropertiesListBox);


                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Chip ID", "ChipID");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Firmware Version", "Firmware");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Platform ID", "PlatformID");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Mobile ID", "MobileID");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "AEE Version", "AEEVersion");

                    UIHelper.AddBlankLine(_devicePropertiesListBox);

                    // Shows the platform as Version.BuildID, the same pair used to name the
                    // class-ID file after interrogation.
                    if (properties.ContainsKey(@"/bmpversion/platform/BuildInfo/Version") && properties.ContainsKey(@"/bmpversion/platform/BuildInfo/BuildID"))
                    {
                        _devicePropertiesListBox.Items.Add(string.Format("     Brew MP Platform: {0}.{1}",
                            properties[@"/bmpversion/platform/BuildInfo/Version"], properties[@"/bmpversion/platform/BuildInfo/BuildID"]));
                    }

                    if (properties.ContainsKey(@"/bmpversion/cs/VUList/CS_PK/version"))
                    {
                        _devicePropertiesListBox.Items.Add(string.Format("     CS Version: {0}",
                            properties[@"/bmpversion/cs/VUList/CS_PK/version"]));
                    }

                    UIHelper.AddBlankLine(_devicePropertiesListBox);

                    UIHelper.AddGroupTitle(_devicePropertiesListBox, "Physical Features and Memory");
                    UIHelper.AddBlankLine(_devicePropertiesListBox);

                    if (properties.ContainsKey("/InterrogatorNew/Hardware/cxScreen") && properties.ContainsKey("/InterrogatorNew/Hardware/cyScreen"))
                    {
                        _devicePropertiesListBox.Items.Add(string.Format("     Screen size: {0} x {1}",
                            properties[@"/InterrogatorNew/Hardware/cxScreen"], properties[@"/InterrogatorNew/Hardware/cyScreen"]));
                    }

                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Color depth", "ColorDepth");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "GPS", "LocationSupport");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Flip Phone", "FlipPhone");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Pen support", "PenSupport");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Touch support", "TouchSupport");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "Vibrate", "Vibrate");
                    UIHelper.AddSubItem(_devicePropertiesListBox, properties,
                        "FM Radio Frequency Range", "FMRadioFrequencyRange");


                    UIHelper.AddBlankLine(_devicePropertiesListBox);

                    // Memory values go through AddMemoryInfo rather than AddSubItem, with the same
                    // label and key arguments.
                    UIHelper.AddMemoryInfo(_devicePropertiesListBox, properties,
                        "EFS Total", "FSTotal");
                    UIHelper.AddMemoryInfo(_devicePropertiesListBox, properties,
                        "EFS Available", "FSAvail");
                    UIHelper.AddMemoryInfo(_devicePropertiesListBox, properties,
                        "Heap Total", "HeapMemory");
                    UIHelper.AddMemoryInfo(_devicePropertiesListBox, properties,
                        "Heap Available", "HeapFree");

                    UIHelper.AddBlankLine(_devicePropertiesListBox);
                    UIHelper.AddBlankLine(_devicePropertiesListBox);

                    UIHelper.AddGroupTitle(_devicePropertiesListBox, "Media Formats");
                    UIHelper.AddBlankLine(_devicePropertiesListBox);

                    // Each media group gets a title and the key name to look up in the properties.
                    UIHelper.AddGroupItem(_devicePropertiesListBox, properties, "Supported image formats", "Image");
                    UIHelper.AddGroupItem(_devicePropertiesListBox, properties, "Supported audio formats", "Audio");
                    UIHelper.AddGroupItem(_devicePropertiesListBox, properties, "Supported video formats", "Video");

                    // Refreshes the compare control's references; the indexer throws if
                    // _selectedTarget is not in the dictionary.
                    _compareClassIdsControl.Targets = _targets;
                    _compareClassIdsControl.SelectedTarget = _targets[_selectedTarget];
                }
            }

        /// <summary>
        /// Checks substrings in a fixed order. "enablement" shows a message and closes the window.
        /// "error 3" hides the classes tab and shows the agent-missing panel. The two applet texts
        /// only show a message. Any other non-empty text just re-enables the work area and hides
        /// the progress window.
        /// </summary>
        private void AnalyseOutput(string output)
        {
            if (!string.IsNullOrEmpty(output))
            {
                _workAreaGrid.IsEnabled = true;
                if (_progressWindow != null)
                {
                    _progressWindow.Hide();
                }
                if (output.Contains("enablement"))
                {
                    MessageBoxWindow messageBoxWindow = new MessageBoxWindow("Interrogator",
                        "Interrogator cannot be started because the target is not DES enabled\nPlease enable using target Manager.",
                        MessageBoxButton.OK);
                    messageBoxWindow.Owner = this;
                    messageBoxWindow.ShowDialog();
                    // Closing the main window leads to Window_Closing, which uninitializes CAL and
                    // stops the timer.
                    this.InterrogatorMainWindow.Close();
                    return;
                }
                // Any output containing "error 3" is handled here, even when it also contains one
                // of the texts checked after it.
                if (output.Contains("error 3"))
                {

                    _targetInformationTabItem.IsSelected = true;
                    _platformDetailsGrid.IsEnabled = true;
                    _devicePropertiesGrid.IsEnabled = true;

                    _classesTabItem.Visibility = System.Windows.Visibility.Hidden;
                    this._devicePropertiesListBox.Items.Clear();
                    _agentMissingControl1.Visibility = System.Windows.Visibility.Visible;

                }
                else if (output.Contains("Applet failed to start"))
                {
                    MessageBoxWindow messageBoxWindow = new MessageBoxWindow("Interrogator", "The interrogation agent failed to start. Reboot target and try again.", MessageBoxButton.OK);
                    messageBoxWindow.Owner = this;
                    messageBoxWindow.ShowDialog();
                }
                else if (output.Contains("Timed out waiting for applet"))
                {
                    MessageBoxWindow messageBoxWindow = new MessageBoxWindow("Interrogator", "Timed out waiting for interrogation agent to exit. Interrogation data\nmight not be complete. Showing information gathered so far.", MessageBoxButton.OK);
                    messageBoxWindow.Owner = this;
                    messageBoxWindow.ShowDialog();
                }
            }
        }
        #endregion
        #endregion

        #region Target Polling
        
        /// <summary>
        /// Once CAL has been populated then we are free to start our periodic target checks.
        /// </summary>
        private void PopulateTargets(string target_name)
        {
            // The dictionary is rebuilt on every poll; of two targets with the same name only the
            // first is listed.
            _targets.Clear();

            // retrieve the target list
            try
            {
                // Uses the same two-call pattern as GetTargetName, but with GetConnectedTargets,
                // so only connected targets are listed.
                UInt32 targetCount = 0;
                IntPtr buffer = IntPtr.Zero;

                int result = (int)CalFunctions.GetConnectedTargets(ref buffer, ref targetCount);
                if (result == 0)
                {
                    int size = (Marshal.SizeOf(typeof(IntPtr)) * (int)targetCount);
                    buffer = Marshal.AllocHGlobal(size);
                    result = (int)CalFunctions.GetConnectedTargets(ref buffer, ref targetCount);
                    if (result == 0)
                    {
                        // For each target handle:
                        for (int i = 0; i < targetCount; i++)
                        {
                            // data will contain our handle indexed by i
                            IntPtr data = new IntPtr(buffer.ToInt64() + i * Marshal.SizeOf(typeof(IntPtr)));
                            UInt32 targetHandle = (UInt32)Marshal.ReadInt32(data);
                            // A zero handle is skipped, so that slot adds no entry.
                            if (targetHandle != 0)
                            {
                                IntPtr nameBuf = IntPtr.Zero;
                                IntPtr uniqueBuf = IntPtr.Zero;
                                UInt32 nameLen = 0;
                                string targetName = null;
                                result = (int)CalFunctions.GetTargetName(targetHandle, nameBuf, ref nameLen);
                                if (result == 0)
                                {
                                    // One extra byte for the terminating null read by
                                    // PtrToStringAnsi.
                                    nameBuf = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)(nameLen) + 1);
                                    result = (int)CalFunctions.GetTargetName(targetHandle, nameBuf, ref nameLen);
                                    if (result == 0)
                                    {
                                        // If the name lookup fails targetName stays null, and the
                                        // target is left out of the list.
                                        targetName = Marshal.PtrToStringAnsi(nameBuf);
                                    }
                                    Marshal.FreeHGlobal(nameBuf);
                                }

                                nameLen = 0;
                                result = (int)CalFunctions.GetTargetUniqueIdentifier(targetHandle, uniqueBuf,
                                                                                     ref nameLen);
                                if (result == 0)
                                {
                                    uniqueBuf = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)(nameLen) + 1);
                                    result = (int)CalFunctions.GetTargetUniqueIdentifier(targetHandle, uniqueBuf,
                                                                                         ref nameLen);
                                    if (result == 0)
                                    {
                                        string uniqueID = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(uniqueBuf);

                                        // A target whose name could not be read, or whose name is
                                        // already a key, is not added.
                                        if (targetName != null && !_targets.ContainsKey(targetName))
                                        {
                                            // Each poll creates new Target objects, so any state
                                            // held by the previous objects is not carried over.
                                            _targets.Add(targetName, new Target(targetName, targetHandle, uniqueID, this));
                                        }
                                    }

                                    Marshal.FreeHGlobal(uniqueBuf);

                                }
                            }
                        }
                        Marshal.FreeHGlobal(buffer);
                    }
                    else
                    {
                        MessageBox.Show("Target list could not be retrieved.", "Target Enumeration Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                else
                {
                    MessageBox.Show("Target list count could not be retrieved.", "Target Enumeration Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                // Enumeration exceptions are traced and swallowed. The combo box is still rebuilt
                // from whatever entries were added before the failure.
                Trace.WriteLine(ex.Message);
            }

            string selectedTargetName;
            // Timer ticks pass null and keep the current selection; the command-line path passes
            // the resolved name to select it.
            if (string.IsNullOrEmpty(target_name))
            {
                // retrieve the selected target name to preserve the user's target of choice.
                 selectedTargetName = _targetsComboBox.SelectedItem as string;
            }
            else
            {
                selectedTargetName = target_name;
            }

            // update the target combo box list
            _targetsComboBox.Items.Clear();
            // Names come out in the SortedDictionary's key order, so the combo box is sorted.
            foreach (string targetName in _targets.Keys)
            {
                _targetsComboBox.Items.Add(targetName);
            }

            // preserve the user's target of choice or, select the first target if available
            if (_targetsComboBox.Items.Count > 0)
            {
                _detailsTabControl.IsEnabled = true;

                // The previous name is kept if it is still connected; otherwise the first entry is
                // selected. For example, with "A" and "B" listed and "C" gone, "A" is selected,
                // and because it differs from _selectedTarget it is interrogated.
                if (selectedTargetName != null && _targets.ContainsKey(selectedTargetName))
                {
                    _targetsComboBox.SelectedItem = selectedTargetName;
                }
                else
                {
                    _targetsComboBox.SelectedIndex = 0;
                }

             }
        }

        /// <summary>
        /// Processes the command-line arguments. The first argument is the unique identifier of the
        /// target to select.
        /// </summary>
        private void ProcessCommandLineArguments()
        {
            // args[0] is the executable path, so args[1] is the first real argument.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                string targetName = GetTargetName(args[1]);
                if (targetName != string.Empty)
                {
                    // Populates the list once and selects the resolved name, which triggers the
                    // first interrogation through SelectionChanged.
                    PopulateTargets(targetName);
                }
                else
                {
                    MessageBox.Show("Target Name From Unique Id could not be retrived.", "Target Unique Id Does Not Exist", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                return;
            }
        }
        #endregion

        /// <summary>
        /// Starts the timer that polls for target changes.
        /// </summary>
        private void StartTargetComboBoxUpdateTimer()
        {
            // start the target poll timer
            _targetsComboBoxUpdater = new DispatcherTimer();
            _targetsComboBoxUpdater.Tick += new EventHandler(TargetsComboBoxUpdater_Tick);
            // DispatcherTimer ticks run on the UI thread, so polling never runs at the same moment
            // as other UI handlers.
            _targetsComboBoxUpdater.Interval = new TimeSpan(0, 0, 2);
            _targetsComboBoxUpdater.Start();
        }

        /// <summary>
        /// Event handler that is triggered by the _targetsComboBoxUpdater. while doing this
        /// we preserve the previously selected item in the combo box. If the old target isn't
        /// found now and the combobox shows the first item in the list, we assume its a different
        /// target and go ahead and interrogate it.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event arguments</param>
        private void TargetsComboBoxUpdater_Tick(object sender, EventArgs e)
        {
            // Polling is skipped while a worker runs, so the dictionary the worker's target came
            // from is not rebuilt meanwhile.
            if (!_isInterrogating)
            {
                try
                {
                PopulateTargets(null);
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    // Only UnauthorizedAccessException is caught here; PopulateTargets traces its
                    // own enumeration exceptions.
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }
            }
        }
        
        #region Event Handlers
        /// <summary>
        /// Handles the targets combo box updates by attempting to retrieve properties on
        /// the newly selected device.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">selection changed event args</param>
        private void TargetsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passing true means only a newly chosen name starts an interrogation; re-selecting
            // the same name after a poll does not.
            InterrogateTargetDetails(true);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Handles the ShowDifferencesOnly_Clicked Execute event.  
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event args</param>
        private void ShowDifferencesOnly_Clicked(object sender, RoutedEventArgs e)
        {

            // IsChecked has already toggled when Click fires, so checked sets _differencesOnly to
            // true: the control then leaves out the rows present on both sides.
            if (this._showDiffsOnlyMenuItem.IsChecked)
            {

                _compareClassIdsControl._differencesOnly = true;
            }
            else
            {

                // The flag takes effect at the next LoadData; rows already shown are not filtered
                // again.
                _compareClassIdsControl._differencesOnly = false;
            }

        }

        /// <summary>
        /// Handles the AdvancedInterrogation_Clicked Execute event.  
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event args</param>
        private void AdvancedInterrogation_Clicked(object sender, RoutedEventArgs e)
        {

            // The compare control reads this flag at its next Compare click; toggling it does not
            // redo the current comparison.
            if (this._advancedInterrogation.IsChecked)
            {
                _compareClassIdsControl._advanceInterrogation = true;
            }
            else
            {
                _compareClassIdsControl._advanceInterrogation = false;
            }
        }
        #endregion
    }
}
