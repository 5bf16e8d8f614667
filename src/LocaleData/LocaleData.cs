using System.Collections.Generic;
using System.IO;

namespace LocaleData
{
	/// <summary>
	/// The interface texts, read from the embedded Locale.txt, whose lines are "key=text"; the
	/// text may hold {0}-style places for the values the caller passes.
	/// </summary>
	public static class LocaleData
	{
		internal static Dictionary<string, string> Texts;
		
		public static string Translate(string key)
		{
			return Texts[key];
		}
		
		static LocaleData()
		{
			Texts = new Dictionary<string, string>();
			var sr = new StreamReader(PABCSystem.PABCSystem.GetResourceStream("Locale.txt"));
			while (!sr.EndOfStream)
			{
				var line = sr.ReadLine();
				if (line == "")
					continue;
				// Only the first '=' separates, so a text may contain '='.
				var line_arr = line.Split(new char[] { '=' }, 2);
				Texts.Add(line_arr[0], line_arr[1]);
			}
		}
	}
}
