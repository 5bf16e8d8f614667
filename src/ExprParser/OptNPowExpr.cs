/*
 * Represents a numeric power chain: Positive holds the base followed by exponents, which are
 * applied left to right, so [2,3,2] gives (2^3)^2 = 64. GetCalc yields the operands' actions
 * before Calc, so every operand's res is ready when Calc reads it. Optimize optimizes the
 * operands, then flattens a power chain that sits in the base position. It also drops exponents
 * that are the literal 1 and folds literal operands.
 */
namespace ExprParser;

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Linq;

public sealed class OptNPowExpr : OptNExprBase, IOptPowExpr
{
	public List<OptNExprBase> Positive;
	public void ResetPositive() => Positive = new List<OptNExprBase>();
	public OptNPowExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
	{
		Positive = new List<OptNExprBase>();
		var _Count = br.ReadInt32();
		for (int i = 1; i <= _Count; i++)
		{
			Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
		}
	}
	protected internal OptNPowExpr()
	{
		Positive = new List<OptNExprBase>();
	}
	protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
	{
		bool need_copy = false;
		var new_Positive = Positive.ConvertAll(a =>
		{
			var res = f(a);
			if (a != res) need_copy = true;
			return res as OptNExprBase;
		}
		);
		if (need_copy)
		{
			var res = new OptNPowExpr();
			res.Positive = new_Positive;
			return res;
		}
		return this;
	}
	public IEnumerable<OptExprBase> GetPositive()
	{
		return Positive.Select(a => a as OptExprBase);
	}
	protected internal IOptExpr OptimizeOperand(IOptExpr a)
	{
		return a.Optimize();
	}
	/// <summary>
	/// The base is never dropped, even when it is the literal 1. For example, [x,1,y] becomes
	/// [x,y], because x^1 is x.
	/// </summary>
	protected internal bool IsOneLiteralFactor(OptNExprBase a)
	{
		return (a != Positive[0]) && (a is OptNLiteralExpr) && (a.res == 1.0);
	}
	protected internal bool IsLiteral(OptNExprBase a)
	{
		return a is IOptLiteralExpr;
	}
	public override IOptExpr Optimize()
	{
		var npowe = TransformAllSubExprs(this.OptimizeOperand) as OptNPowExpr;
		OptNPowExpr pe;
		// A chain in the base is spliced in, so [[a,b],c] becomes [a,b,c]. This is valid only
		// because evaluation runs left to right.
		if ((npowe.Positive[0] is IOptPowExpr) ? true : false)
		{
			pe = new OptNPowExpr();
			foreach (var opta in (npowe.Positive[0] as IOptPowExpr).GetPositive())
			{
				(pe.Positive).Add((OptExprBase.AsDefinitelyNumExpr(opta, null).Optimize() as OptNExprBase));
			}
			(pe.Positive).AddRange(npowe.Positive.Skip(1));
		}
		else
			pe = npowe;
		pe.Positive.RemoveAll(pe.IsOneLiteralFactor);
		double value;
		OptNLiteralExpr base_literal;
		// When only one operand is left, the power node disappears and that operand is returned.
		if (pe.Positive.Count == 1)
			return pe.Positive[0];
		var literal_count = (pe.Positive).Count(this.IsLiteral);
		if (literal_count == pe.Positive.Count)
		{
			value = pe.Positive[0].res;
			foreach (var exponent in (pe.Positive).Skip(1))
			{
				value = (System.Math.Pow(value, exponent.res));
			}
			return new OptNLiteralExpr(value);
		}
		else if (literal_count < 2)
			return pe;
		else
		{
			// A literal base absorbs every literal exponent into its own res, wherever that
			// exponent stands, and the non-literal exponents are kept after it. For example,
			// [2,x,3] becomes [8,x].
			if ((pe.Positive[0] is OptNLiteralExpr))
			{
				base_literal = pe.Positive[0] as OptNLiteralExpr;
				var folded = new OptNPowExpr();
				(folded.Positive).Add(base_literal);
				foreach (var exponent in (pe.Positive).Skip(1))
				{
					if ((exponent is IOptLiteralExpr))
						base_literal.res = (System.Math.Pow(base_literal.res, exponent.res));
					else
						(folded.Positive).Add(exponent);
				}
				return folded;
			}
			else
			{
				// A non-literal base keeps the other exponents in order and appends the product of
				// its finite literal exponents. For example, [x,2,y,3] becomes [x,y,6], and
				// [x,2,0.5] becomes just x, since the product is 1.
				var folded = new OptNPowExpr();
				var exponent_product = 1.0;
				(folded.Positive).Add(pe.Positive[0]);
				foreach (var exponent in (pe.Positive).Skip(1))
				{
					if ((exponent is IOptLiteralExpr) && (!System.Double.IsInfinity(exponent.res)))
						exponent_product *= exponent.res;
					else
						(folded.Positive).Add(exponent);
				}
				if (!(exponent_product == 1.0))
					(folded.Positive).Add(new OptNLiteralExpr(exponent_product));
				if ((folded.Positive).Count == 1)
					return folded.Positive[0];
				else
					return folded;
			}
		}
	}
    /// <summary>
    /// Trims spare list storage to the current count, then recurses into each operand.
    /// </summary>
    public override void ClampLists()
    {
        Positive.Capacity = Positive.Count;

		foreach (var a in Positive)
		    a.ClampLists();
    }
	public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
	{
		if (!CB_N) throw new ConflictingExprTypesException(null, null);
		ExecuteOnEverySubExpr(a => a.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn));
	}
	protected internal bool IsSameItemPair(Tuple<OptNExprBase, OptNExprBase> a)
	{
		return a.Item1.IsSame(a.Item2);
	}
	public override bool IsSame(IOptExpr oe)
	{
		var o = oe as OptNPowExpr;
		if (o == null) return false ;
		return (o.Positive.Count == Positive.Count) && PABCSystem_implementation______.PABCSystem_implementation______.ZipTuple(o.Positive, Positive).All(IsSameItemPair);
	}
	public override IEnumerable<Action> GetCalc()
	{
		foreach (var a in Positive)
			foreach (var act in a.GetCalc())
				yield return act;
		yield return this.Calc;
	}
	/// <summary>
	/// Two tag bytes come before the count. The loading constructor starts reading at the count.
	/// </summary>
	public override void Save(BinaryWriter bw)
	{
		bw.Write((byte)4);
		bw.Write((byte)1);
		bw.Write(Positive.Count);
		foreach (var npoe in Positive)
			npoe.Save(bw);
	}
	/// <summary>
	/// Requires at least one operand. For example, [a,b] prints as "(a^b)".
	/// </summary>
	public override string ToString(string[] nvn, string[] svn, string[] ovn)
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("(");
		sb.Append(Positive[0].ToString(nvn, svn, ovn));
		var last = Positive.Count - 1;
		for (int i = 1; i <= last; i++)
		{
			sb.Append("^");
			sb.Append(Positive[i].ToString(nvn, svn, ovn));
		}
		;
		sb.Append(")");
		return sb.ToString();
	}
    /// <summary>
    /// Relies on the operand actions having already run. An empty Positive would throw here.
    /// </summary>
    internal void Calc()
	{
		res = Positive[0].res;
		var last = Positive.Count - 1;
		for (int i = 1; i <= last; i++)
		{
			{
				res = System.Math.Pow(res, Positive[i].res);;
			}
		}
	}
}
