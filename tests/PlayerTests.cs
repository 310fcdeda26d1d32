/*
 * Drives a real PlayerWindow on the test thread. NavigateFromPage and RequestNewWindowFromPage
 * stand in for page actions, and the message loop is pumped so that queued initialization and
 * BeginInvoke work can run. The tests cover which addresses load in the player and which go to the
 * browser, then the sign-in launch and its return. They also cover verify mode, refusal of an
 * update record, the timing rules of OAuthReturn and the exact-host checks of NavigationPolicy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Elvaria.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Elvaria.Tests {
  public class PlayerTests {
    private const string Start = NavigationPolicy.StartUrl;
    /// <summary>
    /// The request id is 64 'a' characters; a callback with flowId Hex('a') matches this launch and
    /// one with Hex('b') does not.
    /// </summary>
    private static readonly string Launch = "https://play.elvaria.com/auth/oauth/external?request=" + Hex('a');

    private static string Hex(char digit) { return new string(digit, 64); }
    private static string Callback(string flow) { return "elvaria-windows://oauth/return#flowId=" + flow + "&callbackReceipt=" + Hex('c'); }
    /// <summary>
    /// The WebView2 is the only control the window adds, so it sits at index 0.
    /// </summary>
    private static CoreWebView2 Core(PlayerWindow window) { return ((WebView2)window.Controls[0]).CoreWebView2; }

    /// <summary>
    /// Runs queued window messages until the condition holds, failing the test after 10 seconds.
    /// </summary>
    private static void Pump(Func<bool> done) {
      var until = DateTime.UtcNow.AddSeconds(10);
      while (!done()) {
        Assert.True(DateTime.UtcNow < until, "The window did not get there in time.");
        Application.DoEvents();
        Thread.Sleep(5);
      }
    }

    /// <summary>
    /// Calls from a separate thread and joins it, so the return is only queued by BeginInvoke and
    /// takes effect at the next Pump.
    /// </summary>
    private static void FromPipe(PlayerWindow window, string value) {
      var pipe = new Thread(() => window.ReceiveOAuthReturn(value));
      pipe.Start();
      pipe.Join();
    }

    // The window as Main builds it, but with the browser recorded in opened.
    private static PlayerWindow Open(List<string> opened) {
      var window = new PlayerWindow(Start, false, opened.Add, null);
      window.Show();
      // Waits until initialization has finished and the entry page has loaded.
      Pump(() => Core(window) != null && Core(window).Source == Start);
      return window;
    }

    [Fact]
    public void KeepsPlayerAddressesAndOpensOutsideOnesInTheBrowserOnlyOnAGesture() {
      var opened = new List<string>();
      using (var window = Open(opened)) {
        var core = Core(window);
        Assert.EndsWith(" " + NavigationPolicy.OAuthCapability, core.Settings.UserAgent);
        // An internal address loads even without a gesture.
        core.NavigateFromPage("https://elvaria.com/news", false);
        // An outside address without a gesture is dropped: not loaded and not opened.
        core.NavigateFromPage("https://example.com/", false);
        // The same kind of address with a gesture goes to the browser, so Source stays on the news
        // page.
        core.NavigateFromPage("https://example.com/help", true);
        Assert.Equal("https://elvaria.com/news", core.Source);
        Assert.Equal(new[] { "https://example.com/help" }, opened);
      }
    }

    [Fact]
    public void NeverLoadsAnAuthPageOrOpensASecondWindow() {
      var opened = new List<string>();
      using (var window = Open(opened)) {
        var core = Core(window);
        // An auth page is neither loaded nor handed to the browser, even on a gesture.
        core.NavigateFromPage("https://accounts.google.com/o/oauth2/auth", true);
        // The sign-in launch without a gesture is refused too.
        core.NavigateFromPage(Launch, false);
        Assert.Equal(Start, core.Source);
        Assert.Empty(opened);
        // False means the window handled the request; an internal address in a new window is not
        // opened anywhere.
        Assert.False(core.RequestNewWindowFromPage("https://play.elvaria.com/shop", false));
        Assert.False(core.RequestNewWindowFromPage("https://example.com/", true));
        Assert.Equal(new[] { "https://example.com/" }, opened);
      }
    }

    [Fact]
    public void SignInLeavesForTheBrowserAndFinishesOnlyOnItsOwnReturn() {
      var opened = new List<string>();
      using (var window = Open(opened)) {
        var core = Core(window);
        // With a gesture, the launch goes to the browser and the player stays on the start page.
        core.NavigateFromPage(Launch, true);
        Assert.Equal(new[] { Launch }, opened);
        Assert.Equal(Start, core.Source);
        // Both arrive on another thread, as from the pipe; the stray one is handled first.
        FromPipe(window, Callback(Hex('b')));
        FromPipe(window, Callback(Hex('a')));
        Pump(() => core.Source != Start);
        // The matching return is turned into the player's own return address, keeping the
        // fragment.
        Assert.Equal("https://play.elvaria.com/auth/oauth/return#flowId=" + Hex('a') + "&callbackReceipt=" + Hex('c'), core.Source);
      }
    }

    [Fact]
    public void VerifyClosesOnceTheEntryHasLoaded() {
      // Verification.Failed is static, so it is reset before each verify run.
      Verification.Failed = false;
      // Application.Run returns because verify mode closes the window once the entry navigation
      // completes.
      using (var window = new PlayerWindow(Start, true, null, null)) Application.Run(window);
      Assert.False(Verification.Failed);
    }

    [Fact]
    public void VerifyRecordsAnEntryThatDoesNotLoad() {
      var record = Path.Combine(Verification.Output, "runtime-check.json");
      if (File.Exists(record)) File.Delete(record);
      // example.com is not internal, so its navigation is cancelled and completes with
      // OperationCanceled, which verify mode records.
      using (var window = new PlayerWindow("https://example.com/", true, null, null)) Application.Run(window);
      Assert.True(Verification.Failed);
      Assert.Contains("\"reason\":\"OperationCanceled\"", File.ReadAllText(record));
    }

    [Fact]
    public void RefusesAnUnsignedOrTamperedUpdateBeforeDownloadingIt() {
      var asked = new List<string>();
      // One record has a null signature and the other a signature that does not verify; Check
      // throws InvalidDataException for both.
      foreach (var signature in new[] { "null", "\"" + Convert.ToBase64String(new byte[384]) + "\"" }) {
        var latest = "{\"version\":\"9.0.0\",\"sha256\":\"" + Hex('a') + "\",\"signature\":" + signature + "}";
        Assert.Throws<InvalidDataException>(() => WebsiteUpdate.Check(Program.Version, (url, limit) => {
          asked.Add(url);
          return Encoding.UTF8.GetBytes(latest);
        }));
      }
      // Only latest.json is requested on each run, so nothing more is fetched once the record is
      // refused.
      Assert.Equal(new[] { "https://elvaria.com/downloads/windows/latest.json", "https://elvaria.com/downloads/windows/latest.json" }, asked);
    }

    [Fact]
    public void APendingSignInExpiresRefusesAClockGoneBackAndOutlivesAMismatch() {
      var flow = new OAuthReturn();
      Assert.True(flow.Begin(Launch, Start, 1000));
      // Consuming at exactly Begin plus TtlMs counts as expired.
      Assert.Null(flow.Consume(Callback(Hex('a')), Start, 1000 + OAuthReturn.TtlMs));
      // The expired flow has been discarded, so a later valid time still returns null.
      Assert.Null(flow.Consume(Callback(Hex('a')), Start, 1001));
      flow.Begin(Launch, Start, 1000);
      // A time before Begin is refused and, as the next line shows, also clears the flow.
      Assert.Null(flow.Consume(Callback(Hex('a')), Start, 999));
      Assert.Null(flow.Consume(Callback(Hex('a')), Start, 1001));
      flow.Begin(Launch, Start, 1000);
      // A wrong flow id or a different current page returns null but keeps the flow pending, so
      // the correct return at 1002 still succeeds.
      Assert.Null(flow.Consume(Callback(Hex('b')), Start, 1001));
      Assert.Null(flow.Consume(Callback(Hex('a')), "https://play.elvaria.com/other", 1001));
      Assert.NotNull(flow.Consume(Callback(Hex('a')), Start, 1002));
      // A callback 256 characters longer is not recognized as a callback at all.
      Assert.False(OAuthReturn.IsCallback(Callback(Hex('a')) + new string('0', 256)));
    }

    [Fact]
    public void OnlyTheDefaultPortNoUserInfoAndTheExactHostsAreThePlayers() {
      Assert.False(NavigationPolicy.IsInternal("https://play.elvaria.com:8443/"));
      Assert.False(NavigationPolicy.IsInternal("https://player@play.elvaria.com/"));
      Assert.False(NavigationPolicy.IsInternal("https://play.elvaria.com.example.com/"));
      Assert.False(NavigationPolicy.IsPlay("https://pl\u0430y.elvaria.com/"));
      Assert.False(NavigationPolicy.IsInternal("http://play.elvaria.com/"));
    }
  }
}
