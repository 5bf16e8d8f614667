using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CompArgsData;
using Xunit;

namespace SAC.Tests
{
	public class StartTests
	{
		[Fact]
		public void BrowserListsPicksAndGoesBack()
		{
			var lib = Path.Combine(Sac.Dir("lib/A/Main.sac", "Output \"A\"", "lib/B/C/Main.sac", "Output \"C\""), "lib");
			var output = new StringWriter();
			var (stdin, stdout) = (Console.In, Console.Out);
			Console.SetIn(new StringReader("B\n7\nzzz\n-1\n1\n"));
			Console.SetOut(output);
			try
			{
				var root = new Lib(lib, null);
				var b = (Lib)root.AskUser();
				Assert.Equal("C", b.Scripts.Single().name);
				Assert.Same(root, b.AskUser());
				Assert.Equal("A", ((ScriptFile)root.AskUser()).name);
			}
			finally
			{
				Console.SetIn(stdin);
				Console.SetOut(stdout);
			}
			var text = output.ToString();
			Assert.Contains("0. B", text);
			Assert.Contains("1. A", text);
			Assert.Contains("There is no entry number 7.", text);
			Assert.Contains("\"zzz\" is no name or number in this list.", text);
		}

		[Fact]
		public void ParsesSwitches()
		{
			var ep = CompArgsData.CompArgsData.ParseArgs(new[] { "!debug", "\"!supr\"", "!lib_m=false" });
			Assert.True(ep.debug && ep.SupprIO && !ep.lib_mode && !ep.help_conf);
			Assert.Throws<UndefinedCompArgNameException>(() => CompArgsData.CompArgsData.ParseArgs(new[] { "!fast" }));
			Assert.Throws<CannotParseBoolArgException>(() => CompArgsData.CompArgsData.ParseArgs(new[] { "!conf=maybe" }));
		}

		static Process Start(string dir, params string[] args)
		{
			var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
			{
				WorkingDirectory = dir,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(psi);
		}

		static string Sac_exe(string dir, params string[] args)
		{
			using (var p = Start(dir, args))
			{
				var text = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return text;
			}
		}

		[Fact]
		public void LibModeWritesAPrecompiledScriptThatRunsTheSame()
		{
			var dir = Sac.Dir("s/demo.sac", "!FRef \"sub.sac\"\n!SngDef i=Num\ni=0\n#loop\ni=i+1\nCall \"sub.sac#show\"\nJumpIf i < 3 \"#loop\"", "s/sub.sac", "#show\nOutput \"i=\"+Str(i)",
				"s/two.sac", "Call \"#s\"\nCall \"#s\"\nGetKey 90 k\nJump \"#e\"+Str(k)\n#e0\nOutput \"e\"\nHalt\n#s\nOutput \"s\"\nReturn");
			var text = Sac_exe(dir, "s\\demo.sac", "!lib_m", "!debug");
			Assert.Contains("JumpIf i < 3 \"demo.sac#loop\"\nReturn //Const", text);
			Assert.Contains("demo.lib.sac", text);
			var lib = Path.Combine(dir, "s", "demo.lib.sac");
			Assert.StartsWith("!PreComp=", File.ReadAllText(lib));
			Assert.Equal(new[] { "i=1", "i=2", "i=3" }, Sac.Run(Path.Combine(dir, "s", "demo.sac")));
			Assert.Equal(new[] { "i=1", "i=2", "i=3" }, Sac.Run(lib));
			// A computed label, reached after two calls, in the file it is read from.
			Sac_exe(dir, "s\\two.sac", "!lib_m");
			Assert.Equal(new[] { "s", "s", "e" }, Sac.Run(Path.Combine(dir, "s", "two.lib.sac")));
			Assert.Contains("Error parsing compiller arg", Sac_exe(dir, "s\\demo.sac", "!fast"));
		}

		static string Tool(string name, string args)
		{
			using (var p = Process.Start(new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				var text = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return text.Trim();
			}
		}

		static string Xdotool(string args) => Tool("xdotool", args);

		/// <summary>
		/// The browser in a terminal (tmux): in a sub-library, a wrong answer's message takes the place
		/// of the prompt line, as at the top level.
		/// </summary>
		[Fact]
		public void BrowserClearsTheWrongAnswerInASubLibrary()
		{
			var dir = Sac.Dir("lib/Games/A/Main.sac", "Output \"A\"", "lib/Games/B/Main.sac", "Output \"B\"");
			var tmux = "-L sac-test-" + Guid.NewGuid().ToString("N");
			Tool("tmux", $"{tmux} new-session -d -x 100 -y 30 -c {dir} \"MONO_IOMAP=all mono '{typeof(Program).Assembly.Location}'\"");
			Func<string, string> shown = text =>
			{
				var screen = "";
				for (var i = 0; i < 200 && !(screen = Tool("tmux", tmux + " capture-pane -p")).Contains(text); i++)
					Thread.Sleep(100);
				return screen;
			};
			try
			{
				shown("Name or number:");
				Tool("tmux", tmux + " send-keys games Enter");
				shown("-1. back");
				Tool("tmux", tmux + " send-keys 9 Enter");
				shown("There is no entry number 9.");
				Tool("tmux", tmux + " send-keys 7 Enter");
				Assert.DoesNotContain("Name or number: 9", shown("There is no entry number 7."));
			}
			finally
			{
				Tool("tmux", tmux + " kill-server");
			}
		}

		/// <summary>
		/// Clicks and keys go to the dialog through the X server (xdotool), as a user's would.
		/// </summary>
		[Fact]
		public void SwitchesDialogTicksTypesAndRuns()
		{
			var dir = Sac.Dir("s/demo.sac", "Output \"hi\"");
			using (var sac = Start(dir, "s\\demo.sac", "!conf"))
			{
				var window = "";
				for (var i = 0; i < 200 && (window = Xdotool("search --name \"^SAC: switches$\"")) == ""; i++)
					Thread.Sleep(100);
				Thread.Sleep(1000);
				// Tick !debug; type !lib_m at the end of the command line; Tab to Run and press it.
				Xdotool($"mousemove --window {window} 16 46 click 1");
				Thread.Sleep(300);
				Xdotool($"mousemove --window {window} 40 130 click 1");
				Xdotool("key End");
				Xdotool("type \" !lib_m\"");
				Thread.Sleep(300);
				Xdotool("key Tab");
				Xdotool("key space");
				Assert.True(sac.WaitForExit(20000));
				var text = sac.StandardOutput.ReadToEnd();
				Assert.Contains("Output \"hi\" //Const", text);
				Assert.Contains("demo.lib.sac", text);
				Assert.True(File.Exists(Path.Combine(dir, "s", "demo.lib.sac")));
			}
		}
	}
}
