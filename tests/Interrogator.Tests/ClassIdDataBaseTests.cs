/*
 * Tests ClassIdDataBase.Compare on sample phone A. Each test loads a .bid file from the BMPIds
 * folder and compares A's registered or creatable class IDs with another set. It then checks the
 * row keys, which are the hex ID plus the name from that file, and the row values. The constructor
 * starts CAL and interrogates A, so that A's InterrogationData holds its class ID lists before any
 * comparison.
 */
using System.Collections.Generic;
using ConnectAL.Interop;
using Xunit;

namespace Interrogator.Tests
{
    /// <summary>
    /// Class ID comparisons as the Classes tab makes them, on sample targets A (platform
    /// 1.0.2.345) and B (platform 1.0.4.512).
    /// </summary>
    public class ClassIdDataBaseTests
    {
        private readonly MainWindow _mainWindow = new MainWindow();
        private readonly Target _target;

        public ClassIdDataBaseTests()
        {
            // Without Initialize, StartApplet returns NotInitialized and A's data stays empty.
            // Every row would then read as the other side's only.
            CalFunctions.Initialize();
            _target = new Target("Sample Phone A", 1, "SPA-0001", _mainWindow);
            // The result is ignored here; the tests rely only on the data this call fills.
            _target.InterrogateTargetDetails(out string output);
        }

        [Fact]
        public void ComparedWithItsPlatform()
        {
            ClassIdDataBase platform = new ClassIdDataBase("1.0.2.345");

            // Comparing with the data base's own keys sets A against the whole platform list. An
            // ID not in the .bid file gets a key with no name, trimmed to just the hex, as in
            // 0x0200AA01.
            Dictionary<string, string> rows = platform.Compare(_target, false, platform.ClassIds.Keys, "Platform");

            Assert.Equal(new Dictionary<string, string>
            {
                ["0x01001001 AEECLSID_SHELL"] = "Both",
                ["0x01001002 AEECLSID_DISPLAY"] = "Both",
                ["0x01001003 AEECLSID_FILEMGR"] = "Both",
                ["0x01001004 AEECLSID_SOUNDPLAYER"] = "Platform only",
                ["0x01001005 AEECLSID_MEDIAPLAYER"] = "Both",
                ["0x01001006 AEECLSID_NETMGR"] = "Platform only",
                ["0x0200AA01"] = "Sample Phone A only",
            }, rows);
        }

        [Fact]
        public void ComparedWithAnAPILevel()
        {
            ClassIdDataBase apiLevel = new ClassIdDataBase("APILevels/1.0");

            Dictionary<string, string> rows = apiLevel.Compare(_target, false, apiLevel.ClassIds.Keys, "API level 1.0");

            Assert.Equal("Both", rows["0x01001003 AEECLSID_FILEMGR"]);
            Assert.Equal("API level 1.0 only", rows["0x01001004 AEECLSID_SOUNDPLAYER"]);
            // The key has no name here because the file for API level 1.0 lacks 0x01001005.
            Assert.Equal("Sample Phone A only", rows["0x01001005"]);
            // Six is the size of the union of A's IDs and the API level's IDs.
            Assert.Equal(6, rows.Count);
        }

        [Fact]
        public void ComparedWithAnotherTargetAfterInterrogatingIt()
        {
            ClassIdDataBase platform = new ClassIdDataBase("1.0.2.345");
            Target other = new Target("Sample Phone B", 2, "SPB-0002", _mainWindow);
            // B must be interrogated first; otherwise TargetClassIds finds no list for it and
            // every row would be A only.
            Assert.True(other.InterrogateTargetDetails(out string output));

            Dictionary<string, string> rows = platform.Compare(_target, false, ClassIdDataBase.TargetClassIds(other, false), other.Name);

            Assert.Equal("Both", rows["0x01001002 AEECLSID_DISPLAY"]);
            Assert.Equal("Sample Phone A only", rows["0x01001003 AEECLSID_FILEMGR"]);
            Assert.Equal("Sample Phone B only", rows["0x01001004 AEECLSID_SOUNDPLAYER"]);
            Assert.Equal("Sample Phone B only", rows["0x0200BB02"]);
        }

        [Fact]
        public void AdvancedInterrogationComparesTheCreatableClassIds()
        {
            ClassIdDataBase platform = new ClassIdDataBase("1.0.2.345");

            Dictionary<string, string> registered = platform.Compare(_target, false, platform.ClassIds.Keys, "Platform");
            // Passing true reads ClassIds/Creatable. FILEMGR is registered on A but not creatable,
            // so its value differs between the two comparisons.
            Dictionary<string, string> creatable = platform.Compare(_target, true, platform.ClassIds.Keys, "Platform");

            Assert.Equal("Both", registered["0x01001003 AEECLSID_FILEMGR"]);
            Assert.Equal("Platform only", creatable["0x01001003 AEECLSID_FILEMGR"]);
        }
    }
}
