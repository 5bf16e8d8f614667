using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ExprParser;

namespace StmParser {
	///<summary>
	///Ошибка: у операторов "Key" и "Mouse" второе значение не 1 (нажать), 2 (отпустить) или 3 (нажать и отпустить).
	///</summary>
	public class InvalidKeyActionException : FileCompilingException {
		public InvalidKeyActionException(object Sender, int action) : base(Sender, $"key action {action} is not 1 (down), 2 (up) or 3 (press)", new KeyValuePair<string, object>("action", action)) {}
	}

	///<summary>
	///Общая часть операторов ввода в программе на языке SAC: обращение к клавиатуре и мыши через user32 или, в режиме "!supr", к Script.SupprIO.
	///</summary>
	public abstract class OperInputBase : OperStmBase {
		[DllImport("User32.dll")]
		public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
		[DllImport("User32.dll")]
		public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, UIntPtr dwExtraInfo);
		[DllImport("User32.dll")]
		public static extern bool SetCursorPos(int X, int Y);
		[DllImport("User32.dll")]
		public static extern bool GetCursorPos(out System.Drawing.Point lpPoint);
		[DllImport("User32.dll")]
		public static extern short GetKeyState(int nVirtKey);

		// mouse_event's "down" flag for each mouse button by its virtual-key code (1 left, 2 right,
		// 4 middle, 5 and 6 the X buttons); 0 where the code is no mouse button. The "up" flag is
		// the next bit.
		internal static readonly uint[] MouseDownFlags = { 0, 0x02, 0x08, 0, 0x20, 0x80, 0x80 };

		internal static int KeyCode(Script scr, double n) {
			int code = NumToInt(null, n);
			if (code < 0 || code > 255) throw new InvalidKeyCodeException(scr, code);
			return code;
		}

		internal static int MouseCode(Script scr, double n) {
			int code = NumToInt(null, n);
			if (code < 0 || code >= MouseDownFlags.Length || MouseDownFlags[code] == 0) throw new InvalidMouseKeyCodeException(scr, code);
			return code;
		}

		internal static void SetButton(ExecutingContext ec, bool mouse, int code, bool down) {
			if (ec.scr.settings.SupprIO) {
				byte[] ks = ec.scr.SupprIO.KeyStates;
				// As in Windows, bit 0x80 is "down" and the toggle bit 0x01 flips each time the key
				// goes down from up.
				if (!down) ks[code] &= 0x01;
				else if ((ks[code] & 0x80) == 0) ks[code] = (byte)((ks[code] ^ 0x01) | 0x80);
			}
			else if (mouse)
				// XBUTTON1 and XBUTTON2 (codes 5 and 6) share their flags and are told apart by
				// dwData 1 or 2.
				mouse_event(down ? MouseDownFlags[code] : MouseDownFlags[code] << 1, 0, 0, code >= 5 ? (uint)(code - 4) : 0, UIntPtr.Zero);
			else
				// 2 is KEYEVENTF_KEYUP.
				keybd_event((byte)code, 0, down ? 0u : 2u, UIntPtr.Zero);
		}

		///<summary>
		///Нажимает (kind 2), отпускает (kind 3) или нажимает и отпускает (kind 4) клавишу или кнопку мыши.
		///</summary>
		internal static void Press(ExecutingContext ec, bool mouse, int kind, int code) {
			if (kind != 3) SetButton(ec, mouse, code, true);
			if (kind != 2) SetButton(ec, mouse, code, false);
		}

		///<summary>
		///Состояние клавиши в байте: 0x80 - нажата, 0x01 - переключена.
		///</summary>
		internal static byte GetState(ExecutingContext ec, int code)
			=> ec.scr.settings.SupprIO ? ec.scr.SupprIO.KeyStates[code] : (byte)GetKeyState(code);

		internal static void SetPos(ExecutingContext ec, int x, int y) {
			if (ec.scr.settings.SupprIO) {
				ec.scr.SupprIO.MouseX = x;
				ec.scr.SupprIO.MouseY = y;
			}
			else SetCursorPos(x, y);
		}

		internal static void GetPos(ExecutingContext ec, out int x, out int y) {
			if (ec.scr.settings.SupprIO) {
				x = ec.scr.SupprIO.MouseX;
				y = ec.scr.SupprIO.MouseY;
			}
			else {
				GetCursorPos(out System.Drawing.Point p);
				x = p.X;
				y = p.Y;
			}
		}

