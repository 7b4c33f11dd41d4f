// Stand-in for Internet Explorer's WebBrowser control, which has no engine under Mono: loads a
// page with a plain HTTP GET, hands it over when the creating thread pumps messages, and prints
// its text on the default printer.
using System.Drawing;
using System.Drawing.Printing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Windows.Forms
{
    public class WebBrowser : Control
    {
        private int navigation;

        public WebBrowser()
        {
            // Internet Explorer's installation creates its page-setup key.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\PageSetup").Close();
            CreateControl();
        }

        public Uri Url { get; set; }

        public WebBrowserReadyState ReadyState { get; private set; }

        public string DocumentText { get; private set; } = string.Empty;

        /// <summary>
        /// A newer Navigate makes the result of an older one count for nothing. A load that fails
        /// leaves ReadyState at Loading.
        /// </summary>
        public void Navigate(Uri uri)
        {
            int current = ++navigation;
            ReadyState = WebBrowserReadyState.Loading;
            new Thread(() =>
            {
                string text = string.Empty;
                if (uri.OriginalString != "about:blank")
                {
                    try
                    {
                        WebClient client = new WebClient();
                        client.Encoding = Encoding.UTF8;
                        text = client.DownloadString(new Uri(uri.OriginalString));
                    }
                    catch (WebException)
                    {
                        return;
                    }
                }
                BeginInvoke((MethodInvoker)delegate
                {
                    if (current != navigation) return;
                    DocumentText = text;
                    ReadyState = WebBrowserReadyState.Complete;
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Prints the page's text without the markup, as a browser shows it, on one page.
        /// </summary>
        public void Print()
        {
            string text = WebUtility.HtmlDecode(Regex.Replace(DocumentText, "<!--.*?-->|<[^>]*>", "", RegexOptions.Singleline));
            // Mono reads the default printer again only when the printers are listed.
            PrinterSettings.StringCollection printers = PrinterSettings.InstalledPrinters;
            PrintDocument document = new PrintDocument();
            document.PrintPage += (sender, e) => e.Graphics.DrawString(text, Font, Brushes.Black, e.MarginBounds);
            document.Print();
        }
    }
}
