/*
 * Command-line entry point that converts the page at URL into image files in OUTPUTDIR, stamps
 * MARK on them when given, and prints the path of each file written.
 */
using System;

namespace CydeZo
{
    public class Program
    {
        // example URL OUTPUTDIR OUTPUTFILE [MARK [PAGELENGTH]]
        [STAThread]
        public static void Main(string[] mArguments)
        {
            HtmlConvertImage converter = new HtmlConvertImage();
            if (mArguments.Length > 3)
            {
                converter.MarkStr = mArguments[3];
            }

            // With a PAGELENGTH, the page is cut into pieces of that many pixel rows, and one path
            // comes back per piece. Without one, the single path is wrapped in an array so both
            // cases print alike.
            string[] files = mArguments.Length > 4
                ? converter.ConvertImage(mArguments[0], int.Parse(mArguments[4]), mArguments[1], mArguments[2])
                : new string[] { converter.ConvertImage(mArguments[0], mArguments[1], mArguments[2]) };

            foreach (string file in files)
            {
                Console.WriteLine(file);
            }
        }
    }
}
