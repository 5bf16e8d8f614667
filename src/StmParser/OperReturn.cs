using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser {
	///<summary>
	///Оператор возврата (Return): выполнение продолжается с точки, сохранённой последним Call, или завершается.
	///</summary>
	public sealed class OperReturn : OperStmBase, IContextJumpOper {
		internal void Calc(ExecutingContext ec) {
			ec.next = null;
		}

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			bw.Write((byte)5);
			bw.Write((byte)2);
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			return new Action<ExecutingContext>[] { this.Calc };
		}

		public override string ToString() {
			return "Return";
		}
	}
}
