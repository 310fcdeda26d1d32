using System;
using System.IO;
using Microsoft.Win32;

namespace Elvaria.PrivateWindows
{
    /// <summary>
    /// The elvaria-windows: URL protocol, through which the browser hands a sign-in return to the
    /// installed player as its only argument.
    /// </summary>
    internal static class ProtocolRegistration
    {
        static string Command(string target) { return Packaging.Quote(Path.Combine(target, "Elvaria.exe")) + " \"%1\""; }
        /// <summary>
        /// A key is this installation's when its open command starts this installation's player.
        /// </summary>
        static bool Owned(RegistryKey root, string path, string target) { using (var command = root.OpenSubKey(path + @"\shell\open\command")) return command != null && command.GetValue(null) as string == Command(target); }
        internal static void AssertAvailable(RegistryKey root, string path, string target)
        {
            using (var key = root.OpenSubKey(path)) if (key != null && !Owned(root, path, target)) throw new InvalidOperationException("The elvaria-windows: link handler belongs to another application and will be preserved.");
        }
        /// <summary>
        /// A key this installation already owns is left as it is and false is returned, so a rollback
        /// removes only a key this run wrote. A null name keeps the default description.
        /// </summary>
        internal static bool Install(RegistryKey root, string path, string target, string name)
        {
            if (Owned(root, path, target)) return false;
            using (var key = root.CreateSubKey(path)) { key.SetValue(null, "URL:" + (name ?? "Elvaria Windows")); key.SetValue("URL Protocol", ""); }
            using (var command = root.CreateSubKey(path + @"\shell\open\command")) command.SetValue(null, Command(target));
            return true;
        }
        internal static void RemoveOwned(RegistryKey root, string path, string target) { if (Owned(root, path, target)) root.DeleteSubKeyTree(path, false); }
    }
}
