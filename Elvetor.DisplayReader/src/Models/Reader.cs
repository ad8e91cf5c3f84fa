/*
 * Reader configuration: its name, configuration refresh period in minutes, and its screens.
 */
using System.Collections.Generic;

namespace Elvetor.DisplayReader.Models
{
	public class Reader
	{
		public string name { get; set; }

		public int configRefreshMinutes { get; set; }

		public List<Screen> screens { get; set; }
	}
}
