// Stand-in for the AxSHDocVw interop of Internet Explorer's WebBrowser ActiveX control, a browser that is not rebuilt here.
// It loads a page's text and shows it without tags (script, style and title left out), line by line, raises NewWindow2 for each window.open( in the page,
// and answers WM_PRINT by painting that text into the bitmap selected into the DC it is given.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using mshtml;
using SHDocVw;

namespace AxSHDocVw
{
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object sender, DWebBrowserEvents2_DocumentCompleteEvent e);

    public delegate void DWebBrowserEvents2_NewWindow2EventHandler(object sender, DWebBrowserEvents2_NewWindow2Event e);

    public class DWebBrowserEvents2_DocumentCompleteEvent
    {
        public object pDisp;
    }

    public class DWebBrowserEvents2_NewWindow2Event
    {
        public object ppDisp;
        public bool cancel;
    }

    public class AxWebBrowser : Control, ISupportInitialize, IWebBrowser2
    {
        private const int PageMargin = 8;

        private delegate int WindowProcedure(IntPtr mWindow, uint mMessage, uint mWParam, uint mLParam);

        [DllImport("User32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr(IntPtr mWindow, int mIndex, WindowProcedure mProcedure);

        [DllImport("Gdi32.dll", EntryPoint = "GetCurrentObject")]
        private static extern IntPtr GetCurrentObject(IntPtr mHdc, uint mType);

        [DllImport("gdiplus", EntryPoint = "GdipGetImageGraphicsContext")]
        private static extern int GdipGetImageGraphicsContext(IntPtr mImage, out IntPtr mGraphics);

        [DllImport("gdiplus", EntryPoint = "GdipDeleteGraphics")]
        private static extern int GdipDeleteGraphics(IntPtr mGraphics);

        private WindowProcedure windowProcedure;
        private HtmlDocument document;

        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
        public event DWebBrowserEvents2_NewWindow2EventHandler NewWindow2;

        public AxHost.State OcxState { get; set; }

        public tagREADYSTATE ReadyState { get; private set; }

        public object Document
        {
            get { return this.document; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>
        /// Returns the wrapper itself, unlike the real AxWebBrowser, which returns the underlying
        /// ActiveX object.
        /// </summary>
        public object GetOcx()
        {
            return this;
        }

        /// <summary>
        /// Here Navigate loads and lays out the page on the calling thread, so ReadyState is
        /// already READYSTATE_COMPLETE and DocumentComplete has been raised when it returns. The
        /// real control loads asynchronously and raises DocumentComplete later from its message
        /// loop. The flags, target frame, post data and headers are ignored here.
        /// </summary>
        public void Navigate(string mUrl, ref object mFlags, ref object mTargetFrameName, ref object mPostData, ref object mHeaders)
        {
            this.ReadyState = tagREADYSTATE.READYSTATE_LOADING;

            string html;
            try
            {
                using (WebClient client = new WebClient())
                {
                    html = client.DownloadString(mUrl);
                }
            }
            catch (WebException ex)
            {
                html = ex.GetBaseException().Message;
            }

            for (int index = html.IndexOf("window.open("); index >= 0; index = html.IndexOf("window.open(", index + 1))
            {
                DWebBrowserEvents2_NewWindow2Event e = new DWebBrowserEvents2_NewWindow2Event();
                this.NewWindow2?.Invoke(this, e);
                if (!e.cancel)
                {
                    new Form().Show();
                }
            }

            html = Regex.Replace(html, @"<(script|style|title)\b.*?</\1\s*>|<[^>]*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string text = string.Join("\n", WebUtility.HtmlDecode(html).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
            Size size = TextRenderer.MeasureText(text, this.Font, Size.Empty, TextFormatFlags.NoPrefix);
            this.document = new HtmlDocument(text, size.Width + 2 * PageMargin, size.Height + 2 * PageMargin);

            this.ReadyState = tagREADYSTATE.READYSTATE_COMPLETE;
            this.DocumentComplete?.Invoke(this, new DWebBrowserEvents2_DocumentCompleteEvent { pDisp = this });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            this.windowProcedure = this.CallWndProc;
            SetWindowLongPtr(this.Handle, -4, this.windowProcedure);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            SetWindowLongPtr(this.Handle, -4, null);
            base.OnHandleDestroyed(e);
        }

        private int CallWndProc(IntPtr mWindow, uint mMessage, uint mWParam, uint mLParam)
        {
            Message message = Message.Create(mWindow, (int)mMessage, new IntPtr(mWParam), new IntPtr(mLParam));
            this.WndProc(ref message);
            return message.Result.ToInt32();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg != 0x317)
            {
                base.WndProc(ref m);
                return;
            }

            IntPtr graphics;
            GdipGetImageGraphicsContext(GetCurrentObject(m.WParam, 7), out graphics);
            using (Graphics g = Graphics.FromHdc(graphics))
            {
                g.Clear(Color.White);
                TextRenderer.DrawText(g, this.document.Text, this.Font, new Point(PageMargin, PageMargin), Color.Black, TextFormatFlags.NoPrefix);
            }
            GdipDeleteGraphics(graphics);
        }

        private class HtmlDocument : IHTMLDocument2, IHTMLElement, IHTMLElement2
        {
            public HtmlDocument(string mText, int mWidth, int mHeight)
            {
                this.Text = mText;
                this.scrollWidth = mWidth;
                this.scrollHeight = mHeight;
            }

            public string Text { get; private set; }

            public int scrollWidth { get; private set; }

            public int scrollHeight { get; private set; }

            /// <summary>
            /// The body is the document object itself, and its scroll size is the measured text
            /// plus margins, unlike MSHTML, where body is a separate element sized by page layout.
            /// </summary>
            public IHTMLElement body
            {
                get { return this; }
            }
        }
    }
}
