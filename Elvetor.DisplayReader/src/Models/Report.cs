/*
 * Settings for one report shown on a screen, with its display and refresh timings.
 */
namespace Elvetor.DisplayReader.Models
{
	public class Report
	{
		public int reportIndex { get; set; }

		public int? displaySeconds { get; set; }

		public int? pageDisplaySeconds { get; set; }

		public int refreshMinutes { get; set; }

		public string outputFormat { get; set; }
	}
}
