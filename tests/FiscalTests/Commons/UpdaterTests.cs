/*
 * Runs the built update executable under mono against a temp target folder, then checks the
 * result. The update must overwrite the target's files with the package's and create their
 * subfolders. It must also write a step log under the target's log folder. The updater's build
 * output is copied one level below the package, the layout a real package has.
 */
using System.Diagnostics;
using Xunit;

namespace FiscalTests.Commons
{
    public class UpdaterTests
    {
        [Fact]
        public void CopiesPackageIntoTargetAndLogsEachStep()
        {
            // An unpacked update package holds the new files and, one level below, the updater itself.
            string root = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid());
            string package = Path.Combine(root, "package");
            string updater = Path.Combine(package, "updater");
            string target = Path.Combine(root, "target");
            Directory.CreateDirectory(Path.Combine(package, "data"));
            Directory.CreateDirectory(target);
            // Different contents in the package and the target let the test see that the old file
            // was overwritten.
            File.WriteAllText(Path.Combine(package, "FiscalService.txt"), "new version");
            File.WriteAllText(Path.Combine(package, "data", "settings.json"), "{}");
            File.WriteAllText(Path.Combine(target, "FiscalService.txt"), "old version");

            string built = Path.Combine(Root, "002_ExecuteUpdateexe", "bin", "Debug", "net48");
            Directory.CreateDirectory(updater);
            // Only the top-level files of the build output are copied, without its subfolders.
            foreach (var file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(updater, Path.GetFileName(file)));

            // The target path is quoted so that a temp path with spaces stays one argument.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(updater, "ExecuteUpdate.exe")}\" \"{target}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start)!)
            {
                // Standard output is read to the end before waiting, so a full output pipe cannot
                // stall the child process.
                process.StandardOutput.ReadToEnd();
                // WaitForExit returns false if the process is still running after 60000 ms, one
                // minute, and the assertion then fails.
                Assert.True(process.WaitForExit(60000));
            }

            Assert.Equal("new version", File.ReadAllText(Path.Combine(target, "FiscalService.txt")));
            Assert.True(File.Exists(Path.Combine(target, "data", "settings.json")));
            string log = File.ReadAllText(Path.Combine(target, "log", "update_log.txt"));
            Assert.StartsWith("Starting update at '" + target, log);
            Assert.Contains("Copying files...", log);
            Assert.Contains("Copied", log);
            // Steps that can't run here (taskkill, the .bat files) are logged and the update goes on.
            Assert.Contains("Kill RenvoNexTrayApp.exe...", log);
            Assert.Contains("Calling Install.bat...", log);
        }
    }
}
