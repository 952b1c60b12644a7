/*
 * The code names some of its texts by number (ap.mt(id)). No texts are kept for those numbers:
 * mt gives the number's own digits, so each id stays a distinct, stable text that equals itself
 * wherever the code compares it.
 */
#pragma warning disable CS8981 // the lower-case name is the one the code calls
using System.Globalization;

namespace SOLNOTEC.SDK
	{
	public static class ap
		{
		public static string mt(long id)													{ return id.ToString(CultureInfo.InvariantCulture); }
		}
	}
