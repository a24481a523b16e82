/*
 * Interrogates sample targets through Target and CalFunctions. A target with the agent installed
 * returns both of the agent's result files, flattened into one dictionary. A target without the
 * agent fails when the agent is started. DES enablement follows each target's description. The
 * constructor starts CAL before every test.
 */
using ConnectAL.Interop;
using Xunit;

namespace Interrogator.Tests
{
    /// <summary>
    /// Interrogation through Target on the sample targets; handles are 1 + the index of the
    /// target's folder in stubs/ConnectAL/targets.
    /// </summary>
    public class TargetTests
    {
        private readonly MainWindow _mainWindow = new MainWindow();

        public TargetTests()
        {
            CalFunctions.Initialize();
        }

        [Fact]
        public void InterrogatingAWorkingTargetReadsTheAgentResults()
        {
            Target target = new Target("Sample Phone A", 1, "SPA-0001", _mainWindow);

            // True needs the agent to have exited within the polling loop and at least one result
            // file to have been read.
            Assert.True(target.InterrogateTargetDetails(out string output));

            // Output stays empty because there was neither a start error nor a timeout.
            Assert.Equal(string.Empty, output);
            Assert.Equal("Sample Devices", target.InterrogationData["/InterrogatorNew/Hardware/Manufacturer"]);
            Assert.Equal("240", target.InterrogationData["/InterrogatorNew/Hardware/cxScreen"]);
            Assert.Equal("5550100001", target.InterrogationData["/InterrogatorNew/Device/DeviceMDN"]);
            // The comma list stays one trimmed string here; UIHelper.AddGroupItem splits it later.
            Assert.Equal("BMP, PNG, JPEG", target.InterrogationData["/InterrogatorNew/Media/Image"]);
            // Both files share one dictionary, and their keys stay apart through their roots,
            // InterrogatorNew and bmpversion.
            Assert.Equal("1.0.2", target.InterrogationData["/bmpversion/platform/BuildInfo/Version"]);
            Assert.Equal("345", target.InterrogationData["/bmpversion/platform/BuildInfo/BuildID"]);
            Assert.Equal("2.1.0", target.InterrogationData["/bmpversion/cs/VUList/CS_PK/version"]);
            Assert.True(Target.BMPIdsFileExists("1.0.2.345"));
        }

        [Fact]
        public void ATargetWithoutTheAgentReportsError3()
        {
            Target target = new Target("Sample Phone No Agent", 3, "SPN-0003", _mainWindow);

            // StartApplet returns 3 because the agent's class ID is not in this target's Applets
            // attribute. Polling and file reading are skipped, so no data is filled.
            Assert.False(target.InterrogateTargetDetails(out string output));

            Assert.Contains("Applet failed to start", output);
            Assert.Contains("error 3", output);
            Assert.Empty(target.InterrogationData);
        }

        [Fact]
        public void DesEnablementComesFromTheTarget()
        {
            // The call returns true only when it succeeds and the target's DesEnabled attribute is
            // "true".
            Assert.True(Target.isDesEnabled(new Target("Sample Phone A", 1, "SPA-0001", _mainWindow), _mainWindow));
            Assert.False(Target.isDesEnabled(new Target("Sample Phone Not DES", 4, "SPD-0004", _mainWindow), _mainWindow));
        }
    }
}
