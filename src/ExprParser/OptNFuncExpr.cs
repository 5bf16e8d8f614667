/*
 * Represents a function call whose result is numeric, holding a name and an argument array that
 * can be read from or written to a binary stream. Optimize optimizes each argument through
 * TransformAllSubExprs, which builds a new node with the abstract Copy only when some argument
 * object changed. When every argument is then a literal, it runs the calc actions and returns
 * their numeric result as a literal. Subclasses supply the expected argument types (GetTps), Copy
 * and CheckParams, and CheckParamsBase checks the arguments against GetTps.
 */
namespace ExprParser;

using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System;
using System.Text;
using System.Windows.Forms;

public abstract class OptNFuncExpr : OptNExprBase, IOptFuncExpr
{
	/// <summary>
	/// An array cannot be trimmed, so this only recurses into each argument.
	/// </summary>
	public override void ClampLists()
    {
        foreach (var a in par)
		    a.ClampLists();
    }
	public string name;
	public OptExprBase[] par;
	public void NormalizeName()
	{
		name = (name == null ? "" : name);
	}
	/// <summary>
	/// Reads the same layout Save writes: an Int32 count, then that many sub-expressions loaded
	/// with the shared value arrays. The name is not in the stream; the caller supplies it.
	/// </summary>
	public OptNFuncExpr(BinaryReader br, string name, double[] nv, string[] sv, object[] ov)
	{
		NormalizeName();
		this.name = name;
		par = new OptExprBase[br.ReadInt32()];
		// The stored count comes first; zero gives an empty par.
		foreach (var i in PABCSystem.PABCSystem.Range(0, par.Length - 1))
		{
			par[i] = OptExprBase.Load(br, nv, sv, ov);
		}
	}
	protected internal OptNFuncExpr()
	{
		NormalizeName();
	}
	/// <summary>
	/// need_copy compares references, so when f returns every argument unchanged, this same node is
	/// returned and no Copy is made.
	/// </summary>
	protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
	{
		bool need_copy = false;
		var new_par = PABCSystem_implementation______.PABCSystem_implementation______.ConvertAll(par, a =>
		{
			var res = f(a);
			if (a != res) need_copy = true;
			return res as OptExprBase;
		}
		);
		return (need_copy ? Copy(new_par) : this);
	}
	public abstract Type[] GetTps();
	public abstract IOptFuncExpr Copy(OptExprBase[] par);
	public abstract void CheckParams();
	protected internal IOptExpr OptimizeOperand(IOptExpr a)
	{
		return a.Optimize();
	}
	protected internal bool IsLiteralArg(OptExprBase a)
	{
		return a is IOptLiteralExpr;
	}
	/// <summary>
	/// Concatenates the arguments' actions lazily, in argument order.
	/// </summary>
	public override IEnumerable<Action> GetCalc()
	{
		return par.SelectMany(a =>
		{
			return a.GetCalc();
		}
		);
	}
	/// <summary>
	/// With zero arguments All is true, so a call with no arguments is also evaluated and folded
	/// into a literal. For example, f(1+1, 3) becomes f(2, 3), and f's res is wrapped in a literal.
	/// </summary>
	public override IOptExpr Optimize()
	{
		var nfe = TransformAllSubExprs(OptimizeOperand) as OptNFuncExpr;
		CheckParams();
		if ((nfe.par.All(this.IsLiteralArg)))
		{
			foreach (var a in nfe.GetCalc())
				a();
			return new OptNLiteralExpr(nfe.res);
		}
		else
			return nfe;
	}
	/// <summary>
	/// Throws unless the context allows a numeric result. Each argument gets flags from its
	/// expected type: double gives CB_N true, CB_S false; string gives the reverse; object leaves
	/// both true.
	/// </summary>
	public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
	{
		if (!CB_N) throw new ConflictingExprTypesException(null, null);
			var tps = GetTps();
			foreach (var ii in PABCSystem.PABCSystem.Range(0, tps.Length - 1))
			{
				par[ii].DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, CB_N: tps[ii] != typeof(string), CB_S: tps[ii] != typeof(double));
			}
	}
	protected internal bool IsSameArgPair(Tuple<OptExprBase, OptExprBase> a)
	{
		return a.Item1.IsSame(a.Item2);
	}
	/// <summary>
	/// Only the name and the arguments are compared, not the concrete subclass. The argument lists
	/// must be equal pairwise and in the same order.
	/// </summary>
	public override bool IsSame(IOptExpr oe)
	{
		var o = oe as OptNFuncExpr;
		if (o == null) return false ;
		return (o.name == name) && (o.par.Length == par.Length) && PABCSystem_implementation______.PABCSystem_implementation______.ZipTuple(o.par, par).All(IsSameArgPair);
	}
	public override void Save(BinaryWriter bw)
	{
		bw.Write(par.Count());
		foreach (var p in par)
			p.Save(bw);
	}
	/// <summary>
	/// Arguments are joined with commas, for example "max(a,2)", or "max()" when there are none.
	/// </summary>
	public override string ToString(string[] nvn, string[] svn, string[] ovn)
	{
		StringBuilder sb = new StringBuilder();
		sb.Append(name);
		sb.Append("(");
		if (par.Length > 0)
			sb.Append(par[0].ToString(nvn, svn, ovn));
		var last = par.Length - 1;
		for (int i = 1; i <= last; i++)
		{
			sb.Append(",");
			sb.Append(par[i].ToString(nvn, svn, ovn));
		}
		;
		sb.Append(")");
		return sb.ToString();
	}
	/// <summary>
	/// An argument whose result type is object passes any expected type. Any other mismatch throws
	/// with the argument's index.
	/// </summary>
	protected internal void CheckParamsBase()
	{
		var tps = GetTps();
		if (par.Length != tps.Length) throw new InvalidFuncParamCountException(this, this.name, tps.Length, par.Length);
			foreach (var ii in PABCSystem.PABCSystem.Range(0, tps.Length - 1))
			{
				if (par[ii].GetResType() != tps[ii] && par[ii].GetResType() != typeof(object)) throw new InvalidFuncParamTypesException(this, this.name, ii, tps[ii], par[ii].GetResType());
			}
	}
}
