/*
 * xUnit tests that run HtmlConvertImage on HTML files written into a fresh temporary directory for
 * each test instance, which Dispose deletes with all its contents. The tests check the resulting
 * PNG files pixel by pixel through Rows.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CydeZo
{
    public class HtmlConvertImageTests : IDisposable
    {
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        private readonly string page;

        public HtmlConvertImageTests()
        {
            Directory.CreateDirectory(this.directory);
            // Thirty paragraphs make the image tall enough to cut into three parts and to hold
            // text in its last quarter.
            this.page = this.WritePage("page.html", string.Concat(Enumerable.Range(0, 30).Select(i => "<p>Line " + i + " of the page</p>\n")));
        }

        public void Dispose()
        {
            Directory.Delete(this.directory, true);
        }

        [Fact]
        public void ConvertImageWritesTheWholePage()
        {
            string file = new HtmlConvertImage().ConvertImage(this.page, this.directory, "whole");

            Assert.Equal(this.directory + "whole.png", file);
            int[][] rows = Rows(file);
            Assert.Contains(rows.First(), pixel => pixel == Color.White.ToArgb());
            // A dark pixel in the bottom quarter shows that text was drawn right down the image.
            Assert.Contains(rows.Skip(rows.Length * 3 / 4).SelectMany(row => row), pixel => Color.FromArgb(pixel).GetBrightness() < 0.5f);

            Process process = Process.GetCurrentProcess();
            long memory = process.PrivateMemorySize64;
            for (int i = 0; i < 20; i++)
            {
                new HtmlConvertImage().ConvertImage(this.page, this.directory, "again");
            }
            process.Refresh();
            // Growth after twenty more conversions must stay below ten images' worth of 32-bit
            // pixels: a 300 by 600 image allows 7,200,000 bytes.
            Assert.True(process.PrivateMemorySize64 - memory < 10 * rows.Length * rows[0].Length * 4, "the captured bitmaps are not freed");
        }

        [Fact]
        public void ConvertImageCutsThePageIntoPagesOfTheGivenLength()
        {
            int[][] whole = Rows(new HtmlConvertImage().ConvertImage(this.page, this.directory, "whole"));
            // With 400 rows, length is 134, and the content splits into 134, 134 and 132 rows,
            // giving three files.
            int length = whole.Length / 3 + 1;

            string[] files = new HtmlConvertImage().ConvertImage(this.page, length, this.directory, "part");

            Assert.Equal(new[] { 0, 1, 2 }.Select(i => this.directory + "part" + i + ".png"), files);
            for (int i = 0; i < files.Length; i++)
            {
                int[][] part = Rows(files[i]);
                // The last two rows of each part go unchecked. For the last part of 400 rows,
                // shown is min(134, 132) - 2 = 130.
                int shown = Math.Min(length, whole.Length - i * length) - 2;
                // Every part, including the last, must have the full length.
                Assert.Equal(length, part.Length);
                Assert.Equal(whole.Skip(i * length).Take(shown), part.Take(shown));
            }
            Assert.Single(new HtmlConvertImage().ConvertImage(this.page, whole.Length, this.directory, "one"));
            // A length equal to the image height gives one file, and one row fewer gives two.
            Assert.Equal(2, new HtmlConvertImage().ConvertImage(this.page, whole.Length - 1, this.directory, "two").Length);
        }

        [Fact]
        public void MarkStrStampsAWatermarkUnlessBlank()
        {
            int[][] plain = Rows(new HtmlConvertImage().ConvertImage(this.page, this.directory, "plain"));

            Assert.NotEqual(plain, Rows(new HtmlConvertImage { MarkStr = "Mark" }.ConvertImage(this.page, this.directory, "mark")));
            Assert.Equal(plain, Rows(new HtmlConvertImage { MarkStr = "   " }.ConvertImage(this.page, this.directory, "blank")));
        }

        [Fact]
        public void PopUpsOpenedWhileThePageLoadsAreCancelled()
        {
            string popUp = this.WritePage("popup.html", "<p>Pop-up</p><script>window.open('page.html');</script>");

            Assert.True(File.Exists(new HtmlConvertImage().ConvertImage(popUp, this.directory, "popup")));
            // No form may stay open after a page that calls window.open is converted.
            Assert.Empty(Application.OpenForms);
        }

        private string WritePage(string mName, string mBody)
        {
            string path = this.directory + mName;
            File.WriteAllText(path, "<html><body>\n" + mBody + "</body></html>");
            return path;
        }

        private static int[][] Rows(string mFile)
        {
            using (Bitmap image = new Bitmap(mFile))
            {
                // Pixels are copied out before the Bitmap is disposed, which also releases its
                // lock on the file. Length is the height and each row's Length is the width.
                return Enumerable.Range(0, image.Height).Select(y => Enumerable.Range(0, image.Width).Select(x => image.GetPixel(x, y).ToArgb()).ToArray()).ToArray();
            }
        }
    }
}
