// Stand-in for the Microsoft.Web.WebView2 package (the Edge WebView2 renderer), which runs only on
// Windows. It has the real package's namespaces and names, but only the members PlayerWindow uses,
// and renders nothing: it makes the user-data folder, raises the initialization event and, for each
// navigation, NavigationStarting and NavigationCompleted as the runtime orders them. No network is
// used. NavigateFromPage and RequestNewWindowFromPage are the stand-in's own: they raise what a page
// would ask for.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

  public class CoreWebView2InitializationCompletedEventArgs : EventArgs {
    internal CoreWebView2InitializationCompletedEventArgs(Exception exception) { InitializationException = exception; }
    public bool IsSuccess { get { return InitializationException == null; } }
    public Exception InitializationException { get; private set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri, bool userInitiated) { Uri = uri; IsUserInitiated = userInitiated; }
    public string Uri { get; private set; }
    public bool IsUserInitiated { get; private set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus status) { WebErrorStatus = status; }
    public bool IsSuccess { get { return WebErrorStatus == CoreWebView2WebErrorStatus.Unknown; } }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool userInitiated) { Uri = uri; IsUserInitiated = userInitiated; }
    public string Uri { get; private set; }
    public bool IsUserInitiated { get; private set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2Settings {
    public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
  }

  public class CoreWebView2 {
    internal CoreWebView2() { }
    public string Source { get; private set; } = "about:blank";
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

    public void Navigate(string uri) { NavigateFromPage(uri, false); }

    // A link click (userInitiated) or a script changing the location of the page.
    public void NavigateFromPage(string uri, bool userInitiated) {
      var starting = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
      if (NavigationStarting != null) NavigationStarting(this, starting);
      // As in the runtime, a cancelled navigation completes unsuccessfully and keeps the old page.
      if (!starting.Cancel) Source = uri;
      if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(
        starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown));
    }

    // A target=_blank link or window.open. Returns true where the runtime would open a window of its
    // own, because no handler took the request.
    public bool RequestNewWindowFromPage(string uri, bool userInitiated) {
      var request = new CoreWebView2NewWindowRequestedEventArgs(uri, userInitiated);
      if (NewWindowRequested != null) NewWindowRequested(this, request);
      return !request.Handled;
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class CoreWebView2CreationProperties {
    public string UserDataFolder { get; set; }
  }

  public class WebView2 : Control {
    public CoreWebView2CreationProperties CreationProperties { get; set; }
    public CoreWebView2 CoreWebView2 { get; private set; }
    public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

    // Like the runtime, this returns at once and raises the event later on the control's thread.
    public Task EnsureCoreWebView2Async() {
      var done = new TaskCompletionSource<bool>();
      BeginInvoke((Action)(() => {
        Exception failure = null;
        try {
          // The runtime fails to start where it cannot create its user-data folder.
          Directory.CreateDirectory(CreationProperties.UserDataFolder);
          CoreWebView2 = new CoreWebView2();
        } catch (Exception exception) { failure = exception; }
        if (CoreWebView2InitializationCompleted != null)
          CoreWebView2InitializationCompleted(this, new CoreWebView2InitializationCompletedEventArgs(failure));
        if (failure == null) done.SetResult(true); else done.SetException(failure);
      }));
      return done.Task;
    }
  }
}
