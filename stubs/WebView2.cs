// Stand-in for the WebView2 renderer, which needs Windows and Edge: a label showing the address it is sent to.
using System;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Label
    {
        Uri source;
        public Uri Source { get { return source; } set { source = value; Text = value.ToString(); } }
    }
}
