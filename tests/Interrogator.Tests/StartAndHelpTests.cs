/*
 * Checks that CALWorker flags a successful CAL start, and that the help path resolved from the
 * program's exe lands in src/documentation.
 */
using System;
using System.IO;
using Common.FileSystemUtilities;
using Xunit;

namespace Interrogator.Tests
{
    public class StartAndHelpTests
    {
        [Fact]
        public void CalWorkerStartsCal()
        {
            CALWorker calWorker = new CALWorker();
            calWorker.DoWork();
            // The flag is set only when Initialize returns 0, so this fails when the targets
            // folder is missing.
            Assert.True(calWorker.m_bCalStarted);
        }

        [Fact]
        public void HelpIsFoundTwoLevelsAboveTheProgram()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Interrogator.sln")))
            {
                root = Path.GetDirectoryName(root);
            }
            string exe = Path.Combine(root, "src", "bin", "Debug", "Interrogator.exe");

            // ResolvePath works from the exe's folder, src/bin/Debug; the two ".." steps reach
            // src.
            string helpPath = FileSystem.ResolvePath(exe, "../../documentation/InterrogatorHelp.chm");

            Assert.Equal(Path.Combine(root, "src", "documentation", "InterrogatorHelp.chm"), helpPath);
            Assert.True(File.Exists(helpPath));
        }
    }
}
