// Stand-in for Microsoft.Web.WebView2.Core, the API of the Edge WebView2 runtime, which is
// Windows-only. It has only the members that Desktop.cs uses: a navigation GETs the page with
// HttpWebRequest and hands its body to the WinForms stand-in, which shows it as plain text, and
// scripts run in Jint.
using Jint;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
  public sealed class CoreWebView2Environment {
    /// <summary>
    /// browserExecutableFolder is ignored and this never throws, whereas WebView2 fails with
    /// WebView2RuntimeNotFoundException when no runtime is installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  public sealed class WebView2RuntimeNotFoundException : Exception { }

  public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

  public sealed class CoreWebView2Cookie {
    internal CoreWebView2Cookie(string name, string value, string domain, string path) {
      Name = name; Value = value; Domain = domain; Path = path;
    }
    public string Name { get; }
    public string Value { get; }
    public string Domain { get; }
    public string Path { get; }
    public bool IsSecure { get; set; }
    public bool IsHttpOnly { get; set; }
    public CoreWebView2CookieSameSiteKind SameSite { get; set; }
  }

  public sealed class CoreWebView2CookieManager {
    private readonly List<CoreWebView2Cookie> cookies = new List<CoreWebView2Cookie>();

    public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) {
      return new CoreWebView2Cookie(name, value, domain, path);
    }

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie) {
      cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
      cookies.Add(cookie);
    }

    // The Cookie header for a request: the cookies whose domain is the host or a parent of it and
    // whose path holds the request's, Secure ones over https only.
    internal string Header(Uri url) {
      return string.Join("; ", cookies.Where(c => (!c.IsSecure || url.Scheme == Uri.UriSchemeHttps)
          && (url.Host == c.Domain.TrimStart('.') || url.Host.EndsWith("." + c.Domain.TrimStart('.')))
          && url.AbsolutePath.StartsWith(c.Path))
        .Select(c => c.Name + "=" + c.Value));
    }
  }

  /// <summary>
  /// These flags are only stored: nothing in this stub reads them, while WebView2 applies them to
  /// the page it hosts.
  /// </summary>
  public sealed class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
  }

  public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Cancel { get; set; }
  }

  public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode) {
      IsSuccess = isSuccess; HttpStatusCode = httpStatusCode;
    }
    public bool IsSuccess { get; }
    public int HttpStatusCode { get; }
  }

  public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }

  public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

  public sealed class CoreWebView2 {
    private readonly Control host;
    private readonly Func<double> zoom;
    private readonly Action<string> show;
    // Numbers the navigations, so that the result of one that a later one replaced is dropped.
    private int navigation;

    internal CoreWebView2(Control host, Func<double> zoom, Action<string> show) {
      this.host = host; this.zoom = zoom; this.show = show;
    }

    public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source { get; private set; } = "about:blank";
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67 // Desktop subscribes to these; the stand-in has no popups and no browser process.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

    private bool Cancelled(string uri) {
      var starting = new CoreWebView2NavigationStartingEventArgs(uri);
      NavigationStarting?.Invoke(this, starting);
      return starting.Cancel;
    }

    public void Navigate(string uri) {
      if (Cancelled(uri)) return;
      int id = ++navigation;
      Task.Run(() => {
        string url = uri, body = string.Empty;
        int status = 0;
        try {
          while (true) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Headers[HttpRequestHeader.Cookie] = CookieManager.Header(new Uri(url));
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException failed) when (failed.Response != null) { response = (HttpWebResponse)failed.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream())) {
              status = (int)response.StatusCode;
              body = reader.ReadToEnd();
              string location = response.Headers[HttpResponseHeader.Location];
              if (status < 300 || status >= 400 || location == null) break;
              // A redirect is a new navigation that NavigationStarting may cancel.
              string next = new Uri(new Uri(url), location).AbsoluteUri;
              if ((bool)host.Invoke(new Func<bool>(() => Cancelled(next)))) break;
              url = next;
            }
          }
        } catch (Exception failed) {
          url = uri; status = 0; body = failed.Message;
        }
        host.BeginInvoke(new Action(() => {
          if (id != navigation) return;
          Source = url;
          show(body);
          NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status >= 200 && status < 400, status));
        }));
      });
    }

    public void Reload() { Navigate(Source); }

    // The result comes back JSON-encoded, as WebView2 returns it.
    public Task<string> ExecuteScriptAsync(string javaScript) {
      // Each call runs synchronously in a fresh Jint engine that holds only innerWidth and
      // innerHeight, with no page, DOM or state kept between calls, whereas WebView2 runs the
      // script inside the loaded document.
      double factor = zoom();
      object result = new Engine()
        .SetValue("innerWidth", host.ClientSize.Width / factor)
        .SetValue("innerHeight", host.ClientSize.Height / factor)
        .Execute(javaScript).GetCompletionValue().ToObject();
      return Task.FromResult(new JavaScriptSerializer().Serialize(result));
    }
  }
}
