/*
 * A screen's index, its name and the ordered reports it cycles through.
 */
using System.Collections.Generic;

namespace Elvetor.DisplayReader.Models
{
	public class Screen
	{
		public int screenIndex { get; set; }

		public string screenName { get; set; }

		public List<Report> reports { get; set; }
	}
}
