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

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr mHWnd, uint mMessage, uint mWParam, uint mLParam);        
        
		private	bool documentCompleted = false;

        private AxSHDocVw.AxWebBrowser _IEControl;
        private	System.ComponentModel.Container components = null;
        private string markStr = string.Empty;

		public HtmlConvertImage()
		{
			InitializeComponent();
		}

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

        public string[] ConvertImage(string mUrl, int mPageLength, string mOutputDir, string mOutputFile)
        {
            this.CreateControl();
            var r = this.CreateFiles(mUrl, mPageLength, mOutputDir, mOutputFile);
            this.Dispose();

            return r;
        }

        public string ConvertImage(string mUrl, string mOutputDir, string mOutputFile)
        {
            this.CreateControl();
            var r = this.CreateFile(mUrl, mOutputDir, mOutputFile);
            this.Dispose();

            return r;
        }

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
                Bitmap tmp = new System.Drawing.Bitmap(source.Width, mPageLength);
                Graphics g = System.Drawing.Graphics.FromImage(tmp);

                int countPage = (int)Math.Floor((double)(source.Height / mPageLength));
                if ((countPage * mPageLength) < source.Height)
                {
                    countPage++;
                }

                string[] result = new string[countPage];

                for (int i = 0; i < result.GetLength(0); i++)
                {
                    g.Clear(System.Drawing.Color.White);
                    g.DrawImage(source, new Rectangle(-2, -2, tmp.Width, mPageLength), new Rectangle(0, i * mPageLength, tmp.Width, mPageLength), System.Drawing.GraphicsUnit.Pixel);

                    this.AddCopyRight(ref tmp);

                    result[i] = mOutputDir + mOutputFile + i + ".png";

                    tmp.Save(result[i], ImageFormat.Png);
                }

                source.Dispose();

                g.Dispose();
                tmp.Dispose();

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
                Bitmap tmp = new System.Drawing.Bitmap(source.Width, source.Height);
                Graphics g = System.Drawing.Graphics.FromImage(tmp);

                g.Clear(System.Drawing.Color.White);
                g.DrawImage(source, new Rectangle(-2, -2, tmp.Width, tmp.Height));

                this.AddCopyRight(ref tmp);

                string result = mOutputDir + mOutputFile + ".png";

                tmp.Save(result, ImageFormat.Png);

                source.Dispose();

                g.Dispose();
                tmp.Dispose();

                return result;
            }

            return string.Empty;
        }

        private void AddCopyRight(ref Bitmap mOutputImage)
        {
            if (this.markStr.Trim() == string.Empty)
            {
                return;
            }

            int w = 250;

            int w1 = mOutputImage.Width;
            int h1 = mOutputImage.Height;
            Bitmap tmp = new Bitmap(w1, h1);
            Bitmap tmpOut = new Bitmap(mOutputImage);
            Graphics g = Graphics.FromImage(tmp);
            Graphics g1 = Graphics.FromImage(mOutputImage);
            bool done = false;
            g.Clear(Color.White);
            while (!done)
            {
                Font font = new Font("Verdana", w, System.Drawing.FontStyle.Italic);
                SizeF size = new SizeF(w1, h1);
                size = g.MeasureString(MarkStr, font);

                if (size.Width < tmp.Width && size.Height < tmp.Height)
                {
                    done = true;
                    g.DrawString(MarkStr, font, Brushes.Black, 1, System.Convert.ToInt32(h1.ToString()) / 3);
                }
                else
                {
                    w--;
                }

                font.Dispose();
            }

            for (int x = 1; x < tmp.Width; x++)
            {
                for (int y = 1; y < tmp.Height; y++)
                {
                    if (tmp.GetPixel(x, y).ToArgb() == Color.Black.ToArgb())
                    {
                        int alpha = tmpOut.GetPixel(x, y).A;
                        int r = tmpOut.GetPixel(x, y).R;
                        int gg = tmpOut.GetPixel(x, y).G;
                        int bb = tmpOut.GetPixel(x, y).B;
                        int r1 = r;
                        int g2 = gg;
                        int b2 = bb;
                        int aa = 10;

                        if ((bb + aa) < 255)
                        {
                            bb = bb + aa;
                        }
                        if ((gg + aa) < 255)
                        {
                            gg = gg + aa;
                        }
                        if ((r + aa) < 255)
                        {
                            r = r + aa;
                        }
                        if ((r1 - aa) > 0)
                        {
                            r1 = r1 - aa;
                        }
                        if ((g2 - aa) > 0)
                        {
                            g2 = g2 - aa;
                        }
                        if ((b2 - aa) > 0)
                        {
                            b2 = b2 - aa;
                        }

                        g1.DrawEllipse(Pens.Black, x, y + 1, 0, 0);
                        using (Pen pen = new Pen(Color.FromArgb(alpha, r1, g2, b2)))
                        {
                            g1.DrawEllipse(pen, x, y, 1, 1);
                        }
                    }
                }
            }

            g1.Save();

            g1.Dispose();
            g.Dispose();
            tmpOut.Dispose();
            tmp.Dispose();
        }		
				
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

                if ((this._IEControl.Height != height + 30) || (this._IEControl.Width != width + 30))
                {
                    this._IEControl.Height = height + 30;
                    this._IEControl.Width = width + 30;
                }

                Bitmap bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                Graphics g = System.Drawing.Graphics.FromImage((System.Drawing.Image)bitmap);
                IntPtr hdc = g.GetHdc();
                IntPtr hBitmap = bitmap.GetHbitmap();
                
                IntPtr hOldBitmap = SelectObject(hdc, hBitmap);
                SendMessage(_IEControl.Handle, 0x317, (uint)(int)hdc, 0x3e);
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
