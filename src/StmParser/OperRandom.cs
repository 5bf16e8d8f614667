using PABCSystem;
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser {
	///<summary>
	///Класс, представляющий оператор записи случайного числа в переменную в программе на языке SAC.
	///</summary>
	public sealed class OperRandom : OperStmBase {
		///<summary>
		///Имя переменной для записи случайного числа.
		///</summary>
		public string vname;

		public void NormalizeVariableName() {
			if (string.IsNullOrEmpty(vname)) vname = "";
		}

		internal void Calc(ExecutingContext ec) {
			ec.SetVar(vname, PABCSystem.PABCSystem.Random());
		}

		///<summary>
		///Создаёт экземпляр оператора по его параметрам: массиву строк параметров оператора и блоку, его содержащему.
		///</summary>
		public OperRandom(StmBlock sb, string[] par) {
			NormalizeVariableName();
			if (par.Length < 2) throw new InsufficientStmParamCount(sb.Script, 2, par);
			this.vname = par[1];
		}

		protected internal OperRandom() {
			NormalizeVariableName();
		}

		///<summary>
		///Оптимизирует оператор.
		///</summary>
		public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) {
			// The statement itself never changes; only the sets of variables are updated.
			// After a random write the variable holds a number: it joins the numeric set and
			// leaves the string set.
			nvn.Add(vname);
			svn.Remove(vname);
			// ovn is null when this is called from Optimize, so it is touched only in the final
			// pass.
			if (ovn != null) ovn.Remove(vname);
			return this;
		}
		///<summary>
		///Производит оптимизацию операторов конкретного типа в процессе компиляции программы, заменяя данный оператор более эффективным аналогом, или возвращает данный экземпляр.
		///</summary>
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
			=> this.Simplify(nvn, svn, null);

		///<summary>
		///Производит более детальную оптимизацию операторов конкретного типа в процессе компиляции программы, заменяя данный оператор более эффективным аналогом, или возвращает данный экземпляр. В ходе оптимизации используются множества обнуляемых в программе переменных, действующих переменных только для чтения и переменных, описанных директивой "SngDef".
		///</summary>
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
			=> this.Simplify(nvn, svn, ovn);

		///<summary>
		///Возвращает логическое значение, указывающее, меняет ли оператор значение переменной, имя которой передается в качестве параметра.
		///</summary>
		public override bool DoesRewriteVar(string vn) => vname == vn;

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			bw.Write((byte)6);
			// Tag bytes 6 and 2 mark a random-number record.
			bw.Write((byte)2);
			bw.Write(vname);
		}

		public static OperStmBase Load(BinaryReader br) {
			OperRandom res = new OperRandom();
			res.vname = br.ReadString();
			return res;
		}

		///<summary>
		///Возвращает набор операторов "Калькулятора", соответствующих оператору данного типа.
		///</summary>
		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			return new Action<ExecutingContext>[] { this.Calc };
		}

		///<summary>
		///Переводит оператор в строку.
		///</summary>
		public override string ToString() {
			return $"Random {vname} //Const";
		}
	}
}
