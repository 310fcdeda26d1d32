/*
 * Records a failed runtime check by setting a shared flag and writing a JSON file with the reason
 * and a UTC time under the data root.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Elvaria.Windows
{
    internal static class Verification
    {
        internal static bool Failed;
        internal static readonly string Output = Path.Combine(Program.DataRoot, "Verification");
        internal static void WriteFailure(string reason)
        {
            Failed = true;
            Directory.CreateDirectory(Output);
            // Each call overwrites the same file, so only the latest reason survives.
            File.WriteAllText(Path.Combine(Output, "runtime-check.json"), new JavaScriptSerializer().Serialize(new { status = "failed", reason, timeUtc = DateTime.UtcNow.ToString("o") }));
        }
    }
}
