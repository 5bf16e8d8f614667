using System;
using System.Collections.Generic;
using System.IO;

namespace SAC.Tests
{
	/// <summary>
	/// Writes scripts into a new folder and runs them through StmParser.Script, as the window does.
	/// </summary>
	static class Sac
	{
		public static string Dir(params string[] name_text)
		{
			var dir = Path.Combine(Path.GetTempPath(), "sac-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			for (var i = 0; i < name_text.Length; i += 2)
			{
				var path = Path.Combine(dir, name_text[i]);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, name_text[i + 1]);
			}
			return dir;
		}

		public static List<string> Run(string path, MiscData.ExecParams ep = default)
		{
			var scr = new StmParser.Script(path, ep);
			var res = new List<string>();
			scr.OutputSink += res.Add;
			scr.Execute();
			return res;
		}

		/// <summary>Runs main.sac made of the given lines, beside the other files given.</summary>
		public static List<string> Lines(string main, params string[] other)
		{
			var files = new List<string> { "main.sac", main };
			files.AddRange(other);
			return Run(Path.Combine(Dir(files.ToArray()), "main.sac"));
		}

		public static MiscData.ExecParams Supr => new MiscData.ExecParams { SupprIO = true };
	}
}
