using System.Collections.Generic;
using System.Numerics;
using ExprParser;

namespace StmParser
{
  public abstract class StmBase
  {
    
    internal static System.Globalization.NumberFormatInfo NumberFormat;
    internal static System.Collections.Generic.List<System.Type> TypeList;
    
    public StmBlock Block;
    public Script Script;
    
    public abstract System.Collections.Generic.IEnumerable<System.Action<ExecutingContext>> GetCalc();
    public abstract void Save(System.IO.BinaryWriter bw);
    
    public void InitBase()
    {
    }
    
    public virtual void PostInit()
    {
    }
    
    public virtual StmBase Optimize(HashSet<string> nvn, HashSet<string> svn) => this;
    
    public virtual StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => Optimize(nvn, svn);
    
    public virtual OptExprWrapper[] FindVarUsages(string vn) => new OptExprWrapper[]
    {
      
    };
    
    public virtual bool DoesRewriteVar(string vn) => (false);
    
    public virtual StmBlockRef GetBlRef() => null;
    
    public static StmBase FromString(StmBlock sb, string s, string[] par)
    {
      StmBase res;
      // Lines starting with '!' are directives; otherwise an '=' in the first token marks an
      // assignment, and anything else is an operator statement.
      if (s.StartsWith("!"))
        res = DrctStmBase.FromString(sb, s);
      else if (par[0].Contains("="))
        res = new ExprStm(sb, s);
      else
        res = OperStmBase.FromString(sb, par);
      // A null result from a factory means the line yields no statement, and null is returned
      // without setting Block or Script.
      if (res == default(
      StmBase))
        return null;
      res.Block = sb;
      res.Script = sb.scr;
      res.PostInit();
      return res;
    }
    
    public static string ObjToStr(object o) => OptExprBase.ObjToStr(o);
    
    public static double ObjToNum(object o) => OptExprBase.ObjToNum(o);
    
    public static int NumToInt(object context, double n)
    {
      if (double.IsNaN(n)  ||  double.IsInfinity(n))
        throw new CannotConvertToIntException(context, n);
      // Conversion goes through BigInteger so that out-of-range values raise a clear exception
      // instead of wrapping; the fractional part is truncated, so 3.9 gives 3.
      var big_n = new BigInteger(n);
      if (big_n < int.MinValue || big_n > int.MaxValue)
        throw new CannotConvertToIntException(context, big_n);
      return (int)big_n;
    }
      
    public static StmBase Load(System.IO.BinaryReader br, StmBlock[] sbs)
    {
      // The leading byte is the statement type tag: 0 expression, 1 operator, 2 directive. Any
      // other value throws.
      var t = br.ReadByte();
      switch (t)
      {
        case 0:
          return ExprStm.Load(br, sbs);
        case 1:
          return OperStmBase.Load(br, sbs);
        case 2:
          return DrctStmBase.Load(br, sbs);
        default:
          throw new InvalidStmTException(t);
      }
    }
    
    public StmBase() => InitBase();
    
    static StmBase()
    {
      NumberFormat = new System.Globalization.NumberFormatInfo();
      TypeList = new List<System.Type>();
    }
  }
  
}
