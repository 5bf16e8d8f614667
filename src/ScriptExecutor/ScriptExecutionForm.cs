/*
 * Runs a compiled script in a window. The constructor loads a StmParser.Script and builds the
 * output box, run checkbox and pause-key controls, wiring them to a ScriptExecutionController. It
 * hooks the script's output and suspend events to the controller, and its stop event to Halt. It
 * then starts the script and pause-key monitor threads and blocks in Application.Run until the
 * window closes.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace ScriptExecutor
{
	public class ScriptExecutionForm : Form
	{
		internal StmParser.Script ScriptInstance;
		internal Thread ScriptWorker;
		internal Thread pause_thr;
		/// <summary>
		/// Static, so every instance shares it; InitPauseKeys rebuilds it each time a form is
		/// created.
		/// </summary>
		internal static byte[] PauseKeyBytes;
		internal List<byte> pause_keys;
		internal Thread form_thr;
        
		[DllImport("User32.dll", CharSet = CharSet.Ansi)]
		public static extern byte GetKeyState(byte nVirtKey);
		
		/// <summary>
		/// Resets the pause keys to the single code 192, and the list built from it is given to the
		/// controller as n_pause_keys.
		/// </summary>
		public void InitPauseKeys()
		{
			System.Array.Resize(ref PauseKeyBytes, 1);
			PauseKeyBytes[0] = 192;
			pause_keys = PABCSystem.PABCSystem.Lst<byte>(PauseKeyBytes);
		}
        
		internal ScriptExecutionForm(string entry_point, MiscData.ExecParams ep)
		{
			InitPauseKeys();
			try
			{
				var controller = new ScriptExecutionController();
				controller.Form = this;
				// Any failure here or in the setup below goes to the catch, which prints it, waits
				// for Enter and halts.
				ScriptInstance = new StmParser.Script(entry_point, ep);
				// !debug prints the compiled script's listing before the run.
				if (ep.debug)
					PABCSystem.PABCSystem.Writeln(ScriptInstance.ToString());
				ScriptWorker = new Thread(controller.ExecuteScript);
				// The constructing thread is the one that runs Application.Run below, so it is the
				// UI thread.
				form_thr = Thread.CurrentThread;
				
				controller.Output = new RichTextBox();
				controller.Form.Controls.Add(controller.Output);
				controller.Output.ReadOnly = true;
				controller.Output.WordWrap = false;
				controller.Output.Font = new System.Drawing.Font("Courier New", 8.000000f);
				controller.Output.Multiline = true;
				var graphics = controller.Form.CreateGraphics();
				var char_size = graphics.MeasureString(" ", controller.Output.Font);
				graphics.Dispose();
				// Sized to 80 by 30 characters as measured from one space, e.g. a 7-pixel space
				// gives a width of 560.
				var output_width = PABCSystem.PABCSystem.Ceil(char_size.Width * 80.000000f);
				var output_height = PABCSystem.PABCSystem.Ceil(char_size.Height * 30.000000f);
				controller.Output.Bounds = new System.Drawing.Rectangle(10, 10, output_width, output_height);
				
				controller.Running = new CheckBox();
				controller.Form.Controls.Add(controller.Running);
				controller.Running.AutoSize = true;
				controller.Running.Text = LocaleData.LocaleData.Translate("Running");
				controller.Running.Checked = false;
				controller.Running.Top = 10;
				controller.Running.Left = controller.Output.Right + 10;
				
				controller.SetKey = new Button();
				controller.Form.Controls.Add(controller.SetKey);
				controller.SetKey.AutoSize = true;
				controller.SetKey.Text = LocaleData.LocaleData.Translate("SetKey");
				controller.SetKey.Top = 10;
				controller.SetKey.Left = controller.Running.Right + 10;
				controller.Running.Top += (controller.SetKey.Height - controller.Running.Height) / 2;
				
				controller.KeyList = new RichTextBox();
				controller.Form.Controls.Add(controller.KeyList);
				controller.KeyList.Top = controller.SetKey.Bottom + 10;
				controller.KeyList.Left = controller.Running.Left;
				controller.KeyList.Width = controller.SetKey.Right - controller.KeyList.Left;
				controller.KeyList.ReadOnly = true;
				controller.KeyList.WordWrap = false;
				controller.KeyList.Multiline = true;
				
				controller.Running.Click += controller.OnRunningCheckedChanged;
				controller.NGetKeyState = new KeyStateReader(GetKeyState);
				controller.n_pause_keys = pause_keys;
				controller.UpdateKeyList = new KeyListRefresher(controller.UpdateKeyListText);
				controller.UpdateKeyList.Invoke();
				controller.SetKey.Click += controller.OnSetKeyClick;
				
				controller.Form.Icon = new System.Drawing.Icon(PABCSystem.PABCSystem.GetResourceStream("Icon.ico"));
				controller.Form.FormBorderStyle = FormBorderStyle.Fixed3D;
				controller.Form.Closing += OnClosing;
				controller.Form.Width = controller.SetKey.Right + 25;
				controller.Form.Height = controller.Output.Bottom + 48;
				
				var separators = new char[] { '#' };
				// The title uses the full path before the first '#'. If the path has a "\lib\"
				// folder, everything from the first "lib" segment on is kept, so
				// "C:\sac\lib\games\demo\Main.sac" becomes "SAC: lib\games\demo\Main.sac".
				// Otherwise only the file name is kept, as in "SAC: Main.sac".
				controller.Form.Text = System.IO.Path.GetFullPath(entry_point.Split(separators, 2)[0]);
				if (controller.Form.Text.ToLower().Contains("\\lib\\"))
				{
					var parts = controller.Form.Text.Split('\\');
					var lib_parts = Enumerable.SkipWhile(parts, IsNotLibFolder);
					controller.Form.Text = "SAC: " + PABCSystem_implementation______.PABCSystem_implementation______.JoinIntoString(lib_parts, "\\");
				}
				else
				{
					var parts = controller.Form.Text.Split('\\');
					controller.Form.Text = "SAC: " + Enumerable.Last<string>(parts);
				}
				
				pause_thr = new Thread(controller.MonitorPauseKeys);
				// The handlers are attached before either thread starts, so events raised as soon
				// as the script runs still reach them.
				ScriptInstance.OutputSink += controller.AppendOutput;
				ScriptInstance.susp_called += controller.SuspendKeyThread;
				ScriptInstance.stoped += PABCSystem.PABCSystem.Halt;
				ScriptWorker.Start();
				pause_thr.Start();
				Application.Run(controller.Form);
			}
			catch(Exception e)
			{
				PABCSystem.PABCSystem.Writeln(e);
				PABCSystem.PABCSystem.Readln();
				PABCSystem.PABCSystem.Halt();
			}
		}
		
		protected internal ScriptExecutionForm()
		{
			InitPauseKeys();
		}
		
		
		protected internal StmParser.Script Script
		{
			get
			{
				return ScriptInstance;
			}
			set
			{
				ScriptInstance = value;
			}
		}
		
		protected internal Thread ScriptThread
		{
			get
			{
				return ScriptWorker;
			}
			set
			{
				ScriptWorker = value;
			}
		}
		
		protected internal Thread FormThread
		{
			get
			{
				return form_thr;
			}
			set
			{
				form_thr = value;
			}
		}
		
		protected internal List<byte> PauseKeys
		{
			get
			{
				return pause_keys;
			}
			set
			{
				pause_keys = value;
			}
		}
		
		protected internal Thread PauseThread
		{
			get
			{
				return pause_thr;
			}
			set
			{
				pause_thr = value;
			}
		}
		
		/// <summary>
		/// Closing the window calls Halt instead of only ending the message loop.
		/// </summary>
		protected internal void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			PABCSystem.PABCSystem.Halt();
		}
		
		/// <summary>
		/// Used with SkipWhile to build the title; the check ignores case, so "Lib" also marks
		/// where the kept part starts.
		/// </summary>
		protected internal bool IsNotLibFolder(string a)
		{
			return a.ToLower() != "lib";
		}
	}
}