		// A getter's variable holds a number afterwards, as after Random.
		internal static void MarkNumVar(string vn, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) {
			nvn.Add(vn);
			svn.Remove(vn);
			if (ovn != null) ovn.Remove(vn);
		}

		protected T Placed<T>(T s) where T : StmBase {
			s.Block = Block;
			s.Script = Script;
			return s;
		}
	}

	///<summary>
	///Общая часть операторов клавиш ("Key", "KeyD", "KeyU", "KeyP") и кнопок мыши ("Mouse", "MouseD", "MouseU", "MouseP").
	///</summary>
	public abstract class OperButtonBase : OperInputBase {
		///<summary>
		///Виртуальный код клавиши или кнопки мыши.
		///</summary>
		public InputNValue Code;
		///<summary>
		///Только у "Key" и "Mouse": 1 - нажать, 2 - отпустить, 3 - нажать и отпустить; у остальных null.
		///</summary>
		public InputNValue Action;
		public bool mouse;
		///<summary>
		///Вид оператора, как его пишет Save: 1 - с действием, 2 - нажать, 3 - отпустить, 4 - нажать и отпустить.
		///</summary>
		public byte kind;

		protected OperButtonBase(bool mouse, byte kind) {
			this.mouse = mouse;
			this.kind = kind;
		}

		protected OperButtonBase(StmBlock sb, string[] par, bool mouse, byte kind) : this(mouse, kind) {
			int count = kind == 1 ? 3 : 2;
			if (par.Length < count) throw new InsufficientStmParamCount(sb.Script, count, par);
			this.Code = new DInputNValue(par[1]);
			if (kind == 1) this.Action = new DInputNValue(par[2]);
		}

		internal static int ActionKind(Script scr, double a) {
			int t = NumToInt(null, a);
			if (t < 1 || t > 3) throw new InvalidKeyActionException(scr, t);
			return t + 1;
		}

		internal void Calc(ExecutingContext ec) {
			int code = mouse ? MouseCode(ec.scr, Code.res) : KeyCode(ec.scr, Code.res);
			Press(ec, mouse, kind == 1 ? ActionKind(ec.scr, Action.res) : kind, code);
		}

		internal static OperButtonBase Create(bool mouse, int kind) {
			switch (kind) {
				case 2: return mouse ? new OperMouseDown() : (OperButtonBase)new OperKeyDown();
				case 3: return mouse ? new OperMouseUp() : (OperButtonBase)new OperKeyUp();
				default: return mouse ? new OperMousePress() : (OperButtonBase)new OperKeyPress();
			}
		}

		internal static OperConstButtonBase CreateConst(bool mouse, int kind) {
			switch (kind) {
				case 2: return mouse ? new OperConstMouseDown() : (OperConstButtonBase)new OperConstKeyDown();
				case 3: return mouse ? new OperConstMouseUp() : (OperConstButtonBase)new OperConstKeyUp();
				default: return mouse ? new OperConstMousePress() : (OperConstButtonBase)new OperConstKeyPress();
			}
		}

		///<summary>
		///Оптимизирует оператор, создавая на основе данного экземпляра новый, с оптимизированными входными выражениями.
		///</summary>
		public StmBase Simplify(InputNValue nc, InputNValue na) {
			// A static action turns Key/Mouse into the operator of that action, which is then
			// simplified in turn.
			if (na is SInputNValue) {
				OperButtonBase res = Placed(Create(mouse, ActionKind(null, na.res)));
				res.Code = nc;
				return res.Simplify(nc, null);
			}
			// A static code is checked once here and turned into the constant kind, so a wrong
			// literal fails during optimization, not at run time.
			if (kind != 1 && nc is SInputNValue) {
				OperConstButtonBase res = Placed(CreateConst(mouse, kind));
				res.Code = mouse ? MouseCode(null, nc.res) : KeyCode(null, nc.res);
				return res;
			}
			if (nc == Code && na == Action) return this;
			OperButtonBase n = (OperButtonBase)MemberwiseClone();
			n.Code = nc;
			n.Action = na;
			return n;
		}

		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
			=> this.Simplify(Code.Optimize(nvn, svn), Action?.Optimize(nvn, svn));

		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
			=> this.Simplify(Code.FinalOptimize(nvn, svn, ovn), Action?.FinalOptimize(nvn, svn, ovn));

		public override OptExprWrapper[] FindVarUsages(string vn) {
			if (kind == 1) return new OptExprWrapper[] { Code.FindVarUsages(vn), Action.FindVarUsages(vn) };
			return new OptExprWrapper[] { Code.FindVarUsages(vn) };
		}

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			// Group 1 is the keyboard, 2 the mouse; the kind byte follows.
			bw.Write((byte)(mouse ? 2 : 1));
			bw.Write(kind);
			Code.Save(bw);
			if (kind == 1) Action.Save(bw);
		}

		internal OperStmBase LoadParams(BinaryReader br) {
			Code = InputNValue.Load(br);
			if (kind == 1) Action = InputNValue.Load(br);
			return this;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			return new Action<ExecutingContext>[] { Code.GetCalc(), Action?.GetCalc(), this.Calc };
		}

		internal static string Name(bool mouse, int kind) => (mouse ? "Mouse" : "Key") + new[] { "", "D", "U", "P" }[kind - 1];

		public override string ToString() {
			if (kind == 1) return $"{Name(mouse, kind)} {Code} {Action}";
			return $"{Name(mouse, kind)} {Code}";
		}
	}

	///<summary>
	///Общая часть операторов клавиш и кнопок мыши с постоянным кодом.
	///</summary>
	public abstract class OperConstButtonBase : OperInputBase {
		public int Code;
		public bool mouse;
		public byte kind;

		protected OperConstButtonBase(bool mouse, byte kind) {
			this.mouse = mouse;
			this.kind = kind;
		}

		internal void Calc(ExecutingContext ec) => Press(ec, mouse, kind, Code);

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			bw.Write((byte)(mouse ? 2 : 1));
			// Constant kinds are the kind plus 128.
			bw.Write((byte)(kind + 128));
			bw.Write(Code);
		}

		internal OperStmBase LoadParams(BinaryReader br) {
			Code = br.ReadInt32();
			return this;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			return new Action<ExecutingContext>[] { this.Calc };
		}

		public override string ToString() => $"{OperButtonBase.Name(mouse, kind)} {Code} //Const";
	}

	///<summary>
	///Оператор "Key код действие": действие 1 нажимает клавишу, 2 отпускает, 3 нажимает и отпускает.
	///</summary>
	public sealed class OperKey : OperButtonBase {
		public OperKey(StmBlock sb, string[] par) : base(sb, par, false, 1) {}
		protected internal OperKey() : base(false, 1) {}
		public static OperStmBase Load(BinaryReader br) => new OperKey().LoadParams(br);
	}

	///<summary>
	///Оператор "KeyD код": нажимает клавишу.
	///</summary>
	public sealed class OperKeyDown : OperButtonBase {
		public OperKeyDown(StmBlock sb, string[] par) : base(sb, par, false, 2) {}
		protected internal OperKeyDown() : base(false, 2) {}
		public static OperStmBase Load(BinaryReader br) => new OperKeyDown().LoadParams(br);
	}

	///<summary>
	///Оператор "KeyU код": отпускает клавишу.
	///</summary>
	public sealed class OperKeyUp : OperButtonBase {
		public OperKeyUp(StmBlock sb, string[] par) : base(sb, par, false, 3) {}
		protected internal OperKeyUp() : base(false, 3) {}
		public static OperStmBase Load(BinaryReader br) => new OperKeyUp().LoadParams(br);
	}

	///<summary>
	///Оператор "KeyP код": нажимает и отпускает клавишу.
	///</summary>
	public sealed class OperKeyPress : OperButtonBase {
		public OperKeyPress(StmBlock sb, string[] par) : base(sb, par, false, 4) {}
		protected internal OperKeyPress() : base(false, 4) {}
		public static OperStmBase Load(BinaryReader br) => new OperKeyPress().LoadParams(br);
	}

	public sealed class OperConstKeyDown : OperConstButtonBase {
		protected internal OperConstKeyDown() : base(false, 2) {}
		public static OperStmBase Load(BinaryReader br) => new OperConstKeyDown().LoadParams(br);
	}

	public sealed class OperConstKeyUp : OperConstButtonBase {
		protected internal OperConstKeyUp() : base(false, 3) {}
		public static OperStmBase Load(BinaryReader br) => new OperConstKeyUp().LoadParams(br);
	}

	public sealed class OperConstKeyPress : OperConstButtonBase {
		protected internal OperConstKeyPress() : base(false, 4) {}
		public static OperStmBase Load(BinaryReader br) => new OperConstKeyPress().LoadParams(br);
	}
}
