// Stand-in for Microsoft.Web.WebView2.WinForms, the Windows Forms control of the Edge WebView2
// runtime, which is Windows-only. It has only the members that Desktop.cs uses and shows the page
// that the Core stand-in loaded as plain text, scaled by ZoomFactor.
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    private double zoomFactor = 1;
    private string page = string.Empty;

    public WebView2() {
      DoubleBuffered = true;
      ResizeRedraw = true;
      BackColor = Color.White;
      ForeColor = Color.Black;
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public double ZoomFactor {
      get { return zoomFactor; }
      set { zoomFactor = value; Invalidate(); }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null)
        CoreWebView2 = new CoreWebView2(this, () => zoomFactor, text => { page = text; Invalidate(); });
      return Task.CompletedTask;
    }

    public void Reload() { CoreWebView2?.Reload(); }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      using (var font = new Font(Font.FontFamily, (float)(Font.Size * zoomFactor)))
        TextRenderer.DrawText(e.Graphics, page, font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
    }
  }
}
