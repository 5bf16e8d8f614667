using System;
using System.Collections.Generic;
using System.Linq;
using ExprParser;

namespace ExprParser_implementation______
{
  public sealed class OptConverter
  {
    
    internal static Dictionary<string, Func<OptExprBase[], IOptFuncExpr>> FuncTypes = new Dictionary<string, Func<OptExprBase[], IOptFuncExpr>>{
      {"length", CreateLengthFunc},
      {"num", CreateNumFunc},
      {"keycode", CreateKeyCodeFunc},
      {"deflynum", CreateDeflyNumFunc},
      {"str", CreateStrFunc},
      {"cutstr", CreateCutStrFunc},
    };
    
    internal List<string> var_names;
    
    public static Dictionary<string, Func<OptExprBase[], IOptFuncExpr>> FunctionTypeMap
    {
      get => FuncTypes;
      set => FuncTypes = value;
    }
    
    public static Dictionary<string, Func<OptExprBase[], IOptFuncExpr>> FunctionTypeRegistry
    {
      get => FuncTypes;
      set => FuncTypes = value;
    }
    
    public static IOptFuncExpr CreateLengthFunc(OptExprBase[] a) => new OptFunc_Length(a);
    
    public static IOptFuncExpr CreateNumFunc(OptExprBase[] a) => new OptFunc_Num(a);
    
    public static IOptFuncExpr CreateKeyCodeFunc(OptExprBase[] a) => new OptFunc_KeyCode(a);
    
    public static IOptFuncExpr CreateDeflyNumFunc(OptExprBase[] a) => new OptFunc_DeflyNum(a, null);
    
    public static IOptFuncExpr CreateStrFunc(OptExprBase[] a) => new OptFunc_Str(a);
    
    public static IOptFuncExpr CreateCutStrFunc(OptExprBase[] a) => new OptFunc_CutStr(a);
    
    internal OptNLiteralExpr GetOptLiteralExpr(NLiteralExpr e) => new OptNLiteralExpr(
      e.val);
    
    internal OptSLiteralExpr GetOptLiteralExpr(SLiteralExpr e) => new OptSLiteralExpr(
      e.val);
    
    internal IOptPlusExpr GetOptPlusExpr(PlusExpr e) => new OptOPlusExpr
    {
      Positive = e.Positive.ConvertAll(a => this.GetOptExpr(a) as OptExprBase),
      Negative = e.Negative.ConvertAll(a => this.GetOptExpr(a) as OptExprBase)
    };
    
    internal IOptMltExpr GetOptMltExpr(MltExpr e) => new OptOMltExpr
    {
      Positive = e.Positive.ConvertAll(a => this.GetOptExpr(a) as OptExprBase),
      Negative = e.Negative.ConvertAll(a => this.GetOptExpr(a) as OptExprBase)
    };
    
    internal IOptPowExpr GetOptPowExpr(PowExpr e)
    {
      // Only positive exponent chains are accepted; every operand must be numeric, and a string
      // operand throws CannotPowStringException.
      if (e.Negative.Any())
        throw new UnexpectedNegativePow(e);
      var res = new OptNPowExpr
      {
        Positive = e.Positive.ConvertAll(a => OptExprBase.AsDefinitelyNumExpr(this.GetOptExpr(a) as OptExprBase, () => { throw new CannotPowStringException(null); }))
      };
      return res;
    }
    
    internal IOptFuncExpr GetOptFuncExpr(FuncExpr e)
    {
      // Function names are looked up in lower case, so the keys in FuncTypes must be lower case
      // too.
      var lname = e.name.ToLower();
      if (FuncTypes.ContainsKey(lname))
      {
        var func = FuncTypes[lname];
        var func_params = PABCSystem_implementation______.PABCSystem_implementation______.ConvertAll(e.par, (Expr a) => this.GetOptExpr(a) as OptExprBase);
        return func(func_params);
      }
      throw new UnknownFunctionNameException(e, e.name);
    }
    
