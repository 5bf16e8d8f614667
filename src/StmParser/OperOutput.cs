using PABCSystem;
using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;

namespace StmParser {
	///<summary>
	///Класс, представляющий оператор вывода в программе на языке SAC.
	///</summary>
	public sealed class OperOutput : OperStmBase {
		///<summary>
		///Сообщение для вывода.
		///</summary>
		public InputSValue Value;

		public void ResetState() {
		}

		internal void Calc(ExecutingContext ec) {
			var output = ec.scr.OutputSink;
			// Value.res must be computed first; GetCalc puts Value's calculator before this Calc.
			if (output != null) output(this.Value.res);
		}

		///<summary>
		///Создаёт экземпляр оператора по его параметрам: массиву строк параметров оператора и блоку, его содержащему.
		///</summary>
		public OperOutput(StmBlock sb, string[] par) {
			ResetState();
			if (par.Length < 2) throw new InsufficientStmParamCount(sb.Script, 2, par);
			this.Value = new DInputSValue(par[1]);
		}

		///<summary>
		///Создаёт экземпляр оператора по его параметрам: входному выражению, результатом вычисления которого является выводимое оператором сообщение, и блоку, его содержащему.
		///</summary>
		public OperOutput(InputSValue otp, StmBlock bl) {
			ResetState();
			this.Value = otp;
			this.Block = bl;
			this.Script = bl.Script;
		}

		protected internal OperOutput() {
			ResetState();
		}

		///<summary>
		///Оптимизирует оператор, создавая на основе данного экземпляра новый, с оптимизированным входным выражением.
		///</summary>
		public StmBase Simplify(InputSValue notp) {
			// A static string is folded into OperConstOutput, which skips the expression step at
			// run time.
			if (notp is SInputSValue)
				return new OperConstOutput(notp.res, Block);
			// Identity comparison: the statement is reused only when optimizing returned the same
			// expression object.
			if (Value == notp) return this;
			return new OperOutput(notp, Block);
		}

		///<summary>
		///Производит оптимизацию операторов конкретного типа в процессе компиляции программы, заменяя данный оператор более эффективным аналогом (возможно, включающим перевод результата вычисления входных выражений оператора из типа double в тип int), или возвращает данный экземпляр.
		///</summary>
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
			=> this.Simplify(Value.Optimize(nvn, svn));

		///<summary>
		///Производит более детальную оптимизацию операторов конкретного типа в процессе компиляции программы, заменяя данный оператор более эффективным аналогом (возможно, включающим перевод результата вычисления входных выражений оператора из типа double в тип int), или возвращает данный экземпляр. В ходе оптимизации используются множества обнуляемых в программе переменных, действующих переменных только для чтения и переменных, описанных директивой "SngDef".
		///</summary>
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
			=> this.Simplify(Value.FinalOptimize(nvn, svn, ovn));

		///<summary>
		///Возвращает массив оптимизированных выражений, из которых выписываются все действия, корень каждого из которых - вызов функции, использующей переменную "vn" как параметр.
		///</summary>
		public override OptExprWrapper[] FindVarUsages(string vn) {
			return new OptExprWrapper[] { Value.FindVarUsages(vn) };
		}

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			bw.Write((byte)6);
			// Tag bytes 6 and 3 mark an output record.
			bw.Write((byte)3);
			Value.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br) {
			OperOutput res = new OperOutput();
			res.Value = InputSValue.Load(br);
			return res;
		}

		///<summary>
		///Возвращает набор операторов "Калькулятора", соответствующих оператору данного типа.
		///</summary>
		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			// Order matters: the string expression is evaluated before Calc outputs it.
			return new Action<ExecutingContext>[] { this.Value.GetCalc(), this.Calc };
		}

		///<summary>
		///Переводит оператор в строку.
		///</summary>
		public override string ToString() {
			return $"Output {Value}";
		}
	}
}
