using System;
using System.Collections.Generic;
using System.IO;
using PABCSystem;
using ExprParser_implementation______;
using Parser = ExprParser_implementation______.ExprParser_implementation______;

namespace ExprParser
{
	public abstract class OptExprBase : IOptExpr
	{
		protected internal static System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
		
		// Tag bytes that Save writes and Load reads back: node type, then the sum subtype.
		public enum EBaseType : byte { BinAriphm = 2 }
		public enum BinAriphmType : byte { NbN = 1, SnS = 2 }
		
		public abstract Type GetResType();
		public abstract object GetRes();
		public abstract bool IsSame(IOptExpr oe);
		
		/// <summary>
		/// A null object becomes "", a string is returned as is, and anything else is cast to
		/// double, so other boxed types throw InvalidCastException.
		/// </summary>
		public static string ObjToStr(object o)
		{
			string result = null;
			if (o == null) result = ""; else
				if (o is string) result = o as string; else
					result = ((double)o).ToString(nfi); return result;
		}
		
		/// <summary>
		/// A null object gives 0. A string is rejected with ExpectedNumValueException and not
		/// parsed.
		/// </summary>
		public static double ObjToNum(object o)
		{
			double result = 0;
			if (o != null)
			{
				if (o is string)
					throw new ExpectedNumValueException(o);
				else
					result = (double)o;
			}
			
			return result;
		}
		
		/// <summary>
		/// The default has no children, so every transform built on this returns the node
		/// unchanged. Composite nodes have to override it for Optimize, FixVarExprs, ReplaceVar and
		/// the rest to reach their sub-expressions.
		/// </summary>
		protected internal virtual IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
		{
			return this;
		}
		
		public virtual IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
		{
			return TransformAllSubExprs(a => a.UnFixVarExprs(nn, ns, no));
		}
		
		public virtual void Save(BinaryWriter bw)
		{
			throw new SaveNotImplementedException(this);
		}
		
		/// <summary>
		/// Reads the two-byte tag that Save writes (type, then subtype) and builds the matching
		/// node. Type 5 is read by LoadFunc. nv, sv and ov are the number, string and object
		/// variable tables that variable nodes bind to. Unknown pairs throw InvalidExprTException.
		/// </summary>
		public static OptExprBase Load(BinaryReader br, double[] nv, string[] sv, object[] ov)
		{
			OptExprBase result;
			byte type = br.ReadByte(), subtype = br.ReadByte();
			switch (type)
			{
				case 1:
					switch (subtype)
					{
						case 1:
							result = new OptNLiteralExpr(br.ReadDouble());
							break;
						case 2:
							result = new OptSLiteralExpr(br.ReadString());
							break;
						case 3:
							result = new OptNullLiteralExpr();
							break;
						default:
							// Valid literal tags: 1/1 number, 1/2 string, 1/3 null.
							throw new InvalidExprTException(type, subtype);
					}
					
					break;
				case (byte)EBaseType.BinAriphm:
					switch (subtype)
					{
						case (byte)BinAriphmType.NbN:
							result = new OptNNPlusExpr(br, nv, sv, ov);
							break;
						case (byte)BinAriphmType.SnS:
							result = new OptSSPlusExpr(br, nv, sv, ov);
							break;
						// Subtype 3 is not accepted for sums or products.
						case 4:
							result = new OptOPlusExpr(br, nv, sv, ov);
							break;
						default:
							throw new InvalidExprTException(type, subtype);
					}
					
					break;
				case (byte)OptExprLabel.M:
					switch (subtype)
					{
						case 1:
							result = new OptNNMltExpr(br, nv, sv, ov);
							break;
						case (byte)OptMTypeLabel.SN:
							result = new OptSNMltExpr(br, nv, sv, ov);
							break;
						case (byte)OptMTypeLabel.O:
							result = new OptOMltExpr(br, nv, sv, ov);
							break;
						default:
							throw new InvalidExprTException(type, subtype);
					}
					
					break;
				case 4:
					switch (subtype)
					{
						case 1:
							result = new OptNPowExpr(br, nv, sv, ov);
							break;
						default:
							throw new InvalidExprTException(type, subtype);
					}
					
					break;
				case (byte)OptExprType.NFunc:
					result = Parser.LoadFunc(br, subtype, nv, sv, ov) as OptExprBase;
					break;
				case 6:
					switch (subtype)
					{
						case 1:
							result = new OptNVarExpr(br, nv);
							break;
						case 2:
							result = new OptSVarExpr(br, sv);
							break;
						case 3:
							result = new OptOVarExpr(br, ov);
							break;
						default:
							throw new InvalidExprTException(type, subtype);
					}
					
					break;
				default:
					throw new InvalidExprTException(type, subtype);
			}
			
			return result;
		}
		
		public virtual IEnumerable<Action> GetCalc()
		{
			yield break;
		}
		
		public static OptNExprBase AsDefinitelyNumExpr(OptExprBase o, Action ifnot)
		{
			return new OptFunc_DeflyNum(new OptExprBase[] { o }, ifnot == null ? null : new ActionHandler(ifnot));
		}
		
		public static OptSExprBase AsStrExpr(OptExprBase o)
		{
			return new OptFunc_Str(new OptExprBase[] { o });
		}
		
