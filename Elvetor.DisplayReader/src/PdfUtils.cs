/*
 * Turns a PDF into one BMP per page, each sized to fit a given window. ConvertPdfToBitmaps first
 * deletes PNG and BMP files left in the Output folder by an earlier run for the same PDF. It then
 * runs the external pdftoppm tool to write one PNG per page and sorts those PNGs by page number.
 * Each page larger than the window is shrunk before it is saved as a numbered BMP. The returned
 * array lists the BMP files in page order and is empty when no PNG was produced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelriTia;
using log4net;
using System.Drawing.Imaging;


namespace Elvetor.DisplayReader
{
    static class PdfUtils
    {
        static readonly ILog log = LogManager.GetLogger(typeof(PdfUtils));

        /// <summary>
        /// The window's width and height only decide whether and how each page is scaled; pdftoppm
        /// is given up to fifteen minutes to finish.
        /// </summary>
        public async static Task<FileInfo[]> ConvertPdfToBitmaps(Window window, FileInfo pdfFilepath, string imagesOutputBaseFilepath)
        {
            // Base name used to match this PDF's page images; for example report.pdf gives report,
            // so report-1.png matches.
            var pdfName = pdfFilepath.Name.Replace(".pdf", "");
            var pngFilepaths = new List<FileInfo>();

            log.Debug("Deleting old png files");

            foreach (var file in new DirectoryInfo(Path.Combine(Utils.ApplicationPath, "Output")).EnumerateFiles())
            {
                // Only files named like <name>-….png count, so page images of other PDFs in the
                // same folder are left alone.
                if (file.Name.StartsWith(pdfName + "-") && file.Extension == ".png")
                {
                    pngFilepaths.Add(file);
                }
            }

            foreach (var file in pngFilepaths)
            {
                file.Delete();
                // The BMP with the same name as the PNG is removed too, because BMPs are named
                // <name>-<n>.bmp.
                var bitmapFile = new FileInfo(file.FullName.Replace(".png", ".bmp"));

                if (bitmapFile.Exists)
                {
                    bitmapFile.Delete();
                }
            }

            // The list is emptied so it can collect the freshly written PNGs.
            pngFilepaths.Clear();

            log.Debug("Calling pdftoppm");

            await LinuxUtils.RunTool("pdftoppm", "-png {0} {1}", new string[] { pdfFilepath.FullName, imagesOutputBaseFilepath }, TimeSpan.FromMinutes(15));

            if (log.IsDebugEnabled) log.Debug("Converting pngs to bmps");

            var bitmapFiles = new List<FileInfo>();

            foreach (var file in new DirectoryInfo(Path.Combine(Utils.ApplicationPath, "Output")).EnumerateFiles())
            {
                if (file.Name.StartsWith(pdfName + "-") && file.Extension == ".png")
                {
                    pngFilepaths.Add(file);
                }
            }

            if (pngFilepaths.Count == 0)
                return bitmapFiles.ToArray();

            // Sorts by the number after the last dash, so report-03.png gives 3. Page 10 then
            // follows page 9 rather than page 1, where a text sort would put it.
            pngFilepaths = pngFilepaths.OrderBy(filepath => Convert.ToInt32(filepath.Name.Replace(".png", "").Split('-').Last())).ToList();

            int bitmapNumber = 1;

            foreach (var pngFilepath in pngFilepaths)
            {
                // BMPs are numbered 1, 2, 3 and so on in sorted order, whatever numbering pdftoppm
                // used.
                var bitmapFilepath = new FileInfo(Path.Combine(Utils.ApplicationPath, "Output", string.Format("{0}-{1}.bmp", pdfName, bitmapNumber++)));

                bitmapFiles.Add(bitmapFilepath);

                using (var pngStream = File.OpenRead(pngFilepath.FullName))
                {
                    var tempBitmap = new System.Drawing.Bitmap(pngStream);

                    var pdfAspectRatio = (double)tempBitmap.Width / tempBitmap.Height;
                    var screenAspectRatio = (double)window.Width / window.Height;

                    // A page that is relatively wider than the window and also wider than it is
                    // scaled to the window's width. For example, a 4000x1000 page on a 1920x1080
                    // window becomes 1920x480.
                    if (pdfAspectRatio > screenAspectRatio && tempBitmap.Width > window.Width)
                    {
                        var width = window.Width;
                        var height = (int)(tempBitmap.Height * ((double)window.Width / tempBitmap.Width));

                        if (log.IsDebugEnabled) log.Debug($"Scaling bitmap to {width}x{height}");

                        var scaledBitmap = new System.Drawing.Bitmap(tempBitmap, new System.Drawing.Size(width, height));

                        // The original bitmap is released once the scaled copy exists, and the
                        // variable then refers to the copy.
                        tempBitmap.Dispose();

                        tempBitmap = scaledBitmap;
                    }
                    else if (tempBitmap.Height > window.Height)
                    {
                        // Otherwise a page taller than the window is scaled to its height. For
                        // example, 2480x3508 on 1920x1080 gives 2480*(1080/3508) = 763.5, which is
                        // truncated to 763, so the page becomes 763x1080. A page that already fits
                        // is saved unscaled.
                        var width = (int)(tempBitmap.Width * ((double)window.Height / tempBitmap.Height));
                        var height = window.Height;

                        if (log.IsDebugEnabled) log.Debug($"Scaling bitmap to {width}x{height}");

                        var scaledBitmap = new System.Drawing.Bitmap(tempBitmap, new System.Drawing.Size(width, height));

                        tempBitmap.Dispose();

                        tempBitmap = scaledBitmap;
                    }

                    tempBitmap.Save(bitmapFilepath.FullName, ImageFormat.Bmp);

                    tempBitmap.Dispose();

                    if (log.IsDebugEnabled) log.Debug("Image saved [" + bitmapFilepath.FullName + "]");
                }


            }

            return bitmapFiles.ToArray();
        }
    }
}
