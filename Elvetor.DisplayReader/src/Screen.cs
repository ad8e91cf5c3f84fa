/*
 * Drives one display window. It fetches each configured report's output from the web API, writes
 * it out as bitmap files, and cycles through the reports and their pages on timers. Each call to
 * Update runs one tick: the first tick, or the first after a failed fetch, fetches every report,
 * and later ticks refetch single reports whose refresh stopwatch has passed their refreshMinutes.
 * Fetched page sets sit in an array indexed like ScreenInfo.reports and are stored through
 * Application.BeginInvoke. Overlay message boxes show the display name, the status and the
 * software version, and the refresh stopwatches pause while the application is disconnected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BelriTia;
using log4net;
using Elvetor.DisplayReader.Models;

namespace Elvetor.DisplayReader
{
	/// <summary>
	/// Owns its Window: Dispose disposes the window, the page sets and the display-name and
	/// diagnostics overlays, and unhooks the status handler.
	/// </summary>
	internal class Screen : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Screen));

		public Window Window { get; private set; }

		/// <summary>
		/// Per-report refresh timers; null while ScreenInfo has no report list, and the status
		/// handler then returns at once.
		/// </summary>
		private RefreshStopwatches refreshStopwatches;

		/// <summary>
		/// A single cache is shared by every ReportPageSet of this screen, so its page limit
		/// applies to all reports together.
		/// </summary>
		private ScreenBitmapCache bitmapCache;
		/// <summary>
		/// Positions match ScreenInfo.reports; an entry is null when that report's fetch failed or
		/// returned no files.
		/// </summary>
		private ReportPageSet[] reportPageSets;
		/// <summary>
		/// Position in reportPageSets of the report being shown; reset to 0 whenever a new array is
		/// stored.
		/// </summary>
		private int currentReportArrayIndex;

		private string displayName;
		private MessageBox displayNameMessageBox;

		private string status;
		private MessageBox statusMessageBox;

		private MessageBox versionMessageBox;

		private DiagnosticsInfoPanel diagnosticsInfoPanel;

		/// <summary>
		/// Kept so Dispose can unsubscribe this same delegate from Application.StatusUpdated.
		/// </summary>
		private Application.StatusUpdatedEventHandler statusUpdatedHandler;

		/// <summary>
		/// Set when any Update stage throws; once true, no further fetches or Window.Update calls
		/// happen, and nothing in this class clears it.
		/// </summary>
		private bool updateFailed;
		private bool isDisposed;

		private Models.Screen screenInfo;

		public Models.Screen ScreenInfo
		{
			get { return screenInfo; }
			set
			{
				// Count before the new value is assigned; it is null when there was no earlier
				// list, so the first list with reports always counts as a change.
				var reportCount = screenInfo?.reports?.Count;

				if (log.IsDebugEnabled) log.Debug(String.Format("Setting screen info [ReportCount:{0}]", screenInfo?.reports?.Count));
				screenInfo = value;

				if (screenInfo?.reports != null)
				{
					// One refresh stopwatch per report, indexed like screenInfo.reports, so Update
					// can look them up by array position. A configuration read again with as many
					// reports keeps them running; another count fetches every report again.
					if (screenInfo.reports.Count != reportCount)
					{
						refreshStopwatches = new RefreshStopwatches(screenInfo.reports.Count);
						refreshStopwatches.StartAll();
						refreshOnNextUpdate = true;
					}
				}
				else
				{
					// With no report list there is nothing to time; the status handler checks for
					// null.
					refreshStopwatches = null;
				}
			}
		}

		public Models.Report CurrentReport
		{
			// Returns null once the index runs past the list, e.g. a reload that shrinks reports
			// from 3 to 2 while index 2 is shown.
			get { return currentReportArrayIndex > screenInfo.reports.Count - 1 ? null : screenInfo.reports[currentReportArrayIndex]; }
		}

		public Color BackColour
		{
			get { return Window.BackColour; }
			set
			{
				Window.BackColour = value;
				Window.Invalidate();
			}
		}

		public string DisplayName
		{
			get { return displayName; }
			set
			{
				// Setting the same name again keeps the existing box and its timeout running.
				if (displayName == value) return;
				displayName = value;

				if (displayNameMessageBox != null)
				{
					displayNameMessageBox.Dispose();
					displayNameMessageBox = null;
				}

				displayNameMessageBox = new MessageBox(Window, value, Color.White, 72, MessageBox.BackgroundType.Solid, TimeSpan.FromSeconds(10), null, null, false);
				// The condition returns true only once some page set is non-null, that is after at
				// least one report fetched successfully.
				displayNameMessageBox.TimeoutCondition += () => ReportPageSets != null && ReportPageSets.Any(set => set != null);

				Window.Elements.Add(displayNameMessageBox);
				Window.Invalidate();
			}
		}

		private ReportPageSet[] ReportPageSets
		{
			get { return reportPageSets; }
			set
			{
				log.Debug("Setting report images");

				if (reportPageSets != null)
				{
					// The old sets are disposed before the replacement is stored, so their pages
					// do not outlive the swap.
					foreach (ReportPageSet reportImageSet in reportPageSets)
						reportImageSet?.Dispose();

					reportPageSets = null;
				}

				reportPageSets = value;
				// A new array restarts the sequence at the first report and restarts both advance
				// timers, so that report gets its full display time.
				currentReportArrayIndex = 0;
				if (reportPageSets.Any())
					reportPageSets.First()?.DisplayNextReportPage();
				reportAdvanceStopwatch.Restart();
				reportPageAdvanceStopwatch.Restart();

				Window.Invalidate();
			}
		}

		/// <summary>
		/// Time the current report has been shown; compared with CurrentReport.displaySeconds in
		/// Update.
		/// </summary>
		private Stopwatch reportAdvanceStopwatch = new Stopwatch();
		/// <summary>
		/// Time the current page has been shown; compared with CurrentReport.pageDisplaySeconds in
		/// Update.
		/// </summary>
		private Stopwatch reportPageAdvanceStopwatch = new Stopwatch();

		public Color StatusColour { get; set; }

		public string Status
		{
			get { return status; }
			set
			{
				status = value;

				if (statusMessageBox != null)
				{
					statusMessageBox.Dispose();
					statusMessageBox = null;

					Window.Invalidate();
				}

				// A null or empty status only removes the old box.
				if (String.IsNullOrEmpty(value))
					return;

				statusMessageBox = new MessageBox(Window, value, StatusColour, 50, MessageBox.BackgroundType.Solid, null, null, new Size(30, 30), false);
				// Placed 50 from the top and 50 from the right edge, using the box's own width.
				statusMessageBox.Location = new Point
				{
					X = Window.Width - statusMessageBox.Width - 50,
					Y = 50
				};
				Window.Elements.Add(statusMessageBox);

				Window.Invalidate();
			}
		}

		/// <summary>
		/// Starts true so the first Update fetches every report; fetch errors set it again so the
		/// whole set is fetched anew.
		/// </summary>
		private bool refreshOnNextUpdate = true;

		public bool IsValid
		{
			// False once the window is gone, e.g. after Dispose sets Window to null.
			get { return Window?.IsValid ?? false; }
		}

		public Screen(Window window)
		{
			Window = window;

			bool diagnosticsMode;
			// Diagnostics mode needs the setting to parse as true; a missing or malformed value
			// leaves it off.
			if (Boolean.TryParse(ConfigurationManager.AppSettings["DiagnosticsMode"], out diagnosticsMode) && diagnosticsMode)
				diagnosticsInfoPanel = new DiagnosticsInfoPanel(window);

			// Falls back to 10 in-memory pages when the setting is absent or not an integer.
			if (!Int32.TryParse(ConfigurationManager.AppSettings["ScreenMaximumInMemoryReportPages"], out var maximumInMemoryReportPages))
			{
				log.Debug("Invalid app setting [Key:ScreenMaximumInMemoryReportPages]");
				maximumInMemoryReportPages = 10;
			}

			bitmapCache = new ScreenBitmapCache(window, maximumInMemoryReportPages);

			if (Application.Connected && refreshStopwatches != null)
				refreshStopwatches.StartAll();

			// Pauses the refresh timers while disconnected so offline time does not count toward
			// refreshMinutes, and resumes them on reconnect.
			Application.StatusUpdated += statusUpdatedHandler = (status, colour) =>
			{
				if (refreshStopwatches == null)
					return;

				if (Application.Connected)
				{
					if (!refreshStopwatches.IsRunning)
						refreshStopwatches.StartAll();
				}
				else
				{
					refreshStopwatches.PauseAll();
				}
			};

			if (!diagnosticsMode)
				DisplaySoftwareVersion();
		}

		public void Dispose()
		{
			// A second Dispose returns at once.
			if (isDisposed)
				return;

			Application.StatusUpdated -= statusUpdatedHandler;

			if (reportPageSets != null)
			{
				foreach (ReportPageSet reportImageSet in reportPageSets)
					reportImageSet?.Dispose();

				reportPageSets = null;
			}

			displayNameMessageBox?.Dispose();
			displayNameMessageBox = null;

			diagnosticsInfoPanel?.Dispose();
			diagnosticsInfoPanel = null;

			// Window is null afterwards, so IsValid reports false.
			Window.Dispose();
			Window = null;

			isDisposed = true;
		}

		private void DisplaySoftwareVersion()
		{
			// Reads Version.txt next to the assembly and trims trailing line breaks;
			// File.ReadAllText throws if the file is missing.
			var version = File.ReadAllText(Path.Combine(Application.AssemblyPath, "Version.txt")).TrimEnd('\r', '\n');
			log.Info("Elvetor Display Reader v" + version);

			if (versionMessageBox != null)
			{
				versionMessageBox.Dispose();
				versionMessageBox = null;
			}

			versionMessageBox = new MessageBox(Window, "Elvetor Display Reader v" + version, Color.White, 15, MessageBox.BackgroundType.None, TimeSpan.FromSeconds(10), null, new Size(0, 0), false);
			versionMessageBox.Location = new Point(25, 25);
			// Same condition as the display-name box: true once some report page set has loaded.
			versionMessageBox.TimeoutCondition += () => ReportPageSets != null && ReportPageSets.Any(set => set != null);

			Window.Elements.Add(versionMessageBox);
			Window.Invalidate();
		}

		/// <summary>
		/// Fetches one report's output and writes it under Output, named by the one-based display
		/// number and the report index, e.g. display 0 with report 7 gives Screen1-7.bmp. Returns
		/// null when the request fails or the media type is not handled; request errors also set
		/// refreshOnNextUpdate so the next Update fetches every report again.
		/// </summary>
		private async Task<ScreenReportOutput> TryQueryScreenReportOutput(int reportIndex, int reportArrayIndex)
		{
			string mediaType;
			byte[] content;

			try
			{
				var screenOutput = await Application.WebAPIClient.GetReaderScreenOutput(Window.DisplayIndex, reportIndex);
				mediaType = screenOutput.mediaType;
				content = screenOutput.content;
			}
			catch (HttpRequestException ex)
			{
				// HTTP errors additionally call Application.TestConnection; other exceptions are
				// only reported.
				refreshOnNextUpdate = true;
				Application.HandleScreenOutputServiceException("Screen refresh", ex, "Service error");
				Application.TestConnection();
				return null;
			}
			catch (Exception ex)
			{
				refreshOnNextUpdate = true;
				Application.HandleScreenOutputServiceException("Screen refresh", ex, null);
				return null;
			}

			Application.UpdateStatus(null, Color.White);

			var filepath = Path.Combine(Utils.ApplicationPath, "Output", $"Screen{Window.DisplayIndex + 1}-{reportIndex}.bmp");

			// PNG and JPEG are re-encoded to a single BMP, a PDF goes through PdfUtils and may
			// give several page files, and any other media type is reported and gives null.
			if (String.Equals(mediaType, "image/png", StringComparison.OrdinalIgnoreCase) ||
				String.Equals(mediaType, "image/jpg", StringComparison.OrdinalIgnoreCase))
			{
				if (log.IsDebugEnabled) log.Debug("Converting image to bmp [MediaType:" + mediaType + "]");

				using (var stream = new MemoryStream(content))
				using (var image = new Bitmap(stream))
					image.Save(filepath, System.Drawing.Imaging.ImageFormat.Bmp);

				return new ScreenReportOutput
				{
					ReportIndex = reportIndex,
					ReportArrayIndex = reportArrayIndex,
					Filepaths = new[] { filepath },
				};
			}
			else if (String.Equals(mediaType, "application/pdf", StringComparison.OrdinalIgnoreCase))
			{
				// The PDF is written to disk first because PdfUtils converts from a file; the png
				// path is passed without an extension.
				var pdfFilepath = new FileInfo(Path.Combine(Utils.ApplicationPath, "Output", $"Screen{Window.DisplayIndex + 1}-{reportIndex}.pdf"));
				var pngFilepath = Path.Combine(Utils.ApplicationPath, "Output", $"Screen{Window.DisplayIndex + 1}-{reportIndex}");

				if (log.IsDebugEnabled) log.Debug($"Converting pdf to png [MediaType:{mediaType}][PdfFilepath:{pdfFilepath}]");
				File.WriteAllBytes(pdfFilepath.FullName, content);
				var result = await PdfUtils.ConvertPdfToBitmaps(Window, pdfFilepath, pngFilepath);

				return new ScreenReportOutput
				{
					ReportIndex = reportIndex,
					ReportArrayIndex = reportArrayIndex,
					Filepaths = result.Select(filepath => filepath.FullName).ToArray(),
				};
			}
			else
			{
				Application.HandleException(log, "Loading content [MediaType:" + mediaType + "]", null, null, TimeSpan.FromMinutes(5), null);
				return null;
			}
		}

		/// <summary>
		/// Carries ReportArrayIndex so a single-report refresh knows which page-set slot to
		/// replace.
		/// </summary>
		private class ScreenReportOutput
		{
			public int ReportIndex { get; init; }

			public int ReportArrayIndex { get; init; }

			public string[] Filepaths { get; init; }
		}

		/// <summary>
		/// Being async void, it cannot be awaited: Update only starts the full fetch and the result
		/// arrives later through BeginInvoke. The outer catch keeps exceptions inside, since no
		/// task carries them.
		/// </summary>
		private async void TryQueryScreenOutput()
		{
			List<ReportPageSet> reportPageSets;

			try
			{	
				reportPageSets = new List<ReportPageSet>();

				// The Output folder is created before any report file is written into it.
				if (!Directory.Exists(Path.Combine(Utils.ApplicationPath, "Output")))
					Directory.CreateDirectory(Path.Combine(Utils.ApplicationPath, "Output"));

				var reportArrayIndex = 0;

				// Reports are fetched one after another. A failed report keeps its position with a
				// null set, so page-set positions stay report positions.
				foreach (Models.Report report in ScreenInfo.reports)
				{
					ScreenReportOutput screenOutput = null;
					try
					{
						screenOutput = await TryQueryScreenReportOutput(report.reportIndex, reportArrayIndex++);
					}
					catch (Exception ex)
					{
						Application.HandleException(log, "Processing screen output", ex);
					}

					// A report whose output has no files gets a null slot, just like a failed one.
					if (screenOutput?.Filepaths == null || screenOutput.Filepaths.Length == 0)
					{
						reportPageSets.Add(null);
						continue;
					}

					reportPageSets.Add(new ReportPageSet(bitmapCache, screenOutput.Filepaths.Select(filepath => new FileInfo(filepath)).ToArray()));
				}
			
				// The whole array is stored through Application.BeginInvoke, where the
				// ReportPageSets setter disposes the previous sets.
				Application.BeginInvoke(() =>
				{
					try
					{
						ReportPageSets = reportPageSets.ToArray();
					}
					catch (Exception ex)
					{
						Application.HandleException(log, "Loading images", ex);
					}
				});
			}
			catch (Exception ex)
			{
				Application.HandleException(log, "Processing screen output", ex);
			}
		}

		/// <summary>
		/// Runs one tick in stages: fetching, advancing the report and page, placing the
		/// diagnostics panel, then the window update and render. Each stage has its own try/catch
		/// so rendering still runs after an earlier stage throws; a failure sets invalidated to
		/// true to force a redraw.
		/// </summary>
		public void Update(ref bool invalidated)
		{
			try
			{
				if (!updateFailed && ScreenInfo != null)
				{
					// A pending full refresh takes precedence; the per-report refresh checks wait
					// for the next tick.
					if (Application.Connected && refreshOnNextUpdate)
					{
						refreshOnNextUpdate = false;
						TryQueryScreenOutput();
					}
					else
					{
						if (ReportPageSets != null)
						{
							// Slot index doubles as report position, which relies on
							// ReportPageSets following the order of ScreenInfo.reports.
							for (var index = 0; index < ReportPageSets.Length; index++)
							{
								if (Application.Connected)
								{
									var report = ScreenInfo?.reports?.ElementAtOrDefault(index);
									// With refreshMinutes 5, a report is refetched on the first
									// tick after its stopwatch passes 5 minutes; restarting the
									// stopwatch first stops later ticks from starting a second
									// fetch while this one runs.
									if (report != null && refreshStopwatches.GetElapsed(index).TotalMinutes > ScreenInfo.reports[index].refreshMinutes)
									{
										refreshStopwatches.Restart(index);

										// The continuation hands its work to
										// Application.BeginInvoke before touching the page sets or
										// the window.
										TryQueryScreenReportOutput(report.reportIndex, index).ContinueWith(task =>
										{
											Application.BeginInvoke(() =>
											{
												try
												{
													// task.Result rethrows a fetch exception wrapped in
													// AggregateException, which the catch below reports.
													var screenOutput = task.Result;
													// A null result leaves the old page set in place.
													if (screenOutput?.Filepaths == null)
													{
														log.Error("No screen output was returned");
														return;
													}

													if (log.IsDebugEnabled) log.Debug(String.Format("Loading image [Path:{0}]", screenOutput.Filepaths));
													Application.UpdateStatus(null, Color.White);

													// Replaces only this report's slot, disposing the
													// old set first.
													var oldImageSet = reportPageSets[screenOutput.ReportArrayIndex];
													if (oldImageSet != null)
													{
														oldImageSet.Dispose();
														reportPageSets[screenOutput.ReportArrayIndex] = null;
													}

													reportPageSets[screenOutput.ReportArrayIndex] = new ReportPageSet(bitmapCache, screenOutput.Filepaths.Select(filepath => new FileInfo(filepath)).ToArray());

													// When the refreshed report is the one on screen, a
													// page of the new set is shown at once.
													if (screenOutput.ReportArrayIndex == currentReportArrayIndex)
														reportPageSets[screenOutput.ReportArrayIndex].DisplayNextReportPage();

													if (Window.Elements.Any(e => e is MessageBox))
													{
														// After a good refresh, message boxes flagged as
														// error messages are removed; the list is copied
														// first so the loop does not enumerate
														// Window.Elements while disposing.
														foreach (var messageBox in Window.Elements.Select(e => e as MessageBox).Where(m => m != null && m.IsErrorMessage).ToArray())
															messageBox.Dispose();

														Window.Invalidate();
													}
												}
												catch (Exception ex)
												{
													Application.HandleException(log, "Loading image", ex);
												}
											});
										});
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Clearing the elements drops pages and overlays; updateFailed then stops further
				// fetches and window updates.
				Window.Elements.Clear();
				Application.HandleException(log, "Handling screen refresh", ex);
				updateFailed = true;
				invalidated = true;
			}

			try
			{
				// This stage is not gated by updateFailed; it needs a current report and at least
				// one slot.
				if (ScreenInfo != null && CurrentReport != null && ReportPageSets != null && ReportPageSets.Length > 0)
				{
					// Comparing with a null displaySeconds is false, so such a report never
					// advances; with displaySeconds 30 it moves on at the first tick after 30
					// seconds.
					if (reportAdvanceStopwatch.Elapsed.TotalSeconds > CurrentReport.displaySeconds)
					{
						if (log.IsDebugEnabled) log.Debug("Advancing to next report in sequence");

						reportAdvanceStopwatch.Restart();
						reportPageAdvanceStopwatch.Restart();

						// Wraps after the last slot, e.g. with 3 slots index 2 advances to 0.
						currentReportArrayIndex++;
						if (currentReportArrayIndex >= ReportPageSets.Length)
							currentReportArrayIndex = 0;

						// Every set is hidden first so only the new report's page shows; a null
						// slot leaves no page until the next advance.
						foreach (var reportImageSet in reportPageSets)
							reportImageSet?.HideReportPages();

						ReportPageSets[currentReportArrayIndex]?.DisplayNextReportPage();
					}
					else if (reportPageAdvanceStopwatch.Elapsed.TotalSeconds > CurrentReport.pageDisplaySeconds)
					{
						if (log.IsDebugEnabled) log.Debug("Advancing to next report page in sequence");
						reportPageAdvanceStopwatch.Restart();
						ReportPageSets[currentReportArrayIndex]?.DisplayNextReportPage();
					}
				}
			}
			catch (Exception ex)
			{
				Window.Elements.Clear();
				Application.HandleException(log, "Handling image sequences", ex);
				updateFailed = true;
				invalidated = true;
			}

			if (Application.DiagnosticsMode && diagnosticsInfoPanel != null)
			{
				// The panel belongs at index 1 when a Texture is at index 0, otherwise at index 0.
				var diagnosticsInfoPanelIndex = Window.Elements.FirstOrDefault() is Texture ? 1 : 0;
				// The Count check avoids ElementAt(1) running past the end when the only element
				// is a texture.
				if (Window.Elements.Count == 1 || Window.Elements.ElementAt(diagnosticsInfoPanelIndex) != diagnosticsInfoPanel)
				{
					if (Window.Elements.Contains(diagnosticsInfoPanel))
						Window.Elements.Remove(diagnosticsInfoPanel);

					Window.Elements.Insert(diagnosticsInfoPanelIndex, diagnosticsInfoPanel);
				}
			}

			try
			{
				if (!updateFailed)
					Window.Update(ref invalidated);
			}
			catch (Exception ex)
			{
				Window.Elements.Clear();
				Application.HandleException(log, "Updating window", ex);
				updateFailed = true;
				invalidated = true;
			}

			try
			{
				// Rendering is skipped once the renderer has faulted, apart from the single render
				// attempted in the catch below.
				if (invalidated && !Window.RendererFaulted)
					Window.Render();
			}
			catch (Exception ex)
			{
				// Marks the renderer faulted so later ticks skip rendering, then renders the
				// cleared window once; a second failure is only logged.
				Window.RendererFaulted = true;
				Window.Elements.Clear();

				try
				{
					Application.HandleException(log, "Rendering elements", ex);
					Window.Render();
				}
				catch (Exception ex2)
				{
					log.Error("Renderer error", ex2);
				}
			}
		}
	}
}
