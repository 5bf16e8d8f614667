/*
 * Pauses and resumes a script worker thread when the user presses and releases a chosen
 * combination of keys, and lets the user record that combination. Key state comes from the
 * NGetKeyState delegate, with bit 0x80 meaning the key is down. MonitorPauseKeys runs an endless
 * loop that alternates between a stopped phase and a running phase. OnSetKeyClick suspends that
 * loop while it replaces the shared key list. n_pause_keys and Form.pause_keys are kept pointing
 * at the same list. Changes to controls from other threads go through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static PABCSystem.PABCSystem;
using System.Windows.Forms;

namespace ScriptExecutor {
	/// <summary>
	/// Reads a key's state as GetKeyState does: bit 0x80 set while the key is down.
	/// </summary>
	public delegate byte KeyStateReader(byte key);
	public delegate void KeyListRefresher();

	public class ScriptExecutionController {
		public ScriptExecutionForm Form;
		public RichTextBox Output;
		public CheckBox Running;
		public Button SetKey;
		public RichTextBox KeyList;
		public KeyStateReader NGetKeyState;
		public List<byte> n_pause_keys;
		public KeyListRefresher UpdateKeyList;

		public void ResetState() {}

		public void MonitorPauseKeys() {
			bool allow_pauses = true;
			PauseKeyMatcher matcher;
			IEnumerable<byte> pressed_keys;
			while (true) {
				try {
					matcher = new PauseKeyMatcher();
					matcher.Controller = this;
					matcher.CurrentKeys = new List<byte>();
					// This query is lazy, so each ToList below polls all 256 key codes again.
					// CurrentKeys starts empty, so the first check sees every pause key as not
					// held.
					pressed_keys = SeqGen(256, p1 => (byte)p1).Where(k => (NGetKeyState(k) & 0x80) == 0x80);
					// Waits until every pause key is down at once, or until Running is checked
					// from somewhere else.
					while (Form.pause_keys.Any(matcher.IsNotHeldForPause) && !Running.Checked) {
						Sleep(1);
						matcher.CurrentKeys = pressed_keys.ToList();
					}
					// Then waits until all of them are released, so the toggle fires on release
					// and not on press.
					while (Form.pause_keys.Any(matcher.IsHeldForPause) && !Running.Checked) {
						Sleep(1);
						matcher.CurrentKeys = pressed_keys.ToList();
					}
					// Checked again because the user may have ticked the box during the waits;
					// this avoids a second Resume.
					if (!Running.Checked)
					{
						Form.ScriptWorker.Resume();
						Running.Invoke(new Action(() => {
							Running.Checked = true;
						}));
					}
					// This is the same two-phase wait in the running state; allow_pauses is never
					// set to false here.
					while (Form.pause_keys.Any(matcher.IsNotHeld) && allow_pauses && Running.Checked) {
						Sleep(1);
						matcher.CurrentKeys = pressed_keys.ToList();
					}
					while (Form.pause_keys.Any(matcher.IsHeld) && allow_pauses && Running.Checked) {
						Sleep(1);
						matcher.CurrentKeys = pressed_keys.ToList();
					}
					if (Running.Checked)
					{
						Form.ScriptWorker.Suspend();
						Running.Invoke(new Action(() => {
							Running.Checked = false;
						}));
					}
				} catch (Exception ex) {
					// On any failure the exception is printed, the program waits for an input line
					// and then halts.
					Writeln(ex);
					Readln();
					Halt();
				}
			}
		}

		public void OnSetKeyClick(object sender, EventArgs e) {
			// Capture runs on its own thread so the UI thread stays free to run the Invoke calls
			// below.
			new Thread(() =>
				{
					if (SetKey.Enabled)
					{
						// The lock stops two captures from overlapping.
						lock (n_pause_keys)
						{
							// The controls are changed through Invoke because this thread is not the UI
							// thread.
							Running.Invoke(new Action(() => {
								SetKey.Enabled = false;
								Running.Enabled = false;
								Running.AutoCheck = false;
								KeyList.Focus();
							}));
							// The monitor thread is suspended so that keys pressed while recording
							// are not taken as a pause toggle.
							Form.pause_thr.Suspend();
							IEnumerable<byte> pressed_keys = SeqGen(256, p1 => (byte)p1).Where(k => (NGetKeyState(k) & 0x80) == 0x80);
							// Waits until no key is down, then until at least one key is.
							while (pressed_keys.Any())
								Sleep(1);
							while (!pressed_keys.Any())
								Sleep(1);
							List<byte> pk = pressed_keys.ToList();
							HashSet<byte> npk = new HashSet<byte>();
							// The combination is the union of every key seen down, polled every 10
							// ms, until all are released. For example, holding 17 and then
							// pressing 65 gives [17, 65] in sorted order.
							while (pk.Any()) {
								npk.UnionWith(pk);
								// A new list is filled, since the suspended pause thread may be
								// enumerating the old one.
								n_pause_keys = Form.pause_keys = new List<byte>();
								n_pause_keys.AddRange(npk.OrderBy(k => k));
								KeyList.Invoke(UpdateKeyList);
								Sleep(10);
								pk = pressed_keys.ToList();
							}
							Form.pause_thr.Resume();
							Running.Invoke(new Action(() => {
								Running.AutoCheck = true;
								SetKey.Enabled = true;
								Running.Enabled = true;
							}));
						}
					}
				}).Start();
		}

		public void OnRunningCheckedChanged(object sender, EventArgs e) {
			// Running is disabled during key capture, so toggles made then leave the worker alone.
			if (Running.Enabled) {
				if (Running.Checked)
					Form.ScriptWorker.Resume();
				else
					Form.ScriptWorker.Suspend();
			}
		}

		public void ExecuteScript() {
			try {
				// The worker is suspended before Execute. If this runs on that thread, the script
				// starts only after a Resume.
				Form.ScriptWorker.Suspend();
				Form.ScriptInstance.Execute();
			} catch (Exception ex) {
				Writeln(ex);
				Readln();
				Halt();
			}
		}

		public void AppendOutput(string s) {
			var writer = new OutputLineWriter();
			writer.Controller = this;
			writer.Line = s;
			// The line is wrapped in an OutputLineWriter so the append runs on the UI thread.
			Output.Invoke(new Action(writer.AppendLine));
		}

		public void UpdateKeyListText() {
			string keysText = "";
			foreach (var i in n_pause_keys) {
				keysText += $"{i} : ";
				switch (i) {
					case 9: {
						keysText += "Tab";
						break;
					}
					// Codes 65–90 and 48–57 are shown as their ANSI character, so 65 becomes "65 :
					// A". Code 98 matches a later case and becomes "NUMPAD2".
					case > 64 and <= 90:
					case > 47 and <= 57: {
						keysText += ChrAnsi(i).ToString();
						break;
					}
					case 192: {
						keysText += "~";
						break;
					}
					case 20: {
						keysText += "CapsLock";
						break;
					}
					case 27: {
						keysText += "Esc";
						break;
					}
					case 91: {
						keysText += "Win";
						break;
					}
					case 144: {
						keysText += "NumLock";
						break;
					}
					case > 95 and <= 105: {
						keysText += $"NUMPAD{i - 96}";
						break;
					}
					case 16: {
						keysText += "Shift";
						break;
					}
					case 160: {
						keysText += "LShift";
						break;
					}
					case 161: {
						keysText += "RShift";
						break;
					}
					case 17: {
						keysText += "Ctrl";
						break;
					}
					case 162: {
						keysText += "LCtrl";
						break;
					}
					case 163: {
						keysText += "RCtrl";
						break;
					}
					case 18: {
						keysText += "Alt";
						break;
					}
					case 164: {
						keysText += "LAlt";
						break;
					}
					case 165: {
						keysText += "RAlt";
						break;
					}
					default: {
						keysText += "?";
						break;
					}
				}
				keysText += "\n";
			}
			// Each line takes 13 pixels plus 5. The trailing "\n" adds one empty part, so two keys
			// give 3 × 13 + 5 = 44. The height is capped so the list ends no lower than Output's
			// bottom edge.
			KeyList.Height = Math.Min(keysText.Split('\n').Length * 13 + 5, Output.Height - KeyList.Top + Output.Top);
			KeyList.Text = keysText;
		}

		public void SuspendKeyThread() {
			Running.Invoke(new Action(() => {
				Running.Checked = false;
			}));
			// The checkbox is cleared first; then the calling thread suspends itself.
			Thread.CurrentThread.Suspend();
		}

		public ScriptExecutionController() { ResetState(); }
	}

	public class PauseKeyMatcher {
		public List<byte> CurrentKeys;
		public ScriptExecutionController Controller;
		public void ResetState() {}
		public bool IsHeld(byte k) {
			return CurrentKeys.Contains(k);
		}
		public bool IsNotHeld(byte k) {
			return !CurrentKeys.Contains(k);
		}
		public bool IsHeldForPause(byte k) {
			return CurrentKeys.Contains(k);
		}
		public bool IsNotHeldForPause(byte k) {
			return !CurrentKeys.Contains(k);
		}
		public PauseKeyMatcher() { ResetState(); }
	}

	public class OutputLineWriter {
		public string Line;
		public ScriptExecutionController Controller;
		public void ResetState() { if (string.IsNullOrEmpty(Line)) Line = ""; }
		public void AppendLine() {
			Controller.Output.Text = Controller.Output.Text + (Line + "\n");
		}
		public OutputLineWriter() { ResetState(); }
	}
}
