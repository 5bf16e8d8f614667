using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CompArgsData;
using ScriptExecutor;
using StmParser;
using Xunit;

namespace SAC.Tests
{
	/// <summary>
	/// The script window as a user drives it, started as "SAC.exe main.sac" is: the Running box,
	/// the pause-key chord (pressed through the user32 stand-in, which the window reads) and SetKey.
	/// The end of a script (or closing its window) ends the process, so the script never ends.
	/// </summary>
	public class WindowTests
	{
		static T On<T>(Form form, Func<T> f)
		{
			var call = form.BeginInvoke(f);
			Assert.True(call.AsyncWaitHandle.WaitOne(10000), "the window does not answer");
			return (T)form.EndInvoke(call);
		}

		static void Until(Func<bool> cond, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
		{
			var watch = Stopwatch.StartNew();
			while (!cond())
			{
				Assert.True(watch.ElapsedMilliseconds < 20000, "timed out waiting at line " + line);
				Thread.Sleep(10);
			}
		}

		static F Opened<F>() where F : Form
		{
			F form = null;
			Until(() => (form = Application.OpenForms.OfType<F>().FirstOrDefault()) != null && form.IsHandleCreated);
			return form;
		}

		/// <summary>A click, as the mouse gives it.</summary>
		static void Click(Form form, Control control) => On(form, () => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty }));

		static void Press(bool down, params byte[] keys)
		{
			foreach (var k in keys) OperInputBase.keybd_event(k, 0, down ? 0u : 2u, UIntPtr.Zero);
		}

		static void Chord(params byte[] keys)
		{
			Press(true, keys);
			Thread.Sleep(200);
			Press(false, keys);
		}

		/// <summary>
		/// Waits until the script's thread is paused, as it is long before a user's next click: Mono's
		/// Suspend takes effect a little after it returns, and a Resume before then is lost.
		/// </summary>
		static void Paused(ScriptExecutionForm form, Func<bool> is_running, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
		{
			Until(() => !is_running() && (form.ScriptWorker.ThreadState & System.Threading.ThreadState.Suspended) != 0, line);
		}

		[Fact]
		public void RunningBoxPauseKeysSetKeyAndSusp()
		{
			// The test moves the cursor to x = 1, 2, 3 to let the script go on past each #wait.
			var wait = "Sleep 10\nGetMousePos x y\nJumpIf x <> {0} \"#wait{0}\"\n";
			var chord = "KeyD 17\nKeyD 65\nSleep 200\nKeyU 65\nKeyU 17\n";
			var path = Path.Combine(Sac.Dir("main.sac", "Output \"one\"\nSusp\nOutput \"two\"\n" +
				"#wait1\n" + string.Format(wait, 1) + chord + "#wait2\n" + string.Format(wait, 2) + chord +
				"#wait3\n" + string.Format(wait, 3) + "Output \"three\"\n#idle\nSleep 10\nJump \"#idle\""), "main.sac");
			OperInputBase.SetCursorPos(0, 0);
			var ui = new Thread(() => Program.Main(new[] { path })) { IsBackground = true };
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();

			var form = Opened<ScriptExecutionForm>();
			form.ScriptWorker.IsBackground = form.pause_thr.IsBackground = true;
			var running = On(form, () => form.Controls.OfType<CheckBox>().Single());
			var set_key = On(form, () => form.Controls.OfType<Button>().Single());
			Func<string> output = () => On(form, () => form.Controls.OfType<RichTextBox>().First().Text);
			Func<string> key_list = () => On(form, () => form.Controls.OfType<RichTextBox>().Last().Text);
			Func<bool> is_running = () => On(form, () => running.Checked);
			Paused(form, is_running);
			Assert.Equal("192 : ~\n", key_list());
			Assert.Equal("", output());

			// The Running box starts the script; Susp pauses it and clears the box.
			Click(form, running);
			Until(() => output() == "one\n");
			Paused(form, is_running);
			// The pause chord resumes it.
			Chord(192);
			Until(() => output() == "one\ntwo\n" && is_running());
			// SetKey takes the chord that the script presses next; the key list names its keys.
			Click(form, set_key);
			// Once the capture has paused the pause-key monitor, it is watching for the chord.
			Until(() => !On(form, () => set_key.Enabled) && (form.pause_thr.ThreadState & System.Threading.ThreadState.Suspended) != 0);
			OperInputBase.SetCursorPos(1, 0);
			Until(() => key_list() == "17 : Ctrl\n65 : A\n" && On(form, () => set_key.Enabled && running.Enabled));
			// The script pressing the new chord pauses itself; the box resumes it.
			OperInputBase.SetCursorPos(2, 0);
			Paused(form, is_running);
			OperInputBase.SetCursorPos(3, 0);
			Thread.Sleep(300);
			Assert.Equal("one\ntwo\n", output());
			Click(form, running);
			Until(() => output() == "one\ntwo\nthree\n");
		}
	}
}
