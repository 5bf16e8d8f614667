using ExprParser;
using PABCSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using StmParser_implementation______;
using static ExprParser_implementation______.ExprParser_implementation______;

namespace StmParser {
	///<summary>
	///Класс, представляющий директиву "SngDef" в программе на языке SAC.
	///</summary>
	public sealed class SingleDefinitionDirective : DrctStmBase {
		///<summary>
		///Имя объявляемой директивой переменной.
		///</summary>
		public string vname;
		///<summary>
		///Представление типа объявляемой директивой переменной. Значение True соответствует типу "Числовой", а False - "Строковой".
		///</summary>
		public bool IsNum;
		///<summary>
		///Значение константной переменной, объявляемой директивой, или null.
		///</summary>
		public object val;
		///<summary>
		///Экземпляр перечисления VarAccessT, содержащий информацию о доступе к переменной.
		///</summary>
		public VarAccessT Access;

		public void NormalizeVariableName() {
			if (string.IsNullOrEmpty(vname)) vname = "";
		}

		///<summary>
		///Подготавливает процесс компиляции программы на языке SAC, объявляя переменную со всеми её свойствами.
		///</summary>
		public void SetForScript() {
			// A const name must be new in all three tables, so a constant can never be redeclared
			// or reuse a typed name.
			if (this.Access == VarAccessT.init_only) {
				if (Script.SngDefConsts.ContainsKey(vname) || Script.SngDefNums.ContainsKey(vname) || Script.SingleDefStrings.ContainsKey(vname))
					throw new CannotOverrideConstException(Script, vname);
				Script.SngDefConsts[vname] = val;
			}
			else {
				// A non-const name may be declared again with the same type, but not with the
				// other type and never over a constant.
				if (Script.SngDefConsts.ContainsKey(vname)) throw new CannotOverrideConstException(Script, vname);
				if ((IsNum ? Script.SingleDefStrings : Script.SngDefNums).ContainsKey(vname))
					throw new ConflictingVarTypesException(null, vname);
				(IsNum ? Script.SngDefNums : Script.SingleDefStrings)[vname] = Tuple.Create(Access == VarAccessT.read_only, Block.fname);
			}
		}

		///<summary>
		///Создаёт экземпляр директивы по её параметрам: блоку, её содержащему и массиву строк, содержащему параметры директивы.
		///</summary>
		public SingleDefinitionDirective(StmBlock bl, string[] par) {
			NormalizeVariableName();
			if (par.Length < 2) throw new InsufficientStmParamCount(Script, 2, par);
			// Parameter forms: "name=Num", "name=Str:readonly", or "name=Str:const=expr"; the
			// first split separates the access part.
			var a1 = SmartSplit(par[1], ":", 2);
			var a2 = SmartSplit(a1[0], "=", 2);
			// Variable names are lowercased, so lookups do not depend on case.
			this.vname = a2[0].ToLower();
			if (a2.Length < 2) throw new InvalidVarTypeException(null, "");
			if (a2[1].ToLower() == "num") IsNum = true; else if (a2[1].ToLower() == "str") IsNum = false; else
				throw new InvalidVarTypeException(null, a2[1]);
			this.val = null;
			if (a1.Length == 1)
				this.Access = VarAccessT.none;
			else if (a1[1].ToLower() == "readonly")
				this.Access = VarAccessT.read_only;
			else if (a1[1].ToLower().StartsWith("const")) {
				// The first "=" after "const" separates the value, so "const=5" gives ["const",
				// "5"]; without it the directive is rejected.
				a1 = SmartSplit(a1[1], "=", 2);
				if (a1[0].ToLower() != "const") throw new InvalidUseOfConstDefException(null, par[1]);
				if (a1.Length != 2) throw new InvalidUseOfConstDefException(null, par[1]);
				var expr = Expr.FromString(a1[1]);
				var val = OptExprWrapper.FromExpr(expr, null);
				var res = val.Optimize(new HashSet<string>(), new HashSet<string>()).GetMain();
				if (!(res is IOptLiteralExpr)) throw new ConstExprExpectedException(a1[1], res);
				this.val = res.GetRes();
				// For a constant, the value's runtime type overrides the declared type: a double
				// means numeric.
				this.IsNum = this.val is double;
				this.Access = VarAccessT.init_only;
			}
			else throw new InvalidVarAccessTypeException(null, a1[1]);
		}

		protected internal SingleDefinitionDirective() {
			NormalizeVariableName();
		}

		/// <summary>
		/// Дополнительная инициализация. Может быть необходима, если ссылки на другие директивы не устанавливаются в конструкторе.
		/// </summary>
		public override void PostInit() {
			// Registration waits for PostInit because Script and Block may not be set yet during
			// construction.
			this.SetForScript();
		}

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			bw.Write((byte)1);
			bw.Write((byte)1);
			bw.Write(vname);
			bw.Write(IsNum);
			{
				// Value tag: 0 is null, 1 a double, 2 a string; Load must read the same tags in
				// the same order.
				var good = val is double;
				if (good) {
					bw.Write((byte)1);
					bw.Write((double)val);
				}
				else {
					good = val is string;
					if (good) {
						bw.Write((byte)2);
						bw.Write((string)val);
					}
					else {
						bw.Write((byte)0);
					}
				}
			}
			// The access byte is stored as the enum's numeric value; Load maps 0, 1 and 2 back and
			// rejects any other byte.
			bw.Write((byte)Access);
		}

		public static DrctStmBase Load(BinaryReader br) {
			SingleDefinitionDirective res = new SingleDefinitionDirective();
			res.vname = br.ReadString();
			res.IsNum = br.ReadBoolean();
			var val_t = br.ReadByte();
			switch (val_t) {
				case 0: {
					res.val = null;
					break;
				}
				case 1: {
					res.val = br.ReadDouble();
					break;
				}
				case 2: {
					res.val = br.ReadString();
					break;
				}
				default:
					throw new InvalidSngDefValTException(val_t);
			}
			var access_t = br.ReadByte();
			switch (access_t) {
				case (byte)VarAccessT.none: {
					res.Access = VarAccessT.none;
					break;
				}
				case (byte)VarAccessT.read_only: {
					res.Access = VarAccessT.read_only;
					break;
				}
				case (byte)VarAccessT.init_only: {
					res.Access = VarAccessT.init_only;
					break;
				}
				default:
					throw new InvalidSngDefAccessTException(access_t);
			}
			return res;
		}

		///<summary>
		///Переводит директиву в строку.
		///</summary>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.Append("!SngDef "); sb.Append(vname);
			sb.Append("=");
			sb.Append(IsNum ? "Num" : "Str");
			if (this.Access != VarAccessT.none) {
				sb.Append(":");
				switch(this.Access) {
				case VarAccessT.read_only: {
					sb.Append("readonly");
					break;
				}
				case VarAccessT.init_only: {
					sb.Append("const=");
					if (val is double d) {
						sb.Append(d.ToString(StmBase.NumberFormat));
					}
					else if (val is string s) {
						// The string is wrapped in quotes without escaping its content.
						sb.Append($"\"{s}\"");
					}
					else {
						sb.Append("null");
					}
					break;
				}
				}
			}
			return sb.ToString();
		}
	}
}
