/*
 * xUnit tests for the packaging entry point and its helpers. They run Program.Main in fixture mode
 * and read back its JSON report, check the exit code 2 for bad arguments, and write protocol keys
 * under a throwaway current-user registry path. They also confirm that a key is removed only by
 * the installation whose player it launches.
 */
using System;
using System.IO;
using System.Linq;
using Elvaria.PrivateWindows;
using Microsoft.Win32;
using Xunit;

namespace Elvaria.Tests
{
    public class PackagingTests
    {
        [Theory]
        [InlineData("--install build")]
        [InlineData("--uninstall")]
        [InlineData("--uninstall-worker --wait-pid 1")]
        public void EachCommandStopsAtTheLocalDriveCheckHere(string command)
        {
            // A unique temporary root that the test never creates, so runs cannot see each other's
            // files.
            var root = Path.Combine(Path.GetTempPath(), "Elvaria-Packaging-" + Guid.NewGuid().ToString("N"));
            var report = Path.GetTempFileName();
            try
            {
                // Exit code 1 means the command ran and failed; the rest of the test confirms that
                // failure from the report.
                Assert.Equal(1, Program.Main(command.Split(' ').Concat(new[] { "--fixture", root, "--quiet", "--report", report }).ToArray()));
                var result = Packaging.Json.Deserialize<PackagingResult>(File.ReadAllText(report));
                Assert.Equal("Failed", result.status);
                // Each of the three commands fails with this error when its fixture root is under
                // the temp folder.
                Assert.StartsWith("Application files must stay on local C: storage outside cloud-sync folders: ", result.error);
            }
            finally { File.Delete(report); }
        }

        [Fact]
        public void AnUnknownOrMisplacedArgumentExitsWithTwo() { Assert.Equal(2, Program.Main(new[] { "--repair" })); Assert.Equal(2, Program.Main(new[] { "--uninstall", "--wait-pid", "1" })); }

        [Fact]
        public void TheLinkHandlerIsWrittenForOneInstallationAndRemovedOnlyByIt()
        {
            var path = @"Software\ElvariaTests\" + Guid.NewGuid().ToString("N");
            try
            {
                // True because this call wrote the key.
                Assert.True(ProtocolRegistration.Install(Registry.CurrentUser, path, "/opt/a", null));
                using (var command = Registry.CurrentUser.OpenSubKey(path + @"\shell\open\command")) Assert.Equal("\"" + Path.Combine("/opt/a", "Elvaria.exe") + "\" \"%1\"", command.GetValue(null));
                // False on a second install for the same folder, so a rollback of this run would
                // leave the key alone.
                Assert.False(ProtocolRegistration.Install(Registry.CurrentUser, path, "/opt/a", null));
                ProtocolRegistration.AssertAvailable(Registry.CurrentUser, path, "/opt/a");
                // A different folder does not own the key, so it counts as taken.
                Assert.Throws<InvalidOperationException>(() => ProtocolRegistration.AssertAvailable(Registry.CurrentUser, path, "/opt/b"));
                // A non-owner's removal is ignored and the key stays.
                ProtocolRegistration.RemoveOwned(Registry.CurrentUser, path, "/opt/b");
                using (var kept = Registry.CurrentUser.OpenSubKey(path)) Assert.NotNull(kept);
                ProtocolRegistration.RemoveOwned(Registry.CurrentUser, path, "/opt/a");
                Assert.Null(Registry.CurrentUser.OpenSubKey(path));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\ElvariaTests", false); }
        }

        [Fact]
        public void QuoteRefusesAQuotationMark() { Assert.Throws<InvalidOperationException>(() => Packaging.Quote("C:\\Elvaria\"")); }
    }
}
