/*
 * Lets the user pick a script from a folder tree, or runs the script named on the command line.
 * With no arguments, Main builds a Lib tree from "lib" and calls AskUser until it returns a
 * ScriptFile, which is then started. With arguments, the switches are parsed and the script is
 * either compiled to a ".lib.sac" file or run in a ScriptExecutionForm. ConsoleLine and LibQuery
 * help AskUser erase old prompts and match typed names.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LocaleData;

namespace SAC
{
	public class ConsoleLine
	{
		/// <summary>
		/// Zero-based console row where the input prompt begins; AskUser sets it after counting the
		/// lines it printed.
		/// </summary>
		public int CursorRow;
		
		public void ResetState()
		{
		}
		
		/// <summary>
		/// Clears from the start of CursorRow to the bottom of the window, then returns the cursor
		/// there. With a 25-row, 80-column window and CursorRow 10, (25 - 10) * 80 - 1 = 1199
		/// spaces are written, stopping one cell short of the window's end.
		/// </summary>
		public void ClearLine()
		{
			Console.SetCursorPosition(0, CursorRow);
			PABCSystem.PABCSystem.Write(PABCSystem.PABCSystem.amg(' ', (Program.WH - CursorRow) * Program.WW - 1));
			Console.SetCursorPosition(0, CursorRow);
		}
		
		public ConsoleLine()
		{
			ResetState();
		}
	}
	
	public class LibQuery
	{
		public string Answer;
		
		public void EnsureAnswer()
		{
			if (string.IsNullOrEmpty(Answer)) Answer = "";
		}
		
		/// <summary>
		/// Names are lowercased here and the caller lowercases Answer, so matching ignores case.
		/// </summary>
		public bool MatchesScript(ScriptFile a)
		{
			return a.name.ToLower() == Answer;
		}
		
		public bool MatchesLib(Lib a)
		{
			return a.name.ToLower() == Answer;
		}
		
		public LibQuery()
		{
			EnsureAnswer();
		}
	}
	
	public class Lib
	{
		internal string path;
		internal string name;
		internal Lib root;
		internal List<Lib> SubLibs;//подбиблиотеки
		internal List<ScriptFile> Scripts;//скрипты
		
		public void Initialize()
		{
			if (string.IsNullOrEmpty(path)) path = "";
			if (string.IsNullOrEmpty(name)) name = "";

			SubLibs = new List<Lib>();
			Scripts = new List<ScriptFile>();
		}
		
		/// <summary>
		/// Reads answers until one resolves, then returns a child Lib, the parent Lib or a
		/// ScriptFile. Sub-libraries are numbered from 0, scripts continue after them, and -1 means
		/// the parent. With 2 sub-libraries and 3 scripts, the scripts are 2, 3 and 4.
		/// </summary>
		internal object AskUser()
		{
			object ret = null;
			var prompt_area = new ConsoleLine();
			Console.Clear();
			var l = LocaleData.LocaleData.Translate("LibView|CurrLib");
			PABCSystem.PABCSystem.WritelnFormat(l, name);
			if (root != null)
			{
				var r = LocaleData.LocaleData.Translate("LibView|RootLib");
				PABCSystem.PABCSystem.WritelnFormat(r, root.name);
			}
			PABCSystem.PABCSystem.Write(PABCSystem.PABCSystem.amg('=', Program.WW));
			// Each '=' rule is exactly one window wide, so it fills one row.
			prompt_area.CursorRow = root != null ? 3 : 2;
			var empty = true;
			if (SubLibs.Count > 0)
			{
				PABCSystem.PABCSystem.Writeln(LocaleData.LocaleData.Translate("LibView|SubLibs"));
				for (var i = 0; SubLibs.Count > i; i++)
				{
					var ss = LocaleData.LocaleData.Translate("LibView|LibElement");
					PABCSystem.PABCSystem.WritelnFormat(ss, i, SubLibs[i].name);
				}
				// Each block adds its heading, its items and, when something was printed before
				// it, a separator rule. With a parent, 2 sub-libraries and 3 scripts, the count is
				// 3 + 3 + 5 + 2 for the back entry + 1 for the closing rule, so the prompt lands
				// on row 14.
				prompt_area.CursorRow += 1 + SubLibs.Count;
				empty = false;
			}
			if (Scripts.Count > 0)
			{
				if (!empty)
				{
					PABCSystem.PABCSystem.Write(PABCSystem.PABCSystem.amg('-', Program.WW));
				}
				PABCSystem.PABCSystem.Writeln(LocaleData.LocaleData.Translate("LibView|Scripts"));
				for (var i = 0; Scripts.Count > i; i++)
				{
					var ss = LocaleData.LocaleData.Translate("LibView|LibElement");
					PABCSystem.PABCSystem.WritelnFormat(ss, i + SubLibs.Count, Scripts[i].name);
				}
				prompt_area.CursorRow += Scripts.Count + (empty ? 1 : 2);
				empty = false;
			}
			if (root != null)
			{
				if (!empty)
				{
					PABCSystem.PABCSystem.Write(PABCSystem.PABCSystem.amg('-', Program.WW));
				}
				PABCSystem.PABCSystem.Writeln(LocaleData.LocaleData.Translate("LibView|LibBack"));
				prompt_area.CursorRow += empty ? 1 : 2;
				empty = false;
			}
			if (!empty)
			{
				PABCSystem.PABCSystem.Write(PABCSystem.PABCSystem.amg('=', Program.WW));
				prompt_area.CursorRow += 1;
			}
			// A failed answer erases the prompt and everything below it, so the menu stays in
			// place and errors don't pile up.
			var clear_line = new ClearLineAction(prompt_area.ClearLine);
			while(
				ret == null
			)
			{
				var query = new LibQuery();
				query.Answer = PABCSystem.PABCSystem.ReadlnString(LocaleData.LocaleData.Translate("LibView|Read")).ToLower();
				// At the top level root is null, so "back" leaves ret null and falls through to
				// the name and number lookups.
				if (query.Answer=="back") ret = root;
				// Names are tried before numbers, so an item whose name is a number wins over the
				// item at that index. A sub-library wins over a script with the same name.
				if (ret == null) ret = SubLibs.Where(query.MatchesLib).FirstOrDefault();
				if (ret == null) ret = Scripts.Where(query.MatchesScript).FirstOrDefault();
				if (ret == null)
				{
					var num = 0;
					
					if (PABCSystem.PABCSystem.TryStrToInt(query.Answer, ref num))
					{
						if (num < (root != null ? -1 : 0) || num >= SubLibs.Count + Scripts.Count)
						{
							clear_line.Invoke();
							var ss = LocaleData.LocaleData.Translate("LibView|InvalidId");
							PABCSystem.PABCSystem.WritelnFormat(ss, num);
						}
						else
						{
							if (num == -1) ret = root;
							else if (num >= SubLibs.Count) ret = Scripts[num - SubLibs.Count];
							else ret = SubLibs[num];
						}
					}
					else
					{
						clear_line.Invoke();
						var ss = LocaleData.LocaleData.Translate("LibView|AnsNotDef");
						PABCSystem.PABCSystem.WritelnFormat(ss, query.Answer);
					}
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Any subfolder that holds Main.sac becomes a script, and every other subfolder becomes a
		/// sub-library with this one as its parent, scanned recursively.
		/// </summary>
		internal Lib([Optional, DefaultParameterValue("lib")] string dir, Lib root)
		{
			Initialize();
			path = dir;
			name = Path.GetFileName(dir);
			this.root = root;
			foreach(var elem in Directory.EnumerateDirectories(dir))
			{
				// Joined with the system's separator: Mono's File.Exists ignores MONO_IOMAP.
				if (File.Exists(Path.Combine(elem, "Main.sac")))
					Scripts.Add(new ScriptFile(elem));
				else
					SubLibs.Add(new Lib(elem, this));
			}
			SubLibs.Capacity = SubLibs.Count;
			Scripts.Capacity = Scripts.Count;
		}
		
		internal string LibName
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}
		
		internal Lib ParentLib
		{
			get
			{
				return root;
			}
			set
			{
				root = value;
			}
		}
		
		internal List<Lib> ChildLibs
		{
			get
			{
				return SubLibs;
			}
			set
			{
				SubLibs = value;
			}
		}
		
		internal List<ScriptFile> ChildScripts
		{
			get
			{
				return Scripts;
			}
			set
			{
				Scripts = value;
			}
		}
	}
	
	public delegate void ClearLineAction();
	
	public static class Program
	{
		/// <summary>
		/// The console window's width and height in characters.
		/// </summary>
		public static int WW
		{
			get
			{
				return Console.WindowWidth;
			}
		}
		
		public static int WH
		{
			get
			{
				return Console.WindowHeight;
			}
		}
		
		/// <summary>
		/// No arguments: browse the library in "lib" until a script is picked. Otherwise the first
		/// argument is the script path (optionally with "#label") and the rest are switches.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				object choice = new Lib("lib", null);
				while (!(choice is ScriptFile))
					choice = ((Lib)choice).AskUser();
				((ScriptFile)choice).Start();
				return;
			}
			var fname = args[0];
			MiscData.ExecParams ep;
			try
			{
				// Only the arguments after the script path are switches. A parse error prints its
				// message and exits without running anything.
				ep = CompArgsData.CompArgsData.ParseArgs(args.Skip(1));
			}
			catch (CompArgsData._CompArgException e)
			{
				PABCSystem.PABCSystem.Writeln(e.Message);
				return;
			}
			// The dialog gets the command line with every argument quoted, as it strips " \"!conf\""
			// from it, and gives back the switches chosen there.
			if (ep.help_conf)
				ep = new CompArgsData.ArgsHelpForm(ep, fname, string.Join(" ", args.Select(a => "\"" + a + "\""))).ExecParams;
			if (ep.lib_mode)
			{
				var scr = new StmParser.Script(fname, ep);
				if (ep.debug)
					PABCSystem.PABCSystem.Writeln(scr.ToString());
				// "dir\demo.sac" is precompiled into "dir\demo.lib.sac".
				var lib_fname = Path.ChangeExtension(fname.Split('#')[0], ".lib.sac");
				// The "#label" part is cut off before the extension changes, so the file is named
				// after the script file itself.
				scr.Save(File.Create(lib_fname));
				PABCSystem.PABCSystem.WritelnFormat(LocaleData.LocaleData.Translate("LibSaved"), lib_fname);
			}
			else
				new ScriptExecutor.ScriptExecutionForm(fname, ep);
		}
	}
}
