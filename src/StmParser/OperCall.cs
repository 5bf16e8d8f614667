using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;

namespace StmParser {
	///<summary>
	///Оператор вызова блока: Call "#label". Return возвращает к строке после него.
	///</summary>
	public sealed class OperCall : OperStmBase, ICallOper {
		public StmBlockRef Target;

		internal void Calc(ExecutingContext ec) {
			// ec.next is the block read after this call, where Return comes back to.
			ec.Push(ec.next);
			ec.next = Target.GetBlock(ec.curr);
		}

		public OperCall(StmBlock sb, string[] par) {
			if (par.Length < 2) throw new InsufficientStmParamCount(sb.Script, 2, par);
			this.Target = StmBlockRef.FromString(sb, par[1]);
		}

		public OperCall(StmBlockRef t, StmBlock bl) {
			this.Target = t;
			this.Block = bl;
			this.Script = bl.Script;
		}

		protected internal OperCall() {
		}

		///<summary>
		///A target resolved to a block of the same file gives OperConstCall.
		///</summary>
		public StmBase Simplify(StmBlockRef nt) {
			if (nt is StaticStmBlockRef && ((StaticStmBlockRef)nt).bl.fname == Block.fname) return new OperConstCall(((StaticStmBlockRef)nt).bl, Block);
			if (nt == Target) return this;
			return new OperCall(nt, Block);
		}

		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
			=> this.Simplify(Target.Optimize(Block, nvn, svn));

		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
			=> this.Simplify(Target.FinalOptimize(Block, nvn, svn, ovn));

		public override OptExprWrapper[] FindVarUsages(string vn) {
			return new OptExprWrapper[] { Target.FindVarUsages(vn) };
		}

		public override StmBlockRef GetBlRef() => Target;

		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			bw.Write((byte)4);
			bw.Write((byte)3);
			StmBlockRef.Save(bw, Target, Block);
		}

		public static OperStmBase Load(BinaryReader br, StmBlock[] sbs) {
			OperCall res = new OperCall();
			res.Target = StmBlockRef.Load(br, sbs);
			return res;
		}

		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			return new Action<ExecutingContext>[] { Target.GetCalc(), this.Calc };
		}

		public override string ToString() {
			return $"Call {Target}";
		}
	}
}
