/*
 * Tests the program's and BelriTia's classes directly inside the test process. The static
 * constructor starts SDL video and SDL_ttf once, for every window and font these tests create.
 * Helpers write small bitmaps into new temp folders and build minimal PDFs by hand. Tests that
 * need a Window open one on display 0 and dispose of it at the end; the WebAPIClient test starts
 * the Python service through ReaderRun.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelriTia;
using Elvetor.DisplayReader.WebAPI;
using SDL2;
using Xunit;

namespace Elvetor.DisplayReader.Tests
{
	/// <summary>
	/// The rules that the jobs rest on, in the program's and BelriTia's own classes.
	/// </summary>
	public class RuleTests
	{
		static RuleTests()
		{
			SDL.SDL_Init(SDL.SDL_INIT_VIDEO);
			SDL_ttf.TTF_Init();
		}

		/// <summary>
		/// Each call writes into a new folder, so names may repeat across calls; the full paths
		/// come back in the order given.
		/// </summary>
		private static string[] WriteBitmaps(params string[] names)
		{
			var folder = Directory.CreateTempSubdirectory("reader-bitmaps-").FullName;
			foreach (var name in names)
			{
				using var bitmap = new Bitmap(10, 10);
				bitmap.Save(Path.Combine(folder, name), ImageFormat.Bmp);
			}
			return names.Select(name => Path.Combine(folder, name)).ToArray();
		}

		/// <summary>
		/// A PDF of blank pages of the given sizes in points.
		/// </summary>
		private static void WritePdf(string path, params Size[] pages)
		{
			// Object 1 is the catalog, 2 the page tree, and the pages are objects 3 onward. For
			// example, two pages give Kids [3 0 R 4 0 R] /Count 2.
			var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{i + 3} 0 R"))}] /Count {pages.Length} >>" };
			objects.AddRange(pages.Select(page => $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {page.Width} {page.Height}] >>"));

			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (var i = 0; i < objects.Count; i++)
			{
				// The xref table needs each object's byte position. The text is all ASCII, so its
				// character length equals its byte length.
				offsets.Add(pdf.Length);
				pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
			}
			var xref = pdf.Length;
			// The entry for object 0 heads the free list. Each offset is padded to ten digits
			// because xref lines have a fixed width.
			pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
			offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
			// startxref holds the byte position where the xref table begins.
			pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
			File.WriteAllText(path, pdf.ToString());
		}

		[Fact]
		public void RefreshStopwatches_RejectBadCountsAndIndexesAndResumeAfterAPause()
		{
			// A count of 0 and indexes 2 and -1 of two stopwatches are each expected to throw a
			// plain Exception.
			Assert.Throws<Exception>(() => new RefreshStopwatches(0));
			var stopwatches = new RefreshStopwatches(2);
			Assert.Throws<Exception>(() => stopwatches.GetElapsed(2));
			Assert.Throws<Exception>(() => stopwatches.Restart(-1));

			stopwatches.StartAll();
			Thread.Sleep(50);
			stopwatches.PauseAll();
			var paused = stopwatches.GetElapsed(1);
			Thread.Sleep(50);
			// Elapsed time must not grow while paused, and must carry on from the paused value
			// once started again.
			Assert.Equal(paused, stopwatches.GetElapsed(1));
			Assert.True(paused >= TimeSpan.FromMilliseconds(50));

			stopwatches.StartAll();
			Thread.Sleep(20);
			Assert.True(stopwatches.GetElapsed(1) > paused);
		}

		[Fact]
		public void TryParseColour_ReadsRedGreenBlueAndGivesBlackOtherwise()
		{
			Assert.Equal(Color.FromArgb(255, 128, 0).ToArgb(), Utils.TryParseColour("255,128,0").ToArgb());
			// Null, empty, two parts, non-numbers and 300, which is beyond a byte, all give black.
			foreach (var text in new[] { null, "", "1,2", "a,b,c", "300,0,0" })
				Assert.Equal(Color.Black.ToArgb(), Utils.TryParseColour(text).ToArgb());
		}

		[Fact]
		public async Task PdfUtils_WritesPagesInOrderScaledToTheWindowAndRemovesAnEarlierRunsPages()
		{
			using var window = new Window("Tests", 0);
			var output = Path.Combine(Utils.ApplicationPath, "Output");
			Directory.CreateDirectory(output);
			// Page 12 files left over from a longer run of this report must be removed. The
			// PdfTest0-1 files share the name prefix and must stay.
			File.WriteAllText(Path.Combine(output, "PdfTest-12.png"), "");
			File.WriteAllText(Path.Combine(output, "PdfTest-12.bmp"), "");
			// A page of another report whose name starts with this one's.
			File.WriteAllText(Path.Combine(output, "PdfTest0-1.png"), "");
			File.WriteAllText(Path.Combine(output, "PdfTest0-1.bmp"), "");
			// A page wider in shape than the window, a taller one, then small pages each of its own width.
			WritePdf(Path.Combine(output, "PdfTest.pdf"), new[] { new Size(1600, 400), new Size(400, 1000) }.Concat(Enumerable.Range(3, 9).Select(page => new Size(100 + 10 * page, 100))).ToArray());

			var pages = await PdfUtils.ConvertPdfToBitmaps(window, new FileInfo(Path.Combine(output, "PdfTest.pdf")), Path.Combine(output, "PdfTest"));

			// The returned bitmaps are named without padding, PdfTest-1.bmp to PdfTest-11.bmp,
			// while the PNGs they are compared with are padded to two digits, as in
			// PdfTest-03.png.
			Assert.Equal(Enumerable.Range(1, 11).Select(page => $"PdfTest-{page}.bmp"), pages.Select(page => page.Name));
			// The wide page fills the window's width and the tall one its height; the small pages
			// keep the size of their PNG.
			Assert.Equal(window.Width, ReaderRun.ImageSize(pages[0].FullName).Width);
			Assert.Equal(window.Height, ReaderRun.ImageSize(pages[1].FullName).Height);
			for (var page = 3; page <= 11; page++)
				Assert.Equal(ReaderRun.ImageSize(Path.Combine(output, $"PdfTest-{page:D2}.png")), ReaderRun.ImageSize(pages[page - 1].FullName));
			Assert.False(File.Exists(Path.Combine(output, "PdfTest-12.png")));
			Assert.False(File.Exists(Path.Combine(output, "PdfTest-12.bmp")));
			Assert.True(File.Exists(Path.Combine(output, "PdfTest0-1.png")));
			Assert.True(File.Exists(Path.Combine(output, "PdfTest0-1.bmp")));
		}

		[Fact]
		public void ScreenBitmapCache_DisposesTheOldestPastItsLimitAndIgnoresPathCase()
		{
			using var window = new Window("Tests", 0);
			var files = WriteBitmaps("a.bmp", "b.bmp", "c.bmp");
			// With a limit of 2, adding the missing file, a, b and c should dispose of the two
			// oldest: the missing page and a.
			var cache = new ScreenBitmapCache(window, 2);
			// A page whose file failed to load is evicted like the others.
			var missing = cache.GetBitmap(new FileInfo(files[0] + ".missing"));

			var oldest = cache.GetBitmap(new FileInfo(files[0]));
			window.Elements.Add(oldest);
			// The upper-cased path must return the same Texture instance.
			Assert.Same(oldest, cache.GetBitmap(new FileInfo(files[0].ToUpperInvariant())));

			cache.GetBitmap(new FileInfo(files[1]));
			cache.GetBitmap(new FileInfo(files[2]));
			Assert.True(missing.IsDisposed);
			Assert.True(oldest.IsDisposed);
			// Eviction also takes the bitmap off the window's elements.
			Assert.DoesNotContain(oldest, window.Elements);
		}

		[Fact]
		public void ReportPageSet_WrapsAfterTheLastPageAndStartsAgainOnceHidden()
		{
			using var window = new Window("Tests", 0);
			var files = WriteBitmaps("1.bmp", "2.bmp", "3.bmp");
			var pageSet = new ReportPageSet(new ScreenBitmapCache(window, 10), files.Select(file => new FileInfo(file)).ToArray());
			// Exactly one element is expected on the window at any time.
			string Shown() => ((Texture)Assert.Single(window.Elements)).Filepath;

			// Five calls over three pages wrap back to the first page after the third.
			foreach (var expected in new[] { 0, 1, 2, 0, 1 })
			{
				pageSet.DisplayNextReportPage();
				Assert.Equal(files[expected], Shown());
			}

			pageSet.HideReportPages();
			Assert.Empty(window.Elements);
			pageSet.DisplayNextReportPage();
			Assert.Equal(files[0], Shown());
		}

		[Fact]
		public void MessageBox_StaysPastItsTimeoutUntilItsConditionHolds()
		{
			using var window = new Window("Tests", 0);
			var ready = false;
			// With a zero timeout the box would close at the first Update, but the condition keeps
			// it open until ready is true.
			var messageBox = new MessageBox(window, "Test", Color.White, 20, MessageBox.BackgroundType.Solid, TimeSpan.Zero, () => ready);

			Thread.Sleep(10);
			messageBox.Update();
			Assert.False(messageBox.IsDisposed);

			ready = true;
			messageBox.Update();
			Assert.True(messageBox.IsDisposed);
		}

		[Fact]
		public async Task WebAPIClient_ANonSuccessAnswerCarriesItsStatusCode()
		{
			using var run = new ReaderRun();
			run.WriteReader(ReaderRun.Screen(0, ReaderRun.Report(0)));
			run.StartService();

			// A random key is answered with 404, and the status code is read from the
			// HttpRequestException.
			var wrongKey = await Assert.ThrowsAsync<HttpRequestException>(() => new WebAPIClient(Guid.NewGuid(), ReaderRun.ReaderId).GetReader());
			Assert.Equal(HttpStatusCode.NotFound, wrongKey.StatusCode);

			// The service folder is empty, so report 0 has no file to serve.
			var noOutput = await Assert.ThrowsAsync<HttpRequestException>(() => new WebAPIClient(Guid.Parse(ReaderRun.PublicKey), ReaderRun.ReaderId).GetReaderScreenOutput(0, 0));
			Assert.Equal(HttpStatusCode.NotFound, noOutput.StatusCode);
		}

		[Fact]
		public async Task RunTool_FillsEachPlaceholderWithItsQuotedPathAndLeavesTheRest()
		{
			var outputFile = Path.Combine(Directory.CreateTempSubdirectory("reader-tool-").FullName, "arguments.txt");

			// Under sh -c, $0 is the output file and $@ holds the remaining arguments. {0} and {1}
			// become quoted paths, so the spaces stay within one argument; {2} has no value and
			// stays as typed.
			await LinuxUtils.RunTool("sh", "-c \"printf '%s|' \\\"$@\\\" > \\\"$0\\\"\" {0} {1} {2}", new[] { outputFile, "a path with spaces" });

			Assert.Equal("a path with spaces|{2}|", File.ReadAllText(outputFile));
		}

		[Fact]
		public async Task CommandThread_PastItsTimeoutEndsTheProgramAndThrows()
		{
			var marker = Path.Combine(Directory.CreateTempSubdirectory("reader-command-").FullName, "marker");

			// sleep 1 outlasts the 200 ms timeout, and the marker would only be created if the
			// shell lived past the sleep.
			await Assert.ThrowsAsync<TimeoutException>(() => new CommandThread().Execute("sh", $"-c \"sleep 1; touch {marker}\"", TimeSpan.FromMilliseconds(200)));

			// Waiting 1.5 s, past the sleep, checks that the shell was ended before touch could
			// run.
			Thread.Sleep(1500);
			Assert.False(File.Exists(marker));
		}
	}
}
