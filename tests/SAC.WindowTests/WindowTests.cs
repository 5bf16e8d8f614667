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

		/// <summary>A click on a check box, as the mouse gives it.</summary>
		static void Click(Form form, CheckBox box) => On(form, () => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty }));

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

		[Fact]
		public void RunningBoxPauseKeysSetKeyAndSusp()
		{
			var path = Path.Combine(Sac.Dir("main.sac", "Output \"one\"\nSusp\nOutput \"two\"\nSusp\nKeyD 17\nKeyD 65\nSleep 50\nKeyU 65\nKeyU 17\nOutput \"three\"\n#idle\nSleep 10\nJump \"#idle\""), "main.sac");
			var ui = new Thread(() => Program.Main(new[] { path })) { IsBackground = true };
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();

			var form = Opened<ScriptExecutionForm>();
			form.ScriptWorker.IsBackground = form.pause_thr.IsBackground = true;
			Until(() => (form.ScriptWorker.ThreadState & System.Threading.ThreadState.Suspended) != 0);
			var running = On(form, () => form.Controls.OfType<CheckBox>().Single());
			Func<string> output = () => On(form, () => form.Controls.OfType<RichTextBox>().First().Text);
			Func<string> key_list = () => On(form, () => form.Controls.OfType<RichTextBox>().Last().Text);
			Func<bool> is_running = () => On(form, () => running.Checked);
			Assert.Equal("192 : ~\n", key_list());
			Assert.False(is_running());
			Assert.Equal("", output());

			// The Running box starts the script; Susp pauses it and clears the box.
			Click(form, running);
			Until(() => output() == "one\n" && !is_running());
			// The pause chord resumes it.
			Chord(192);
			Until(() => output() == "one\ntwo\n" && !is_running());
			// A new chord (as SetKey leaves it; SetKey's own capture thread races Mono's text boxes
			// too often to be driven here): the key list names its keys.
			var controller = (ScriptExecutionController)form.ScriptInstance.OutputSink.Target;
			On(form, () => { form.pause_keys.Clear(); form.pause_keys.AddRange(new byte[] { 17, 65 }); controller.UpdateKeyList(); return 0; });
			Assert.Equal("17 : Ctrl\n65 : A\n", key_list());
			// The script pressing the new chord pauses itself; the box resumes it.
			Click(form, running);
			Until(() => !is_running());
			Click(form, running);
			Until(() => output() == "one\ntwo\nthree\n");
		}
	}
}
