using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Elvaria.Windows {
  internal sealed class PlayerWindow : Form {
    private readonly string entry;
    private readonly bool verify;
    private readonly Action<string> open;
    private readonly Func<string, int, byte[]> read;
    private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
    private readonly OAuthReturn oauth = new OAuthReturn();
    private WebsiteUpdate update;
    private bool restart;

    // open shows an address outside the player and read fetches update files; null means the
    // user's browser and WebsiteUpdate.Read.
    internal PlayerWindow(string entry, bool verify, Action<string> open, Func<string, int, byte[]> read) {
      this.entry = entry;
      this.verify = verify;
      this.open = open ?? (value => Process.Start(value)?.Dispose());
      this.read = read ?? WebsiteUpdate.Read;
      Text = "Elvaria";
      ClientSize = new System.Drawing.Size(1280, 720);
      view.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Program.DataRoot, "WebView2") };
      view.CoreWebView2InitializationCompleted += Initialized;
      Controls.Add(view);
    }

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);
      view.EnsureCoreWebView2Async();
      if (!verify && WebsiteUpdate.WebsiteInstall()) Task.Run(() => CheckForUpdate());
    }

    private void Initialized(object sender, CoreWebView2InitializationCompletedEventArgs e) {
      if (!e.IsSuccess) {
        if (verify) Verification.WriteFailure(e.InitializationException.GetType().Name);
        else MessageBox.Show(this, "Elvaria could not start. Run ELVARIA setup again.", "Elvaria", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
        return;
      }
      var core = view.CoreWebView2;
      // The page offers the sign-in flow only to a player that names this capability.
      core.Settings.UserAgent += " " + NavigationPolicy.OAuthCapability;
      core.NavigationStarting += (s, args) => args.Cancel = !Allow(args.Uri, args.IsUserInitiated);
      // No second WebView window is ever opened; an allowed address goes to the browser instead.
      core.NewWindowRequested += (s, args) => {
        args.Handled = true;
        if (Allow(args.Uri, args.IsUserInitiated) && NavigationPolicy.CanOpenExternal(args.Uri, args.IsUserInitiated)) open(args.Uri);
      };
      core.NavigationCompleted += (s, args) => {
        if (!verify) return;
        if (!args.IsSuccess) Verification.WriteFailure(args.WebErrorStatus.ToString());
        Close();
      };
      core.Navigate(entry);
    }

    // True where the address may load in the player; the sign-in launch and outside addresses are
    // handed to the browser instead.
    private bool Allow(string value, bool userInitiated) {
      var document = view.CoreWebView2.Source;
      if (NavigationPolicy.CanLaunchExternalAuth(value, document, true, userInitiated)) {
        if (oauth.Begin(value, document, Now())) open(value);
        return false;
      }
      if (NavigationPolicy.IsExternalAuthNavigation(value)) return false;
      if (NavigationPolicy.IsInternal(value)) return true;
      if (NavigationPolicy.CanOpenExternal(value, userInitiated)) open(value);
      return false;
    }

    // Called on the sign-in pipe's thread, possibly before the runtime has started; no flow is
    // pending then.
    internal void ReceiveOAuthReturn(string value) {
      BeginInvoke((Action)(() => {
        var target = oauth.Consume(value, view.CoreWebView2?.Source, Now());
        if (target == null) return;
        view.CoreWebView2.Navigate(target);
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
      }));
    }

    private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

    private void CheckForUpdate() {
      try {
        var found = WebsiteUpdate.Check(Program.Version, read);
        if (found != null) BeginInvoke((Action)(() => {
          update = found;
          restart = MessageBox.Show(this, "An Elvaria update is ready. Restart now to install it?", "Elvaria",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
          if (restart) Close();
        }));
      } catch {
        // A failed check is ignored; the next start checks again.
      }
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
      base.OnFormClosed(e);
      if (update == null) return;
      try { update.ApplyOnExit(restart); } catch {
        // The update is left for the next start to download and verify again.
      }
    }
  }
}
