/*
 * Runs the player as one instance per user and session, and carries sign-in callbacks and website
 * updates. Main accepts no arguments, a lone "--verify", or a lone callback URI. It takes a named
 * mutex. The first instance runs PlayerWindow and, outside verify mode, an OAuthActivation pipe
 * listener that passes valid callback strings to the window. A later instance launched with a
 * callback checks the pipe's owner and access rules, writes the callback to it and exits.
 * WebsiteUpdate fetches a signed manifest, downloads the setup whose hash it names, checks that
 * hash, then writes the setup to disk, hashes it again and starts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Elvaria.Windows {
  internal sealed class OAuthActivation : IDisposable {
    /// <summary>
    /// The current user's SID is added to the pipe and mutex names, so each user gets their own
    /// channel and instance lock.
    /// </summary>
    internal static readonly SecurityIdentifier User = WindowsIdentity.GetCurrent().User;
    internal static readonly string PipeName = "Elvaria.Windows.OAuth." + User.Value;
    internal static readonly string MutexName = "Local\\Elvaria.Windows.Player." + User.Value;
    private readonly Action<string> receive;
    private NamedPipeServerStream server;
    /// <summary>
    /// Volatile so the listener thread sees the flag that Dispose sets on another thread.
    /// </summary>
    private volatile bool disposed;
    private readonly Thread worker;

    /// <summary>
    /// The callback runs on the worker thread, not the UI thread.
    /// </summary>
    internal OAuthActivation(Action<string> callback) {
      receive = callback;
      // A background thread, so it does not keep the process alive once Application.Run returns.
      worker = new Thread(Listen) { IsBackground = true, Name = "Elvaria OAuth return" };
      worker.Start();
    }

    /// <summary>
    /// Passing true, false to SetAccessRuleProtection drops inherited rules. The ACL then denies
    /// the network SID and allows only the current user. Send checks the same two conditions, owner
    /// and Allow rules, from the client side.
    /// </summary>
    internal static PipeSecurity Security() {
      var value = new PipeSecurity();
      value.SetAccessRuleProtection(true, false);
      value.SetOwner(User);
      value.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
      value.AddAccessRule(new PipeAccessRule(User, PipeAccessRights.FullControl, AccessControlType.Allow));
      return value;
    }

    /// <summary>
    /// Returns false on any failure instead of throwing. Main then shows the expired sign-in
    /// message.
    /// </summary>
    internal static bool Send(string value) {
      if (!OAuthReturn.IsCallback(value)) return false;
      try {
        // With Identification level, the server can identify the client but cannot impersonate it.
        using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out,
          PipeOptions.Asynchronous, TokenImpersonationLevel.Identification)) {
          client.Connect(2000);
          var peer = client.GetAccessControl();
          // The client refuses to write when the pipe's owner is someone else or any Allow rule
          // names another identity. This applies even if another account created a pipe under this
          // name.
          if (!User.Equals(peer.GetOwner(typeof(SecurityIdentifier)))) return false;
          foreach (PipeAccessRule rule in peer.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && !User.Equals(rule.IdentityReference)) return false;
          // Lets the listening process bring its window to the foreground. The result of
          // AllowSetForegroundWindow is ignored.
          uint serverPid;
          if (GetNamedPipeServerProcessId(client.SafePipeHandle, out serverPid))
            AllowSetForegroundWindow(serverPid);
          var bytes = Encoding.ASCII.GetBytes(value);
          var write = client.WriteAsync(bytes, 0, bytes.Length);
          // A write that takes longer than 2 seconds or that faults counts as not delivered.
          if (!write.Wait(2000)) return false;
          return !write.IsFaulted;
        }
      } catch {
        return false;
      }
    }

    /// <summary>
    /// Each pass creates a single-instance pipe and waits for one client. It reads at most 256
    /// bytes within 2 seconds, delivers a valid callback, disposes the pipe and repeats.
    /// </summary>
    private void Listen() {
      while (!disposed) {
        try {
          using (var listener = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256, Security())) {
            // Published so Dispose can close the pipe and unblock WaitForConnection.
            server = listener;
            // Checked again after publishing, because Dispose may have run before server was set.
            if (disposed) break;
            listener.WaitForConnection();
            var bytes = new byte[256];
            var count = 0;
            // One deadline covers all reads together. If the first read takes 1500 ms, the next
            // one waits at most 500 ms.
            var deadline = DateTime.UtcNow.AddSeconds(2);
            while (count < bytes.Length) {
              var read = listener.ReadAsync(bytes, count, bytes.Length - count);
              var remaining = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
              if (!read.Wait(remaining)) break;
              var result = read.Result;
              // A zero-byte read means the client closed the pipe, which ends the message.
              if (result == 0) break;
              count += result;
            }
            var value = Encoding.ASCII.GetString(bytes, 0, count);
            // A full buffer (count == 256) is rejected, because the message may have been cut
            // short.
            if (count < bytes.Length && OAuthReturn.IsCallback(value) && !disposed) receive(value);
          }
        } catch {
          // Any failure, including the pipe being closed by Dispose, ends this connection. The 100
          // ms pause stops a tight retry loop.
          if (!disposed) Thread.Sleep(100);
        } finally { server = null; }
      }
    }

    /// <summary>
    /// Does not wait for the worker thread to finish.
    /// </summary>
    public void Dispose() {
      disposed = true;
      var listener = server;
      if (listener != null) listener.Dispose();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);
  }

  /// <summary>
  /// Deserialized from the manifest JSON; the lowercase property names are the field names. Check
  /// sets payload.
  /// </summary>
  internal sealed class WebsiteUpdate {
    internal const string PublicKey = "<RSAKeyValue><Modulus>wlrFJT5jU4MR/rO9n07GDxOEjewSRqMXrIlISYGMD8XIH455FN3Mc3kfe4km1VmktRCMfHNtb5/8b7+76CklNmJ6wenXjGCCMKb3O/6xKAjg9VHQJdviRT0HraLn69e0488N1W3XD47ZypKf64cSzVnmg//qmo2rcthvJa5GoPjzuhjMPAvZLEaijEoCjV2xV7XR8nA4p8LFL1IgjG5qP7b5EvAG8kN835b/qOLI5IfgEFKktMDD+MAfBqC3YZv6RQh3HleS+fcX2BKELU7k2j6tVqbw6bFTuvfVkBHqeKCouW1DYiT1IVH6JUs46+3rvyTzoVZvaAqfagzCiZpw//W73oRXTQgNWn/2KH0mt/Ea40wYEly8DQUyukweGmFhdnbNrMIbcBYFTOiCacPgVExZVVRvWNH3hnRt9y1lx27PKalN/W6EAT8m4f4Sie8p/IkH9RyqdNoJlV1EK1k+6EdN/a5JOYGurzCV3A7P/gBD1prSPEniFkifIXwWqUex</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const string Root = "https://elvaria.com/downloads/windows/";
    public string version { get; set; }
    public string sha256 { get; set; }
    public string signature { get; set; }
    private byte[] payload;

    /// <summary>
    /// True only when the executable sits in LocalApplicationData\Programs\Elvaria and that folder
    /// holds Install-Manifest.json. The folder comparison ignores case.
    /// </summary>
    internal static bool WebsiteInstall() {
      var expected = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Programs", "Elvaria");
      return string.Equals(Path.GetDirectoryName(Application.ExecutablePath), expected,
        StringComparison.OrdinalIgnoreCase)
        && File.Exists(Path.Combine(expected, "Install-Manifest.json"));
    }

    private bool ValidSignature() {
      Version parsed;
      if (!Version.TryParse(version, out parsed) || parsed.Build < 0 || parsed.Revision >= 0 ||
        parsed.ToString() != version || sha256 == null || !Regex.IsMatch(sha256, @"\A[0-9a-f]{64}\z") || signature == null) return false;
      // Provider type 24 is the RSA-AES provider, which can verify SHA-256 signatures. With
      // PersistKeyInCsp false, the imported key is not kept in a key container.
      using (var verifier = new RSACryptoServiceProvider(new CspParameters(24)))
      {
        verifier.PersistKeyInCsp = false;
        verifier.FromXmlString(PublicKey);
        // The signed data is the ASCII text version + "\n" + sha256. A malformed base64 signature
        // throws a FormatException.
        return verifier.VerifyData(Encoding.ASCII.GetBytes(version + "\n" + sha256),
          "SHA256", Convert.FromBase64String(signature));
      }
    }

    internal static byte[] Read(string url, int limit) {
      // Sets TLS 1.2 for the whole process.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      var request = (HttpWebRequest)WebRequest.Create(url);
      // Redirects are not followed, so any response other than 200 throws.
      request.AllowAutoRedirect = false;
      request.Timeout = request.ReadWriteTimeout = 15000;
      request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      using (var response = (HttpWebResponse)request.GetResponse())
      using (var body = response.GetResponseStream())
      using (var value = new MemoryStream()) {
        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException();
        var buffer = new byte[32768];
        int got;
        while ((got = body.Read(buffer, 0, buffer.Length)) > 0) {
          // The limit is checked before each write, so it holds even when ContentLength is -1
          // (unknown).
          if (value.Length + got > limit) throw new InvalidDataException();
          value.Write(buffer, 0, got);
        }
        return value.ToArray();
      }
    }

    /// <summary>
    /// The read delegate returns the response body for a URL and byte limit; Read is one such
    /// delegate. The signature is checked before the version comparison, and null means no newer
    /// version. Installed "0.1.20" with manifest "0.1.21" downloads
    /// "0.1.21/ELVARIA-Setup-0.1.21-x64.exe" under Root. Version compares numerically, so 0.1.9 is
    /// less than 0.1.20.
    /// </summary>
    internal static WebsiteUpdate Check(string installed, Func<string, int, byte[]> read) {
      var update = new JavaScriptSerializer().Deserialize<WebsiteUpdate>(
        Encoding.UTF8.GetString(read(Root + "latest.json", 8192)));
      if (update == null || !update.ValidSignature()) throw new InvalidDataException("Invalid update signature.");
      if (new Version(update.version) <= new Version(installed)) return null;
      update.payload = read(Root + update.version + "/ELVARIA-Setup-" + update.version + "-x64.exe", 64 * 1024 * 1024);
      using (var hash = SHA256.Create()) {
        if (Hex(hash.ComputeHash(update.payload)) != update.sha256)
          throw new InvalidDataException("Invalid setup download.");
      }
      return update;
    }

    private static string Hex(byte[] bytes) {
      // BitConverter gives "AB-CD". Removing the dashes and lowercasing gives the same form as the
      // manifest's sha256.
      return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Needs a WebsiteUpdate that Check returned, so that payload is set.
    /// </summary>
    internal void ApplyOnExit(bool restart) {
      Directory.CreateDirectory(Program.DataRoot);
      var path = Path.Combine(Program.DataRoot, "WebsiteUpdate.exe");
      File.WriteAllBytes(path, payload);
      // FileShare.Read blocks other writers while the handle is open. So the hash is taken from
      // the bytes on disk, and setup starts before the handle is released.
      using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (var hash = SHA256.Create()) {
        if (Hex(hash.ComputeHash(file)) != sha256) throw new InvalidDataException("Unable to verify setup.");
        // Passes the current process id to setup, and "--restart" only when asked.
        var arguments = "--install --quiet --wait-pid " + Process.GetCurrentProcess().Id + (restart ? " --restart" : "");
        using (var process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false }))
        if (process == null) throw new IOException("Could not start setup.");
      }
    }
  }

  internal static class Program {
    internal const string Version = "0.1.20";
    internal static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElvariaWindows");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    /// <summary>
    /// Exit codes: 2 for unrecognised arguments, 1 when startup throws or verification failed, 0
    /// otherwise.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
      var verify = args.Length == 1 && args[0] == "--verify";
      var oauthReturn = args.Length == 1 && OAuthReturn.IsCallback(args[0]) ? args[0] : null;
      if (args.Length != 0 && !verify && oauthReturn == null) return 2;
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      SetCurrentProcessExplicitAppUserModelID("Elvaria.Play.Windows");
      bool created;
      // A verify run uses its own mutex, so it does not collide with a normal instance.
      using (var single = new Mutex(true, verify ? "Local\\Elvaria.Windows.Verify" : OAuthActivation.MutexName, out created)) {
        if (!created) {
          // In a second instance, a callback is forwarded to the first. If forwarding fails, the
          // user is told the sign-in expired.
          if (oauthReturn != null && OAuthActivation.Send(oauthReturn)) return 0;
          MessageBox.Show(oauthReturn == null ? "Elvaria is already open." : "Sign-in expired. Please try again in Elvaria.", "Elvaria",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
          return 0;
        }
        // In a first instance, no running player holds a pending flow, so the callback cannot be
        // completed.
        if (oauthReturn != null) { MessageBox.Show("Sign-in expired. Open Elvaria and try again.", "Elvaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return 0; }
        try {
          using (var window = new PlayerWindow(NavigationPolicy.StartUrl, verify, null, null))
          using (verify ? null : new OAuthActivation(window.ReceiveOAuthReturn))
            Application.Run(window);
        } catch (Exception exception) {
          if (verify) Verification.WriteFailure(exception.GetType().Name);
          else MessageBox.Show("Elvaria could not start. Run ELVARIA setup again.", "Elvaria",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
          return 1;
        }
        // After the window closes, the exit code comes from Verification.Failed.
        return Verification.Failed ? 1 : 0;
      }
    }
  }
}
