/*
 * Each test starts the built program in a ReaderRun of its own, mostly against the Python web
 * service script, which serves reader.json and the report files. The test then waits for lines in
 * the program's DEBUG log or for bitmaps in its Output folder. The asserts match exact log text,
 * so changing a log message in the program breaks the test that waits for it. A screen has index 0
 * at the service but is named Screen1 in the output files, one higher.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static Elvetor.DisplayReader.Tests.ReaderRun;

namespace Elvetor.DisplayReader.Tests
{
	/// <summary>
	/// One test a job, through the built program as a user starts it, against the web service
	/// stand-in, checking the program's Output files and its log.
	/// </summary>
	public class JobTests
	{
		[Fact]
		public void Start_OpensAWindowForTheOneDisplayWithTheVersionLine()
		{
			// No service is started; the program is only expected to open its window and log its
			// version.
			using var run = new ReaderRun();
			run.StartProgram();

			run.WaitForLog("Elvetor Display Reader v1.0.0");
			Assert.Contains("Display is connected [DisplayIndex:0]", run.Log);
			// Exactly one display is expected, so no log line may name index 1.
			Assert.DoesNotContain("[DisplayIndex:1]", run.Log);
		}

		[Fact]
		public void ReaderConfiguration_ADisplayWithoutAnEntryIsReportedAndAChangedReportListIsFetched()
		{
			using var run = new ReaderRun("screen0-0.png");
			foreach (var copy in new[] { "screen0-1.png", "screen0-2.png" })
				File.Copy(Path.Combine(run.ServiceFolder, "screen0-0.png"), Path.Combine(run.ServiceFolder, copy));
			// The copies let reports 1 and 2 be served from the same image. A refresh of 0 minutes
			// makes Update ask TestConnection on every frame, so the reader is fetched again after
			// TestConnection's 10-second gap and each rewrite of reader.json is picked up.
			run.ConfigRefreshMinutes = 0;
			// Screen index 1 has no display, which the program is expected to log.
			run.WriteReader(Screen(1, Report(0)));
			run.StartService();
			run.StartProgram();

			run.WaitForLog("Reader configuration updated");
			run.WaitForLog("Display is not setup for reader [ScreenNumber:1]");

			// Rewriting reader.json while the program runs is how the report list is changed,
			// first to two reports and then to one.
			run.WriteReader(Screen(0, Report(0), Report(1)));
			run.WaitFor(() => File.Exists(run.OutputFile("Screen1-1.bmp")), "the two reports");
			run.WriteReader(Screen(0, Report(2)));
			run.WaitFor(() => File.Exists(run.OutputFile("Screen1-2.bmp")), "the shorter report list");
			Assert.DoesNotContain("Handling screen refresh", run.Log);
		}

		[Fact]
		public void ShowReports_ImagesAndPdfPagesBecomeBitmapsAndTakeTurns()
		{
			using var run = new ReaderRun("screen0-0.png", "screen0-1.pdf");
			// Report 0 shows for 2 s and the PDF report 1 for 4 s at 1 s a page, so both a report
			// change and a page change fall within the default 20 s wait.
			run.WriteReader(Screen(0, Report(0, displaySeconds: 2), Report(1, displaySeconds: 4, pageDisplaySeconds: 1)));
			run.StartService();
			run.StartProgram();

			run.WaitForLog("Advancing to next report in sequence");
			run.WaitForLog("Advancing to next report page in sequence");
			Assert.Equal(new Size(1000, 600), ImageSize(run.OutputFile("Screen1-0.bmp")));
			// PDF pages are written as Screen1-1-1.bmp, Screen1-1-2.bmp and so on, numbered from
			// 1.
			for (var page = 1; page <= 3; page++)
				Assert.Equal(720, ImageSize(run.OutputFile($"Screen1-1-{page}.bmp")).Height);

			// The name and version boxes go once reports are shown and their 10 s have passed.
			run.WaitForLog("Message box dismissed");
		}

		[Fact]
		public void Refresh_AReportChangedAtTheServiceIsShownAfterItsRefreshMinutes()
		{
			// Behind a report that fails, with the configuration read again meanwhile.
			using var run = new ReaderRun("screen0-0.png");
			// Report 5 is a text file, so a failing report sits ahead of report 0 in the rotation.
			File.WriteAllText(Path.Combine(run.ServiceFolder, "screen0-5.txt"), "not a report");
			run.ConfigRefreshMinutes = 0;
			// Report 0 asks to be fetched again after 1 minute.
			run.WriteReader(Screen(0, Report(5), Report(0, refreshMinutes: 1)));
			run.StartService();
			run.StartProgram();
			run.WaitFor(() => ImageSize(run.OutputFile("Screen1-0.bmp")).Width == 1000, "the first fetch");

			// Overwriting the sample with a 200 by 100 PNG changes what the service serves. The 90
			// s wait covers report 0's one refresh minute plus the rotation.
			using (var changed = new Bitmap(200, 100))
				changed.Save(Path.Combine(run.ServiceFolder, "screen0-0.png"), ImageFormat.Png);

			run.WaitFor(() => ImageSize(run.OutputFile("Screen1-0.bmp")) == new Size(200, 100), "the refresh", 90);
		}

		[Fact]
		public void ConnectionStatus_NotConnectedUntilTheServiceAnswersThenReportsAreFetched()
		{
			using var run = new ReaderRun("screen0-0.png");
			run.WriteReader(Screen(0, Report(0)));
			// The program starts before the service, so its first connection test fails.
			run.StartProgram();

			run.WaitForLog("Status updated [Status:Not connected]");
			run.StartService();

			// A successful test passes a null status, logged as empty. It comes about 10 s after
			// the failed one, because TestConnection waits that long.
			run.WaitForLog("Status updated [Status:]");
			run.WaitFor(() => File.Exists(run.OutputFile("Screen1-0.bmp")), "the report");
		}

		[Fact]
		public void ConnectionStatus_AFailingReportIsNotFetchedAgainEveryFrame()
		{
			// No sample file is copied, so report 0 cannot be served and its fetch fails.
			using var run = new ReaderRun();
			run.WriteReader(Screen(0, Report(0)));
			run.StartService();
			run.StartProgram();

			run.WaitForLog("Status updated [Status:Service error]");
			Thread.Sleep(3000);
			// Two or three fetches in those seconds allow the first one and the retries after it.
			// A count that grew every frame would fall outside this range.
			Assert.InRange(Regex.Matches(run.Log, "Getting reader info from web service").Count, 2, 3);
		}

		[Fact]
		public void Errors_AReportOfAnUnknownMediaTypeOrUndecodableImageIsReportedAndTheOthersShown()
		{
			using var run = new ReaderRun("screen0-0.png");
			// Reports 1 and 2 come before 0, so report 0 being written shows that the rotation got
			// past both failures.
			run.WriteReader(Screen(0, Report(1), Report(2), Report(0)));
			File.WriteAllText(Path.Combine(run.ServiceFolder, "screen0-1.txt"), "not a report");
			File.WriteAllText(Path.Combine(run.ServiceFolder, "screen0-2.png"), "not an image");
			run.StartService();
			run.StartProgram();

			run.WaitForLog("Loading content [MediaType:application/octet-stream]");
			run.WaitForLog("Processing screen output");
			run.WaitFor(() => File.Exists(run.OutputFile("Screen1-0.bmp")), "the report after them");
		}

		[Fact]
		public void DiagnosticsMode_ShowsCountsThatChangeAsPagesLoadInsteadOfTheVersionLine()
		{
			using var run = new ReaderRun("screen0-1.pdf");
			run.WriteReader(Screen(0, Report(1)));
			run.StartService();
			run.StartProgram(new() { ["DiagnosticsMode"] = "true" });

			// The regex captures the surface count from each diagnostics line. More than one
			// distinct value means the count moved while the PDF pages loaded.
			run.WaitFor(() => Regex.Matches(run.Log, @"Diagnostics info \[Fonts: \d+  Surfaces: (\d+)").Select(m => m.Groups[1].Value).Distinct().Count() > 1, "the surface count to change");
			run.WaitFor(() => File.Exists(run.OutputFile("Screen1-1-3.bmp")), "the pages");
			Assert.DoesNotContain("Elvetor Display Reader v", run.Log);
		}

		[Fact]
		public void PinnedCertificate_AcceptedOnlyWithItsThumbprint()
		{
			using var key = RSA.Create(2048);
			using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
				.CreateSelfSigned(System.DateTimeOffset.Now.AddDays(-1), System.DateTimeOffset.Now.AddDays(1));

			// The first pass pins the certificate's own lower-cased thumbprint and expects the
			// configuration to load. The second pins a different thumbprint and expects the log to
			// show the certificate callback.
			foreach (var (thumbprint, expected) in new[] { (certificate.Thumbprint.ToLowerInvariant(), "Reader configuration updated"), (new string('0', 40), "RemoteCertificateValidationCallback") })
			{
				using var run = new ReaderRun("screen0-0.png");
				run.WriteReader(Screen(0, Report(0)));
				File.WriteAllText(Path.Combine(run.Folder, "cert.pem"), certificate.ExportCertificatePem());
				File.WriteAllText(Path.Combine(run.Folder, "key.pem"), key.ExportPkcs8PrivateKeyPem());
				// The service is given the self-signed certificate and its key for HTTPS.
				run.StartService("--cert", Path.Combine(run.Folder, "cert.pem"), "--key", Path.Combine(run.Folder, "key.pem"));
				run.StartProgram(new()
				{
					["WebServiceURL"] = System.Configuration.ConfigurationManager.AppSettings["WebServiceURL"].Replace("http:", "https:"),
					["WebServiceCertThumbprint"] = thumbprint,
				});

				run.WaitForLog(expected);
			}
		}

		[Fact]
		public void Quit_SigtermDisposesTheScreensAndEnds()
		{
			using var run = new ReaderRun();
			run.StartProgram();
			run.WaitForLog("Starting application loop");

			// Application turns SIGTERM into SDL_QUIT, so the program is expected to end on its
			// own with exit code 0.
			Assert.Equal(0, run.Quit());
			Assert.Contains("Exiting", run.Log);
		}
	}
}
