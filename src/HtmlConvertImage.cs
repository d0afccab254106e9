/*
 * Renders a web page to PNG files through an embedded WebBrowser ActiveX control. ConvertImage
 * creates the control, navigates to the URL and pumps Windows messages until the DocumentComplete
 * handler sets documentCompleted and the document has a body. CaptureImage then resizes the
 * browser to the body's scroll size and asks its window to paint into a bitmap. The image is saved
 * whole or cut into fixed-height pages, and each output is stamped with MarkStr when that text is
 * not blank. Each ConvertImage call disposes the control when it finishes.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AxSHDocVw;
using SHDocVw;
using mshtml;

namespace CydeZo
{
	public class HtmlConvertImage : System.Windows.Forms.UserControl
	{
        [DllImport("Gdi32.dll", EntryPoint = "SelectObject")]
        public static extern IntPtr SelectObject(IntPtr mHdc, IntPtr mHGdiObj);

        [DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr mHObject);

        [DllImport("Gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        public static extern IntPtr CreateCompatibleDC(IntPtr mHdc);

        [DllImport("Gdi32.dll", EntryPoint = "DeleteDC")]
        public static extern bool DeleteDC(IntPtr mHdc);

        [DllImport("User32.dll", EntryPoint = "PrintWindow")]
        public static extern bool PrintWindow(IntPtr mHwnd, IntPtr mHdcBlt, uint mFlags);

        /// <summary>
        /// CaptureImage uses this to ask the browser window to paint itself into a device context
        /// passed as wParam.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr mHWnd, uint mMessage, uint mWParam, uint mLParam);        
        
		/// <summary>
		/// Only OnDocumentComplete sets this, and the Create methods spin on it after navigating.
		/// </summary>
		private	bool documentCompleted = false;

        private AxSHDocVw.AxWebBrowser _IEControl;
        private	System.ComponentModel.Container components = null;
        /// <summary>
        /// Empty or whitespace-only text turns the watermark off in AddCopyRight.
        /// </summary>
        private string markStr = string.Empty;

		public HtmlConvertImage()
		{
			InitializeComponent();
		}

  		/// <summary>
  		/// Sets up the browser at 680x535 with its ActiveX state read from resources and wires its
  		/// two event handlers; CaptureImage later resizes it to fit the page.
  		/// </summary>
  		private void InitializeComponent()
		{
			ResourceManager resources = new ResourceManager(typeof(HtmlConvertImage));
			this._IEControl = new AxSHDocVw.AxWebBrowser();
			((System.ComponentModel.ISupportInitialize)(this._IEControl)).BeginInit();
			this.SuspendLayout();
			// 
			// _IEControl
			// 
			this._IEControl.Enabled = true;
			this._IEControl.Location = new System.Drawing.Point(0, 0);
			this._IEControl.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("bcb4e02df2260b99.OcxState")));
			this._IEControl.Size = new System.Drawing.Size(680, 535);
			this._IEControl.TabIndex = 7;
			this._IEControl.DocumentComplete += new AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler(this.OnDocumentComplete);
			this._IEControl.NewWindow2 += new AxSHDocVw.DWebBrowserEvents2_NewWindow2EventHandler(this._IEControl_NewWindow2);
			// 
			// HtmlConvertImage
			// 
			this.Controls.Add(this._IEControl);
			this.Name = "HtmlConvertImage";
			this.Size = new System.Drawing.Size(292, 266);
			((System.ComponentModel.ISupportInitialize)(this._IEControl)).EndInit();
			this.ResumeLayout(false);
		}

        public string MarkStr
        {
            get { return this.markStr; }
            set { this.markStr = value; }
        }

        /// <summary>
        /// Returns the saved page file paths, or null when no capture is available.
        /// </summary>
        public string[] ConvertImage(string mUrl, int mPageLength, string mOutputDir, string mOutputFile)
        {
            // CreateControl requests handle creation, and CreateFiles then pumps messages until
            // the browser reports Created before it navigates.
            this.CreateControl();
            var result = this.CreateFiles(mUrl, mPageLength, mOutputDir, mOutputFile);
            this.Dispose();

            return result;
        }

        public string ConvertImage(string mUrl, string mOutputDir, string mOutputFile)
        {
            this.CreateControl();
            var result = this.CreateFile(mUrl, mOutputDir, mOutputFile);
            this.Dispose();

            return result;
        }

        /// <summary>
        /// mPageLength must be positive, because it is both the divisor for the page count and the
        /// height of every page bitmap.
        /// </summary>
        private string[] CreateFiles(string mUrl, int mPageLength, string mOutputDir, string mOutputFile)
        {
            while (!this._IEControl.Created)
            {
                Application.DoEvents();
            }

            object flags = 0;
            object targetFrameName = string.Empty;
            object postData = string.Empty;
            object headers = string.Empty;

            this._IEControl.Navigate(mUrl, ref flags, ref targetFrameName, ref postData, ref headers);

            // DoEvents lets the ActiveX control process its messages and raise DocumentComplete on
            // this thread.
            while (!this.documentCompleted)
            {
                Application.DoEvents();
            }

            // The body can still be null just after completion, so polling continues until the
            // element exists.
            while (this.GetHtmlBody() == null)
            {
                Application.DoEvents();
            }

            Bitmap source = this.CaptureImage();
            if (source != null)
            {
                Bitmap page = new System.Drawing.Bitmap(source.Width, mPageLength);
                Graphics g = System.Drawing.Graphics.FromImage(page);

                // Rounds the page count up: a 2500-pixel capture with 1000-pixel pages gives 2,
                // then 2000 < 2500 raises it to 3.
                int countPage = source.Height / mPageLength;
                if ((countPage * mPageLength) < source.Height)
                {
                    countPage++;
                }

                string[] result = new string[countPage];

                // One page bitmap and one Graphics are reused, so Clear resets each page to white,
                // and the last page's area past the source stays white.
                for (int i = 0; i < result.GetLength(0); i++)
                {
                    g.Clear(System.Drawing.Color.White);
                    // Copies the band starting at row i * mPageLength into the page, drawn 2
                    // pixels up and left.
                    g.DrawImage(source, new Rectangle(-2, -2, page.Width, mPageLength), new Rectangle(0, i * mPageLength, page.Width, mPageLength), System.Drawing.GraphicsUnit.Pixel);

                    this.AddCopyRight(ref page);

                    // Plain concatenation, so mOutputDir needs its trailing separator: "out/" and
                    // "shot" give "out/shot0.png" for the first page.
                    result[i] = mOutputDir + mOutputFile + i + ".png";

                    page.Save(result[i], ImageFormat.Png);
                }

                source.Dispose();

                g.Dispose();
                page.Dispose();

                return result;
            }

            return null;
        }

        private string CreateFile(string mUrl, string mOutputDir, string mOutputFile)
        {
            while (!this._IEControl.Created)
            {
                Application.DoEvents();
            }

            object flags = 0;
            object targetFrameName = string.Empty;
            object postData = string.Empty;
            object headers = string.Empty;

            this._IEControl.Navigate(mUrl, ref flags, ref targetFrameName, ref postData, ref headers);

            while (!this.documentCompleted)
            {
                Application.DoEvents();
            }

            while (this.GetHtmlBody() == null)
            {
                Application.DoEvents();
            }

            Bitmap source = this.CaptureImage();
            if (source != null)
            {
                Bitmap image = new System.Drawing.Bitmap(source.Width, source.Height);
                Graphics g = System.Drawing.Graphics.FromImage(image);

                g.Clear(System.Drawing.Color.White);
                g.DrawImage(source, new Rectangle(-2, -2, image.Width, image.Height));

                this.AddCopyRight(ref image);

                string result = mOutputDir + mOutputFile + ".png";

                image.Save(result, ImageFormat.Png);

                source.Dispose();

                g.Dispose();
                image.Dispose();

                return result;
            }

            // An empty string, not null, is the no-capture result of the single-file path.
            return string.Empty;
        }

        /// <summary>
        /// Builds a black-on-white mask of MarkStr and, for each mask pixel that is exactly black,
        /// repaints the matching output pixel with a darker copy of its own colour. Antialiased
        /// edge pixels that are not pure black are left alone.
        /// </summary>
        private void AddCopyRight(ref Bitmap mOutputImage)
        {
            if (this.markStr.Trim() == string.Empty)
            {
                return;
            }

            int fontSize = 250;

            int width = mOutputImage.Width;
            int height = mOutputImage.Height;
            Bitmap markImage = new Bitmap(width, height);
            // Colours are read from this copy because the drawing below also writes to the next
            // row, which would otherwise change pixels before they are read.
            Bitmap originalImage = new Bitmap(mOutputImage);
            Graphics markGraphics = Graphics.FromImage(markImage);
            Graphics outputGraphics = Graphics.FromImage(mOutputImage);
            bool done = false;
            markGraphics.Clear(Color.White);
            // Shrinks the font one point at a time from 250 until the text fits strictly inside
            // the image, then draws it at x 1, a third of the way down.
            while (!done)
            {
                Font font = new Font("Verdana", fontSize, System.Drawing.FontStyle.Italic);
                SizeF size = markGraphics.MeasureString(MarkStr, font);

                if (size.Width < markImage.Width && size.Height < markImage.Height)
                {
                    done = true;
                    markGraphics.DrawString(MarkStr, font, Brushes.Black, 1, height / 3);
                }
                else
                {
                    fontSize--;
                }

                font.Dispose();
            }

            for (int x = 1; x < markImage.Width; x++)
            {
                for (int y = 1; y < markImage.Height; y++)
                {
                    if (markImage.GetPixel(x, y).ToArgb() == Color.Black.ToArgb())
                    {
                        int alpha = originalImage.GetPixel(x, y).A;
                        int lightRed = originalImage.GetPixel(x, y).R;
                        int lightGreen = originalImage.GetPixel(x, y).G;
                        int lightBlue = originalImage.GetPixel(x, y).B;
                        int darkRed = lightRed;
                        int darkGreen = lightGreen;
                        int darkBlue = lightBlue;
                        // Each channel drops by 10 only when the result stays above zero: 250
                        // becomes 240, but 5 stays 5.
                        int shade = 10;

                        if ((lightBlue + shade) < 255)
                        {
                            lightBlue = lightBlue + shade;
                        }
                        if ((lightGreen + shade) < 255)
                        {
                            lightGreen = lightGreen + shade;
                        }
                        if ((lightRed + shade) < 255)
                        {
                            lightRed = lightRed + shade;
                        }
                        if ((darkRed - shade) > 0)
                        {
                            darkRed = darkRed - shade;
                        }
                        if ((darkGreen - shade) > 0)
                        {
                            darkGreen = darkGreen - shade;
                        }
                        if ((darkBlue - shade) > 0)
                        {
                            darkBlue = darkBlue - shade;
                        }

                        // A black dot is placed one row below the pixel, then the darkened 1x1
                        // ellipse covers the pixel itself.
                        outputGraphics.DrawEllipse(Pens.Black, x, y + 1, 0, 0);
                        using (Pen pen = new Pen(Color.FromArgb(alpha, darkRed, darkGreen, darkBlue)))
                        {
                            outputGraphics.DrawEllipse(pen, x, y, 1, 1);
                        }
                    }
                }
            }

            outputGraphics.Save();

            outputGraphics.Dispose();
            markGraphics.Dispose();
            originalImage.Dispose();
            markImage.Dispose();
        }		
				
		/// <summary>
		/// pDisp is compared with the top-level browser object so that completions of frames inside
		/// the page do not set the flag.
		/// </summary>
		private void OnDocumentComplete(object sender, AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEvent e)
		{
			if (e.pDisp == this._IEControl.GetOcx())
			{
				this.documentCompleted = true;
			}
		}

		protected override void Dispose(bool mDisposing)
		{
			if (mDisposing && null != this.components)
			{
				this.components.Dispose();
			}
			base.Dispose(mDisposing);
		}

        /// <summary>
        /// The body comes back null while the document is not yet parsed, and the Create methods
        /// poll on that.
        /// </summary>
        private mshtml.IHTMLElement2 GetHtmlBody()
        {
            SHDocVw.IWebBrowser2 browser = (SHDocVw.IWebBrowser2)this._IEControl.GetOcx();

            mshtml.IHTMLDocument2 document = (mshtml.IHTMLDocument2)browser.Document;
            mshtml.IHTMLElement2 body = (mshtml.IHTMLElement2)document.body;

            return body;
        }

        private Bitmap CaptureImage()
        {
            try 
            {
                IHTMLElement2 body = this.GetHtmlBody();

                int width = body.scrollWidth;
                int height = body.scrollHeight;

                // The browser is made 30 pixels larger than the content in each direction so the
                // whole scrolled body falls inside the window it paints.
                if ((this._IEControl.Height != height + 30) || (this._IEControl.Width != width + 30))
                {
                    this._IEControl.Height = height + 30;
                    this._IEControl.Width = width + 30;
                }

                Bitmap bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                Graphics g = System.Drawing.Graphics.FromImage(bitmap);
                IntPtr hdc = g.GetHdc();
                // A GDI bitmap made from the managed bitmap is selected into the Graphics' device
                // context so the browser's painting lands in it.
                IntPtr hBitmap = bitmap.GetHbitmap();
                
                IntPtr hOldBitmap = SelectObject(hdc, hBitmap);
                SendMessage(_IEControl.Handle, 0x317, (uint)hdc, 0x3e);
                // The result is built from the GDI handle before the old bitmap is reselected and
                // the handle is deleted, because GDI objects should not be deleted while selected.
                Bitmap result = System.Drawing.Image.FromHbitmap(hBitmap);

                SelectObject(hdc, hOldBitmap);
                DeleteObject(hBitmap);
                g.ReleaseHdc(hdc);

                g.Dispose();
                bitmap.Dispose();

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception:" + ex.Message + "\n\n");
                Console.WriteLine("Source:" + ex.Source + "\n\n");
                Console.WriteLine("StackTrace:" + ex.StackTrace + "\n\n");

                throw;
            }
        }

        /// <summary>
        /// New-window requests are cancelled while the page is still loading; once it is complete,
        /// they proceed by default.
        /// </summary>
        private void _IEControl_NewWindow2(object sender, AxSHDocVw.DWebBrowserEvents2_NewWindow2Event e)
        {
            if (this._IEControl.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE)
            {
                e.ppDisp = null;
                e.cancel = true;
            }
        }
    }
}
