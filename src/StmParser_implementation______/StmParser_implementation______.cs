using System.Collections.Generic;
using ExprParser;
using StmParser;

namespace StmParser_implementation______
{
	public static class StmParser_implementation______
	{
		/// <summary>
		/// Optimizes the statements of bl into stms, starting with no names known as numbers or
		/// strings, after putting the values of !SngDef constants in place of their names. The
		/// unlabelled block after a call, reached only from bl, is optimized in place the same way.
		/// blocks gets the walked blocks, ints the number of statements kept in each.
		/// </summary>
		public static blt GetBlockChain(StmBlock bl, List<StmBlock> blocks, List<StmBase> stms, List<int> ints, bool unreferenced)
		{
			var res = blt.not_changed;
			var nvn = new HashSet<string>();
			var svn = new HashSet<string>();
			blocks.Add(bl);
			foreach (var s in bl.stms)
			{
				SetConsts(bl, s);
				var ns = s.Optimize(nvn, svn);
				// A conditional statement whose condition never holds gives null.
				if (ns == null) continue;
				stms.Add(ns);
				if (ns is IContextJumpOper && !(ns is ICallOper))
				{
					var t = ns.GetBlRef() as StaticStmBlockRef;
					if (t == null) res = ns is OperJump ? blt.obs_with_jmp : blt.obs_without_jmp;
					else if (t.bl == bl)
					{
						stms.Remove(ns);
						res = blt.inf_loop;
					}
					else res = blocks.Contains(t.bl) ? blt.to_loop : blt.obs_with_jmp;
					break;
				}
			}
			ints.Add(stms.Count);
			var nx = bl.next;
			if (res == blt.not_changed && nx != null && nx.lbl == "" && !blocks.Contains(nx))
			{
				var nx_stms = new List<StmBase>();
				// Nothing jumps to an unlabelled block, so it never gets inf_loop.
				if (GetBlockChain(nx, blocks, nx_stms, ints, unreferenced) != blt.not_changed)
					nx.next = null;
				nx.stms = nx_stms;
				nx.Seal();
			}
			return res;
		}

		/// <summary>
		/// Puts the value of each !SngDef constant in place of its name in the statement; assigning
		/// to a constant is an error.
		/// </summary>
		internal static void SetConsts(StmBlock bl, StmBase s)
		{
			foreach (var c in bl.scr.SngDefConsts)
			{
				if (s.DoesRewriteVar(c.Key)) throw new InvalidUseOfConstDefException(bl, c.Key);
				foreach (var u in s.FindVarUsages(c.Key))
					if (u != null)
						u.ReplaceVar(c.Key, c.Value is double ? new OptNLiteralExpr((double)c.Value) : c.Value is string ? (OptExprBase)new OptSLiteralExpr((string)c.Value) : new OptNullLiteralExpr());
			}
		}
	}
}
