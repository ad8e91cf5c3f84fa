/*
 * Builds one line of text from BelriTia's live counters and the last frame time, and draws it. The
 * constructor refreshes once so the text is ready for the first frame. After that, Update rebuilds
 * the text only once a second has passed since the last Refresh. Dispose frees the text and then
 * the font, and returns at once on a second call; after it, Update stops refreshing and Render
 * draws nothing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using BelriTia;
using log4net;
using Font = BelriTia.Font;

namespace Elvetor.DisplayReader
{
	/// <summary>
	/// Shows BelriTia's live font and surface counts and the frame time at the top left, refreshed
	/// at most once a second.
	/// </summary>
	internal class DiagnosticsInfoPanel : IElement, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(DiagnosticsInfoPanel));

		private Font font;
		private Text text;
		private readonly Stopwatch refreshStopwatch = new();

		private bool isDisposed;

		public bool IsDisposed => isDisposed;

		public DiagnosticsInfoPanel(Window window)
		{
			font = new Font(Path.Combine(Utils.ApplicationPath, "Fonts", "Vera.ttf"), 15);
			text = new Text(window, font, Color.White);

			Refresh();
		}

		private void Refresh()
		{
			refreshStopwatch.Restart();

			text.Value = $"Fonts: {Utils.FontCount}  Surfaces: {Utils.SurfaceCount}  Frame time: {Utils.DeltaTime.TotalMilliseconds:0.0} ms";
			// The rectangle takes the size that the text measures after Value is set, so it has to
			// come after that assignment.
			text.TargetRectangle = new Rectangle(25, 25, text.Width, text.Height);

			if (log.IsDebugEnabled) log.Debug("Diagnostics info [" + text.Value + "]");
		}

		public void Dispose()
		{
			if (isDisposed)
				return;

			text?.Dispose();
			text = null;

			font?.Dispose();
			font = null;

			isDisposed = true;
		}

		public void Update()
		{
			if (!isDisposed && refreshStopwatch.Elapsed.TotalSeconds >= 1)
				Refresh();
		}

		public void Render()
		{
			text?.Render();
		}
	}
}
