/*
 * Parses the command line, runs an install, an uninstall or an uninstall worker through Packaging
 * against either the user's paths or a fixture root, then reports the outcome. A parse error
 * returns 2 before anything runs, and a failed step returns 1. On every path except a scheduled
 * uninstall, the result is written as JSON when --report is given and shown in a message box
 * unless --quiet is set. An ordinary uninstall outside a fixture only schedules the worker and
 * returns 0 at once, so it writes no report and shows no message here.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Elvaria.PrivateWindows
{
    internal static class Program
    {
        /// <summary>
        /// --install &lt;build folder&gt;, --uninstall (also with no command) or --uninstall-worker --wait-pid &lt;pid&gt;,
        /// each with --fixture &lt;root&gt;, --quiet and --report &lt;file&gt;. Any other argument exits with code 2.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            string command = null, source = null, fixture = null, report = null; int processId = 0; bool quiet = false, waits = false;
            // Each option is accepted once; a repeat fails its own guard, falls through to the
            // final else and returns 2.
            for (var i = 0; i < args.Length; i++)
            {
                // Null at the last argument, so "--install" with no folder after it is rejected
                // with 2.
                var next = i + 1 < args.Length ? args[i + 1] : null;
                if (command == null && (args[i] == "--uninstall" || args[i] == "--uninstall-worker")) command = args[i];
                else if (command == null && args[i] == "--install" && next != null) { command = args[i]; source = args[++i]; }
                else if (!waits && args[i] == "--wait-pid" && int.TryParse(next, out processId)) { waits = true; i++; }
                else if (fixture == null && args[i] == "--fixture" && next != null) fixture = args[++i];
                else if (report == null && args[i] == "--report" && next != null) report = args[++i];
                else if (!quiet && args[i] == "--quiet") quiet = true;
                else return 2;
            }
            command = command ?? "--uninstall";
            // --wait-pid is required with the worker and forbidden otherwise, so "--uninstall
            // --wait-pid 1" returns 2.
            if (waits != (command == "--uninstall-worker")) return 2;
            PackagingResult result;
            try
            {
                var paths = fixture == null ? InstallPaths.ForUser() : InstallPaths.ForFixture(fixture);
                if (command == "--install") result = Packaging.Install(source, paths);
                else if (command == "--uninstall-worker") { Packaging.ValidateWorkerAndWait(paths, processId); result = Packaging.Uninstall(paths); result.temporaryCleanupHelper = Assembly.GetEntryAssembly().Location; }
                else if (paths.Fixture) result = Packaging.Uninstall(paths);
                // The helper, running from a temporary copy, removes the files and reports the outcome.
                else { Packaging.ScheduleUninstallWorker(paths, quiet, report); return 0; }
            }
            catch (Exception exception) { result = new PackagingResult { status = "Failed", error = exception.Message }; }
            // The JSON is written without a byte-order mark, including after a caught failure.
            if (report != null) File.WriteAllText(report, Packaging.Json.Serialize(result), new UTF8Encoding(false));
            if (!quiet) MessageBox.Show(result.error ?? "Elvaria Windows " + result.version + ": " + result.status + ".", "Elvaria Windows", MessageBoxButtons.OK, result.error == null ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            // The process exit code depends only on whether an error was recorded, not on the
            // status text.
            return result.error == null ? 0 : 1;
        }
    }
}
