using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser {
	///<summary>
	///Оператор приостановки работы программы на время, известное при компиляции.
	///</summary>
	public sealed class OperConstSleep : OperStmBase {
		///<summary>
		///Длительность остановки программы в миллисекундах, не меньше 0.
		///</summary>
		public int Length;

		internal void Calc(ExecutingContext ec) {
			PABCSystem.PABCSystem.Sleep(Length);
		}

		public OperConstSleep(int l, StmBlock bl) {
			this.Length = l;
			this.Block = bl;
			this.Script = bl.Script;
		}

		protected internal OperConstSleep() {
		}

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)129);
			bw.Write(Length);
		}

		public static OperStmBase Load(BinaryReader br) {
			OperConstSleep res = new OperConstSleep();
			res.Length = br.ReadInt32();
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			return new Action<ExecutingContext>[] { this.Calc };
		}

		public override string ToString() {
			return $"Sleep {Length} //Const";
		}
	}
}