    internal IOptExpr GetOptVarExpr(VarExpr e)
    {
      IOptExpr res;
      // null, nan and inf are reserved words, matched case-insensitively, and never become
      // variables.
      if (e.name.ToLower() == "null")
        res = new OptNullLiteralExpr();
      else if (e.name.ToLower() == "nan")
        res = new OptNLiteralExpr(double.NaN);
      else if (e.name.ToLower() == "inf")
        res = new OptNLiteralExpr(double.PositiveInfinity);
      else
      {
        var opt_var_expr = new UnOptVarExpr(e.name);
        res = opt_var_expr;
        // An indexed name such as "s[a..b]" becomes cutstr(s, a, b). The closing ']' must be the
        // last character, otherwise indexing is rejected.
        if (e.name.Contains("["))
        {
          var ind_start = ExprParser_implementation______.FindNext(e.name, 1, '[');
          var ind_fin = ExprParser_implementation______.FindNext(e.name, ind_start + 1, ']');
          if (ind_fin != e.name.Length)
            throw new InvalidVarException(e.name, "Invalid use of indexing");
          var inside = e.name.Substring(ind_start, ind_fin - ind_start - 1);
          if (inside.Contains(".."))
          {
            var arr = ExprParser_implementation______.SmartSplit(inside, "..", -1);
            if (arr.Length != 2)
              throw new InvalidVarException(e.name, "Invalid use of string cuting");
            // Strip the bracket part so that only the bare variable name is recorded and looked
            // up.
            opt_var_expr.name = opt_var_expr.name.Remove(ind_start - 1);
            res = new OptFunc_CutStr(new OptExprBase[] { opt_var_expr, GetOptExpr(Expr.FromString(arr[0])) as OptExprBase, GetOptExpr(Expr.FromString(arr[1])) as OptExprBase });
          }
        }
        if (opt_var_expr.name.Length == 0)
          throw new InvalidVarException(e.name, "Var name can't be empty");
        // Every real variable name is collected, duplicates included, so GetOptExprWrapper can
        // allocate one object slot per entry.
        var_names.Add(opt_var_expr.name);
      }
      return res;
    }
    
    internal IOptExpr GetOptExpr(Expr e)
    {
      if (e is NLiteralExpr ne0)
        return GetOptLiteralExpr(ne0);
      if (e is SLiteralExpr se0)
        return GetOptLiteralExpr(se0);
      if (e is PlusExpr pe0)
        return GetOptPlusExpr(pe0);
      if (e is MltExpr me0)
        return GetOptMltExpr(me0);
      if (e is PowExpr pwe0)
        return GetOptPowExpr(pwe0);
      if (e is FuncExpr fe0)
        return GetOptFuncExpr(fe0);
      if (e is VarExpr ve0)
        return GetOptVarExpr(ve0);
      throw new UnexpectedExprTypeException(e, e?.GetType());
    }
    
    internal OptExprWrapper GetOptExprWrapper(Expr e, Func<OptExprBase, OptExprBase> conv)
    {
      {
        var opt_e = GetOptExpr(e);
        if (conv != null)
          opt_e = conv(opt_e as OptExprBase);
        // All variables are bound as untyped objects: the numeric and string tables stay empty and
        // o_v gets one null slot per name, filled by FixVarExprs.
        var n_vn = new string[0];
        var s_vn = new string[0];
        var o_vn = this.var_names.ToArray();
        var n_v = new double[0];
        var s_v = new string[0];
        var o_v = PABCSystem.PABCSystem.ArrFill<object>(var_names.Count, null);
        opt_e = opt_e.FixVarExprs(n_v, s_v, o_v, n_vn, s_vn, o_vn);
        OptExprWrapper res;
        if (opt_e is OptNExprBase)
          res = new OptNExprWrapper(opt_e as OptNExprBase);
        else if (opt_e is OptSExprBase)
          res = new OptSExprWrapper(opt_e as OptSExprBase);
        else
          res = new OptOExprWrapper(opt_e as OptOExprBase);
        res.n_vars = n_v;
        res.s_vars = s_v;
        res.o_vars = o_v;
        res.n_vars_names = n_vn;
        res.s_vars_names = s_vn;
        res.o_vars_names = o_vn;
        // The calc actions are chained into one delegate; with no actions the combine gives null
        // and MainCalcProc stays null.
        res.MainCalcProc = (Delegate.Combine(opt_e.GetCalc().Cast<Delegate>().ToArray()) as Action) == null ? null : new CalcAction((Delegate.Combine(opt_e.GetCalc().Cast<Delegate>().ToArray()) as Action).Invoke);
        return res;
      }
    }
    
    public void InitVarNames() => 
      var_names = new List<string>();
    
    public OptConverter() => InitVarNames();
  }
}
