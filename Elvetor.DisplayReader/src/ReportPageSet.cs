/*
 * Shows a report's pages one at a time, cycling through one ScreenBitmap per file, all built on a
 * shared cache.
 */
using System;
using System.Linq;
using System.IO;
using log4net;

namespace Elvetor.DisplayReader
{
    class ReportPageSet : IDisposable
    {
        static readonly ILog log = LogManager.GetLogger(typeof(ReportPageSet));

        ScreenBitmap[] bitmaps;
        /// <summary>
        /// Index of the page to show on the next DisplayNextReportPage call. It wraps, so with
        /// three pages it goes 0, 1, 2, 0.
        /// </summary>
        int nextBitmapIndex = 0;

        public ReportPageSet(ScreenBitmapCache bitmapCache, FileInfo[] bitmapFilepaths)
        {
            bitmaps = bitmapFilepaths.Select(filepath => new ScreenBitmap(bitmapCache, filepath)).ToArray();
        }

        public void Dispose()
        {
            foreach (var bitmap in bitmaps)
                bitmap.Unload();

            // Once the array is cleared, later DisplayNextReportPage calls return without showing
            // anything.
            bitmaps = null;
        }

        public void HideReportPages()
        {
            foreach (var bitmap in bitmaps)
                bitmap.Hide();

            // Resetting the index makes the next display start again from the first page.
            nextBitmapIndex = 0;
        }

        public void DisplayNextReportPage()
        {
            if (bitmaps == null || bitmaps.Length == 0) return;
            if (nextBitmapIndex > (bitmaps.Length - 1)) nextBitmapIndex = 0;

            var currentBitmap = bitmaps[nextBitmapIndex];

            // All pages are hidden first, so the chosen page is the only one this call leaves
            // shown.
            foreach (var bitmap in bitmaps)
                bitmap.Hide();

            currentBitmap.Show();

            nextBitmapIndex += 1;
        }
    }
}
