/*
 * Wraps one page file as a texture centred in the window. The texture comes from the shared
 * ScreenBitmapCache, and Show and Hide add it to or remove it from the window's elements.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BelriTia;
using log4net;

namespace Elvetor.DisplayReader
{
	internal class ScreenBitmap
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ScreenBitmap));

		private Window window;

		private ScreenBitmapCache bitmapCache;

		private Texture texture;

		public FileInfo Filepath { get; }

		public Texture Texture
		{
			get
			{
				// A texture disposed elsewhere, such as by cache eviction, reads as null, so the
				// next Show loads it again.
				if (texture != null && texture.IsDisposed)
					texture = null;

				return texture;
			}
		}

		public ScreenBitmap(ScreenBitmapCache bitmapCache, FileInfo filepath)
		{
			this.window = bitmapCache.Window;
			this.bitmapCache = bitmapCache;

			Filepath = filepath;
		}

		public void Load()
		{
			if (Texture != null)
				return;

			texture = bitmapCache.GetBitmap(Filepath);
			// Centred at native size: a 1000x600 surface in a 1920x1080 window lands at X 460, Y
			// 240.
			texture.TargetRectangle = new Rectangle
			{
				X = (int)((window.Width / 2d) - (Texture.SurfaceWidth / 2d)),
				Y = (int)((window.Height / 2d) - (Texture.SurfaceHeight / 2d)),
				Width = Texture.SurfaceWidth,
				Height = Texture.SurfaceHeight,
			};
		}

		public void Unload()
		{
			if (Texture == null)
				return;

			Hide();

			// The cache drops the disposed texture the next time this path is looked up.
			texture.Dispose();
			texture = null;
		}

		public void Show()
		{
			if (Texture == null)
				Load();

			if (!window.Elements.Contains(Texture))
				window.Elements.Insert(0, Texture);

			window.Invalidate();
		}

		public void Hide()
		{
			if (Texture == null)
				return;

			if (window.Elements.Contains(Texture))
				window.Elements.Remove(Texture);

			window.Invalidate();
		}
	}
}
