/*
 * Keeps a bounded number of textures for one window, reusing a texture by file path and evicting
 * the oldest when full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelriTia;

namespace Elvetor.DisplayReader
{
	internal class ScreenBitmapCache
	{
		public Window Window { get; }

		private List<Texture> bitmaps = new List<Texture>();
		private int maximumInMemoryReportPages;

		public ScreenBitmapCache(Window window, int maximumInMemoryReportPages)
		{
			this.Window = window;
			this.maximumInMemoryReportPages = maximumInMemoryReportPages;
		}

		public Texture GetBitmap(FileInfo filepath)
		{
			// Paths match ignoring case; a disposed entry is dropped and loaded again.
			var bitmap = bitmaps.FirstOrDefault(b => String.Equals(b.Filepath, filepath.FullName, StringComparison.OrdinalIgnoreCase));
			if (bitmap != null)
			{
				if (!bitmap.IsDisposed)
					return bitmap;

				bitmaps.Remove(bitmap);
				bitmap = null;
			}

			// Eviction is first in, first out: with a limit of 10 and 10 held, the earliest added
			// texture is removed from the window and disposed.
			if (bitmaps.Count + 1 > maximumInMemoryReportPages)
			{
				var deleteTexture = bitmaps[0];
				bitmaps.Remove(deleteTexture);

				if (Window.Elements.Contains(deleteTexture))
					Window.Elements.Remove(deleteTexture);

				deleteTexture.Dispose();
			}

			var result = new Texture(Window, filepath.FullName);
			bitmaps.Add(result);
			return result;
		}
	}
}
