using System;
using System.Numerics;
using System.IO;
using System.Collections.Generic;
using ExprParser;

namespace StmParser {
	///<summary>
	///Класс, представляющий оператор приостановки работы программы на языке SAC.
	///</summary>
	public sealed class OperSleep : OperStmBase {
		///<summary>
		///Длительность остановки программы в миллисекундах.
		///</summary>
		public InputNValue Length;

		public void ResetState() {
		}

		internal void Calc(ExecutingContext ec) {
			// Length.res is filled by the calculator step that GetCalc places just before this
			// one.
			int ms = StmBase.NumToInt(null, Length.res);
			// A negative duration raises an error, and zero is passed on to Sleep.
			if (ms < 0) throw new InvalidSleepLengthException(ec.scr, ms);
			PABCSystem.PABCSystem.Sleep(ms);
		}

		///<summary>
		///Создаёт экземпляр оператора по его параметрам: массиву строк параметров оператора и блоку, его содержащему.
		///</summary>
		public OperSleep(StmBlock sb, string[] par) {
			ResetState();
			if (par.Length < 2) throw new InsufficientStmParamCount(sb.Script, 2, par);
			this.Length = new DInputNValue(par[1]);
		}

		///<summary>
		///Создаёт экземпляр оператора по его параметрам: входному выражению, результатом вычисления которого является длительность остановки программы в миллисекундах, и блоку, его содержащему.
		///</summary>
		public OperSleep(InputNValue l, StmBlock bl) {
			ResetState();
			this.Length = l;
			this.Block = bl;
			this.Script = bl.Script;
		}

		protected internal OperSleep() {
			ResetState();
		}

		///<summary>
		///Оптимизирует оператор, создавая на основе данного экземпляра новый, с оптимизированным входным выражением.
		///</summary>
		public StmBase Simplify(InputNValue nl) {
			// A static length is checked once here and turned into a constant sleep, so a negative
			// literal fails during optimization, not at run time.
			if (nl is SInputNValue) {
				int ms = StmBase.NumToInt(null, nl.res);
				if (ms < 0) throw new InvalidSleepLengthException(null, ms);
				return new OperConstSleep(ms, Block);
			}
			// The same instance is kept when optimizing returned the same expression object, which
			// avoids allocating a new statement.
			if (nl == Length) return this;
			return new OperSleep(nl, Block);
		}

		///<summary>
		///Производит оптимизацию операторов конкретного типа в процессе компиляции программы, заменяя данный оператор более эффективным аналогом (возможно, включающим перевод результата вычисления входных выражений оператора из типа double в тип int), или возвращает данный экземпляр.
		///</summary>
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
			=> this.Simplify(Length.Optimize(nvn, svn));
		
		///<summary>
		///Производит более детальную оптимизацию операторов конкретного типа в процессе компиляции программы, заменяя данный оператор более эффективным аналогом (возможно, включающим перевод результата вычисления входных выражений оператора из типа double в тип int), или возвращает данный экземпляр. В ходе оптимизации используются множества обнуляемых в программе переменных, действующих переменных только для чтения и переменных, описанных директивой "SngDef".
		///</summary>
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
			=> this.Simplify(Length.FinalOptimize(nvn, svn, ovn));

		///<summary>
		///Возвращает массив оптимизированных выражений, из которых выписываются все действия, корень каждого из которых - вызов функции, использующей переменную "vn" как параметр.
		///</summary>
		public override OptExprWrapper[] FindVarUsages(string vn) {
			return new OptExprWrapper[] { Length.FindVarUsages(vn) };
		}

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			// Tag bytes 6 and 1 mark a sleep record; they must differ from the tags of the other
			// statements.
			bw.Write((byte)6);
			bw.Write((byte)1);
			Length.Save(bw);
		}

		public static OperStmBase Load(BinaryReader br) {
			OperSleep res = new OperSleep();
			res.Length = InputNValue.Load(br);
			return res;
		}

		///<summary>
		///Возвращает набор операторов "Калькулятора", соответствующих оператору данного типа.
		///</summary>
		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			// Order matters: the length expression is computed first, so Calc reads a fresh
			// result.
			return new Action<ExecutingContext>[] { this.Length.GetCalc(), this.Calc };
		}

		///<summary>
		///Переводит оператор в строку.
		///</summary>
		public override string ToString() {
			return $"Sleep {Length}";
		}
	}
}