		public virtual string ToString(string[] nvn, string[] svn, string[] ovn)
		{
			return string.Format("{0}(.ToString not found)", GetType());
		}
		
		public virtual IOptExpr Optimize()
		{
			return TransformAllSubExprs(a => a.Optimize());
		}
		
		internal Type GetRuntimeType()
		{
			return GetType();
		}
		
		internal Type DebugType
		{
			get
			{
				return GetRuntimeType();
			}
		}
		
		/// <summary>
		/// Visits the children by passing the identity transform through TransformAllSubExprs. The
		/// return value is dropped, so p must work by side effect.
		/// </summary>
		protected internal virtual void ExecuteOnEverySubExpr(Action<IOptExpr> p)
		{
			TransformAllSubExprs(a => { p(a); return a; });
		}
		
		public virtual IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
		{
			return TransformAllSubExprs(a => a.FixVarExprs(sn, ss, so, nn, ns, no));
		}
		
		public virtual IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
		{
			return TransformAllSubExprs(a => a.FinalFixVarExprs(sn, ss, so, nn, ns, no));
		}
		
		public virtual void ClampLists()
		{
			ExecuteOnEverySubExpr(a => a.ClampLists());
		}
		
		public virtual IOptExpr ReplaceVar(string vn, OptExprBase oe)
		{
			return TransformAllSubExprs(a => a.ReplaceVar(vn, oe));
		}
		
		/// <summary>
		/// CB_N and CB_S say whether a number or string result is allowed at this spot. Children
		/// are always checked with both allowed, so the check bites only at the top node.
		/// </summary>
		public virtual void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn,
		                                    HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn,
		                                    HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn,
		                                    bool CB_N, bool CB_S)
		{
			if ((this is OptNExprBase) & !CB_N)
				throw new ConflictingExprTypesException(null, null);
			
			if ((this is OptSExprBase) & !CB_S)
				throw new ConflictingExprTypesException(null, null);
			
			ExecuteOnEverySubExpr(a => a.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, true));
		}
		
		/// <summary>
		/// Unlike ObjToNum, a string is not rejected and fails at the double cast.
		/// </summary>
		public static double ObjToNumUnsafe(object o)
		{
			double result = 0;
			if (o != null)
				result = (double)o;
			return result;
		}
	}
	
	public abstract class OptNExprBase : OptExprBase
	{
		public double res; // Результат солвера, то, что выдаейт солвер
		
		public override object GetRes()
		{
			return res;
		}
		public override Type GetResType()
		{
			return typeof(double);
		}
	}
	
	public abstract class OptSExprBase : OptExprBase
	{
		public string res;
		
		public OptSExprBase()
		{
			// res is still null when this runs, so every string node starts as "" unless a
			// subclass sets it.
			if (string.IsNullOrEmpty(res)) res = "";
		}

		public override object GetRes()
		{
			return res;
		}
		public override Type GetResType()
		{
			return typeof(string);
		}
	}
	
	// Простые выражения
	
	
	#region Обёртки Оптимизированных и Неоптимизированных классов
	
	public sealed class OptNLiteralExpr : OptNExprBase, IOptLiteralExpr
	{
		public OptNLiteralExpr(double val)
		{
			this.res = val;
		}
		
		public override bool IsSame(IOptExpr oe)
		{
			OptNLiteralExpr val;
			if (oe is OptNLiteralExpr other)
				val = other; else
				return false;
			
			// Compared with ==, so a NaN literal is never the same as another NaN literal.
			return val.res == this.res;
		}
		
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			bw.Write((byte)1);
			bw.Write(res);
		}
		
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
		{
			return res.ToString(nfi);
		}
	}
	
	public sealed class OptSLiteralExpr : OptSExprBase, IOptLiteralExpr
	{
		public OptSLiteralExpr(string val)
		{
			this.res = val;
		}
		
		public override bool IsSame(IOptExpr oe)
		{
			bool same = true;
			OptSLiteralExpr val;
			if (oe is OptSLiteralExpr other)
				val = other; else
				return false;
			
			return same && val.res == this.res;
		}
		
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			bw.Write((byte)2);
			bw.Write(res);
		}
		
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
		{
			// Strings of 100 or more characters are cut to 100 and followed by the full length,
			// for example "…"[250].
			return res.Length >= 100 ? string.Format("\"{0}...\"[{1}]", res.Substring(0, 100), res.Length) :
				                 string.Format("\"{0}\"", res);
		}
	}
	
	public sealed class OptNullLiteralExpr : OptOExprBase, IOptLiteralExpr
	{
		public OptNullLiteralExpr()
		{
			this.res = null;
		}
		
		public override bool IsSame(IOptExpr oe)
		{
			return oe is OptNullLiteralExpr;
		}
		
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			bw.Write((byte)3);
		}
		
		public override string ToString(string[] nvn, string[] svn, string[] ovn)
		{
			return "null";
		}
	}
	
	public abstract class OptOExprBase : OptExprBase
	{
		public object res;
		
		public override object GetRes()
		{
			return res;
		}
		public override Type GetResType()
		{
			return typeof(object);
		}
	}
	#endregion
	
}
