using System;
using System.Collections.Generic;
using System.Linq;
using ExprParser;
using System.Numerics;
using System.Windows.Forms;
using StmParser;
using CompArgsData;
using System.ComponentModel;
using CompArgsData_implementation______;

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
    
    public static IOptFuncExpr CreateDeflyNumFunc(OptExprBase[] a) => new OptFunc_DeflyNum(a, (ActionHandler)null);
    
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
      if (e is NLiteralExpr  &&  (NLiteralExpr)e is NLiteralExpr ne0)
        return GetOptLiteralExpr(ne0);
      if (e is SLiteralExpr  &&  (SLiteralExpr)e is SLiteralExpr se0)
        return GetOptLiteralExpr(se0);
      if (e is PlusExpr  &&  (PlusExpr)e is PlusExpr pe0)
        return GetOptPlusExpr(pe0);
      if (e is MltExpr  &&  (MltExpr)e is MltExpr me0)
        return GetOptMltExpr(me0);
      if (e is PowExpr  &&  (PowExpr)e is PowExpr pwe0)
        return GetOptPowExpr(pwe0);
      if (e is FuncExpr  &&  (FuncExpr)e is FuncExpr fe0)
        return GetOptFuncExpr(fe0);
      if (e is VarExpr  &&  (VarExpr)e is VarExpr ve0)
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
namespace CompArgsData
{
  public abstract class _CompArgException : System.Exception
  {
    public System.Collections.Generic.Dictionary<string, object> ExtraInfo;
    
    public void InitExtraInfo() => 
      ExtraInfo = new Dictionary<string, object>();
    
    public _CompArgException(string text, params System.Collections.Generic.KeyValuePair<string, object>[] d) : base("Error parsing compiller arg: " + text)
    {
      InitExtraInfo();
      foreach (var kv in d)
        ExtraInfo[kv.Key] = kv.Value;
    }
    
    protected internal _CompArgException() => InitExtraInfo();
  }
  
  public class UndefinedCompArgNameException : _CompArgException
  {
    
    public void InitUndefinedName()
    {
    }
    
    public UndefinedCompArgNameException(string name) : base($"undefined arg name \"{name}\"", new KeyValuePair<string, object>("name", name)) =>
      InitUndefinedName();
    
    protected internal UndefinedCompArgNameException() => InitUndefinedName();
  }
  
  public class CannotParseBoolArgException : _CompArgException
  {
    
    public void InitBoolParseState()
    {
    }
    
    public CannotParseBoolArgException(string name, string val) : base($"value \"{val}\" of \"{name}\" is not a boolean", new KeyValuePair<string, object>("name", name), new KeyValuePair<string, object>("val", val)) =>
      InitBoolParseState();
    
    protected internal CannotParseBoolArgException() => InitBoolParseState();
  }
  
  public class ArgsHelpForm : System.Windows.Forms.Form
  {
    
    public MiscData.ExecParams ExecParams;
    internal string fname;
    internal bool done;
    internal System.Windows.Forms.RichTextBox ResBox;
    internal System.Windows.Forms.Button ResetResButton;
    internal System.Windows.Forms.Button RunButton;
    protected internal static string[] KnownArgNames;
    
    public void ResetState()
    {
      ExecParams.ia();
      if (string.IsNullOrEmpty(fname))
        fname = "";
      done = false;
    }
    
    public ArgsHelpForm(MiscData.ExecParams ep, string fname, string curr_command)
    {
      var context = new CompArgsData_implementation______.ArgsFormContext(curr_command);
      context.OwnerForm = this;
      var handlers = new CompArgsData_implementation______.ArgsFormHandlers();
      handlers.Context = context;
      ResetState();
      // help_conf is cleared before its checkbox is built, so the "!conf" box always starts
      // unchecked.
      ep.help_conf = false;
      handlers.Context.OwnerForm.ExecParams = ep;
      handlers.Context.OwnerForm.fname = fname;
      // ArgBox constructors read the static HelpForm to add their controls, so it must be set
      // before any SimpleArgBox is created below.
      CompArgsData_implementation______.ArgBox.HelpForm = handlers.Context.OwnerForm;
      handlers.Context.OwnerForm.FormBorderStyle = FormBorderStyle.Fixed3D;
      ((Form)(handlers.Context.OwnerForm)).Text = LocaleData.LocaleData.Translate("ArgsHelpFormTitle");
      handlers.Context.OwnerForm.Load += handlers.OnFormLoad;
      handlers.Context.OwnerForm.Closing += handlers.OnFormClosing;
      ResBox = new System.Windows.Forms.RichTextBox();
      handlers.Context.OwnerForm.Controls.Add(ResBox);
      ResBox.AutoSize = true;
      ResBox.Multiline = false;
      ResBox.Font = new System.Drawing.Font("Courier New", ResBox.Font.Size);
      handlers.ResBoxChanging = false;
      ResBox.TextChanged += handlers.OnResTextChanged;
      RunButton = new System.Windows.Forms.Button();
      handlers.Context.OwnerForm.Controls.Add(RunButton);
      ((ButtonBase)RunButton).Text = LocaleData.LocaleData.Translate("RunWithNewArgs");
      ((ButtonBase)RunButton).AutoSize = true;
      RunButton.Click += handlers.OnRunClick;
      new CompArgsData_implementation______.SimpleArgBox("!conf", LocaleData.LocaleData.Translate("!conf descr"), ep.help_conf);
      new CompArgsData_implementation______.SimpleArgBox("!debug", LocaleData.LocaleData.Translate("!debug descr"), ep.debug);
      new CompArgsData_implementation______.SimpleArgBox("!lib_m", LocaleData.LocaleData.Translate("!lib_m descr"), ep.lib_mode);
      new CompArgsData_implementation______.SimpleArgBox("!supr", LocaleData.LocaleData.Translate("!supr descr"), ep.SupprIO);
      // Application.Run blocks inside the constructor until the form closes; the caller gets the
      // object only after the user has chosen.
      System.Windows.Forms.Application.Run(handlers.Context.OwnerForm);
    }
    
    internal void ResetPos(int w, int h)
    {
      ResBox.Left = 10;
      ResBox.Top = h;
      RunButton.Left = ResBox.Right + 10;
      RunButton.Top = ResBox.Top;
      // Width is the larger of the requested width and the Run button's right edge plus a 10 px
      // margin, with the frame (Width minus ClientSize.Width) added back.
      Width = PABCSystem.PABCSystem.Max(w, RunButton.Right + 10 + (Width - ClientSize.Width));
      Height = h + ResBox.Height + 10 + (Height - ClientSize.Height);
    }
    
    internal void ResetRes()
    {
      // Checkbox state is the source of truth here; ExecParams is rebuilt from it and the command
      // line is regenerated in fixed order: quoted file name, then !conf, !debug, !lib_m, !supr.
      ExecParams.help_conf = CompArgsData_implementation______.ArgBox.GetBox("!conf").CheckControl.Checked;
      ExecParams.debug = CompArgsData_implementation______.ArgBox.GetBox("!debug").CheckControl.Checked;
      ExecParams.lib_mode = CompArgsData_implementation______.ArgBox.GetBox("!lib_m").CheckControl.Checked;
      ExecParams.SupprIO = CompArgsData_implementation______.ArgBox.GetBox("!supr").CheckControl.Checked;
      // Running with "!conf" set would just open this dialog again, so Run is disabled while it is
      // checked.
      RunButton.Enabled = !ExecParams.help_conf;
      var sw = new System.Text.StringBuilder();
      sw.Append("\"");
      sw.Append(fname);
      sw.Append("\"");
      if (ExecParams.help_conf)
        sw.Append(" !conf");
      if (ExecParams.debug)
        sw.Append(" !debug");
      if (ExecParams.lib_mode)
        sw.Append(" !lib_m");
      if (ExecParams.SupprIO)
        sw.Append(" !supr");
      ResBox.Text = sw.ToString();
    }
    
    protected internal ArgsHelpForm() => ResetState();
    
    protected internal System.Windows.Forms.RichTextBox ResultBox
    {
      get => ResBox;
      set => ResBox = value;
    }
    
    protected internal System.Windows.Forms.Button RunButtonControl
    {
      get => RunButton;
      set => RunButton = value;
    }
  }
  
}
namespace CompArgsData_implementation______
{
  public class ArgNameMatcher
  {
    public string name;
    
    public void EnsureNameNotNull()
    {
      if (string.IsNullOrEmpty(name))
        name = "";
    }
    
    public ArgNameMatcher(string _name)
    {
      // The guard runs before the assignment, so a null argument still ends up stored as null.
      EnsureNameNotNull();
      name = _name;
    }
    
    public bool MatchesName(System.Tuple<string, ArgBox> a)
    {
      var name = this.name;
      var t = a;
      var res = t.Item1 == name;
      return res;
    }
    
    protected internal ArgNameMatcher() => EnsureNameNotNull();
  }
  
  public abstract class ArgBox
  {
    
    internal System.Windows.Forms.CheckBox CheckControl;
    internal System.Windows.Forms.TextBox ValueTextBox;
    internal static CompArgsData.ArgsHelpForm HelpForm;
    internal static List<System.Tuple<string, ArgBox>> All;
    
    public void InitBase()
    {
    }
    
    internal static ArgBox GetBox(string name)
    {
      var a = new CompArgsData_implementation______.ArgNameMatcher(name);
      // Find returns null when no box has this name, so .Item2 then throws; names must match those
      // registered in ArgsHelpForm exactly, case included.
      return All.Find(a.MatchesName).Item2;
    }
    
    internal static List<System.Tuple<string, ArgBox>> BoxRegistry
    {
      get => All;
      set => All = value;
    }
    
    internal virtual void UpdatePos(ref int y, ref int max_x)
    {
      CheckControl.Left = 10;
      CheckControl.Top = y;
      ValueTextBox.Left = CheckControl.Right + 5;
      ValueTextBox.Top = CheckControl.Top + 3;
      y += CheckControl.Height;
      max_x = PABCSystem.PABCSystem.Max(max_x, ValueTextBox.Right);
    }
    
    internal static void UpdatePosAll()
    {
      var y = 10;
      var max_x = 300;
      foreach (var i in All)
      {
        i.Item2.UpdatePos(ref y, ref max_x);
        y += 10;
      }
      // y now holds the bottom of the last box plus 10, which becomes the top of the result row.
      HelpForm.ResetPos(max_x + 10 + (HelpForm.Width - HelpForm.ClientSize.Width), y);
    }
    
    internal virtual void UpdateValue()
    {
      HelpForm.ResetRes();
    }
    
    internal ArgBox(string name, string descr, bool active)
    {
      InitBase();
      CheckControl = new System.Windows.Forms.CheckBox();
      CheckControl.Text = name;
      CheckControl.AutoSize = true;
      CheckControl.Checked = active;
      CheckControl.CheckedChanged += (object a, System.EventArgs b) => UpdateValue();
      HelpForm.Controls.Add(CheckControl);
      ValueTextBox = new System.Windows.Forms.TextBox();
      ValueTextBox.Text = "?";
      ValueTextBox.Cursor = HelpForm.Cursor;
      ValueTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
      ValueTextBox.ReadOnly = true;
      ValueTextBox.AutoSize = true;
      HelpForm.Controls.Add(ValueTextBox);
      var ttt = new System.Windows.Forms.ToolTip();
      ttt.AutomaticDelay = 0;
      // 32767 is the largest value the tooltip accepts, keeping the description shown as long as
      // possible.
      ttt.AutoPopDelay = 32767;
      ttt.SetToolTip(ValueTextBox, descr);
      // Registration order is layout order: UpdatePosAll stacks boxes top to bottom in this list's
      // order.
      All.Add(Tuple.Create(name, this));
    }
    
    protected internal ArgBox() => InitBase();
    
    protected internal System.Windows.Forms.CheckBox CheckBoxControl
    {
      get => CheckControl;
      set => CheckControl = value;
    }
    
    protected internal static CompArgsData.ArgsHelpForm HelpFormRef
    {
      get => HelpForm;
      set => HelpForm = value;
    }
    
    protected internal System.Windows.Forms.TextBox ValueTextBoxControl
    {
      get => ValueTextBox;
      set => ValueTextBox = value;
    }
    
    protected internal static List<System.Tuple<string, ArgBox>> AllBoxesRef
    {
      get => All;
      set => All = value;
    }
    
    static ArgBox() => All = new List<System.Tuple<string, ArgBox>>();
  }
  
  public class SimpleArgBox : ArgBox
  {
    
    public void InitSimple()
    {
    }
    
    internal SimpleArgBox(string name, string descr, bool active) : base(name, descr, active) =>
      InitSimple();
    
    protected internal SimpleArgBox() => InitSimple();
  }
  
  public class ArgsFormContext
  {
    public CompArgsData.ArgsHelpForm OwnerForm;
    public string curr_command;
    
    public void EnsureCommandNotNull()
    {
      if (string.IsNullOrEmpty(curr_command))
        curr_command = "";
    }
    
    public ArgsFormContext(string _curr_command)
    {
      // As in ArgNameMatcher, the null check runs before the assignment and does not cover the
      // passed value.
      EnsureCommandNotNull();
      curr_command = _curr_command;
    }
    
    protected internal ArgsFormContext() => EnsureCommandNotNull();
  }
  
  public class ArgsFormHandlers
  {
    public ArgsFormContext Context;
    public bool ResBoxChanging;
    
    public void InitHandlers()
    {
    }
    
    public void OnRunClick(object a, System.EventArgs b)
    {
      var sender = a;
      var e = b;
      // Clearing the static registry and form reference lets a later ArgsHelpForm start with an
      // empty box list; GetBox finds no box after this, so nothing may query boxes once Run is
      // clicked.
      ArgBox.HelpForm = null;
      ArgBox.All = new List<System.Tuple<string, ArgBox>>();
      // done must be set before Close, because OnFormClosing halts the whole program when it is
      // false.
      Context.OwnerForm.done = true;
      Context.OwnerForm.Close();
    }
    
    public void OnResTextChanged(object sender, EventArgs e)
    {
      // The body runs at most twice, and the second pass always stops at the guard because the
      // flag is cleared only after the first pass ends; it is not a retry loop.
      for (var pass = 1; pass <= 2; pass++)
      {
        // ResBoxChanging guards against re-entry: setting checkboxes below fires CheckedChanged,
        // which calls ResetRes and rewrites ResBox.Text, raising this handler again; the flag
        // makes that nested call return at once.
        if (ResBoxChanging)
          break;
        ResBoxChanging = true;
        // Resize the box to fit one more character than the text, measured with 'W' as a wide
        // glyph, then add about 3% slack; with 40 characters the width fits 41 'W's plus a
        // thirtieth of that.
        using (var graphics = Context.OwnerForm.ResBox.CreateGraphics())
          Context.OwnerForm.ResBox.Size = graphics.MeasureString(PABCSystem.PABCSystem.amg('W', Context.OwnerForm.ResBox.Text.Length + 1), Context.OwnerForm.ResBox.Font).ToSize();
        Context.OwnerForm.ResBox.Width += Context.OwnerForm.ResBox.Width / 30;
        try
        {
          var prev_comm = new System.Text.StringBuilder();
          // Walk left from the caret, collecting characters up to and including the nearest '!',
          // so the switch being typed can be found again after the text is rebuilt.
          for (var cur_pos = Context.OwnerForm.ResBox.SelectionStart; cur_pos > 0; cur_pos--)
          {
            prev_comm.Insert(0, Context.OwnerForm.ResBox.Text[cur_pos - 1]);
            if (prev_comm[0] == '!')
              break;
          }
          // The first space-separated token is the quoted file name, so it is skipped; only
          // switches are parsed. A parse failure throws _CompArgException, which leaves the
          // checkboxes as they were while the user keeps typing.
          Context.OwnerForm.ExecParams = CompArgsData.CompArgsData.ParseArgs(ExprParser_implementation______.ExprParser_implementation______.SmartSplit(Context.OwnerForm.ResBox.Text, " ", -1).Skip(1));
          ArgBox.GetBox("!conf").CheckControl.Checked = Context.OwnerForm.ExecParams.help_conf;
          ArgBox.GetBox("!debug").CheckControl.Checked = Context.OwnerForm.ExecParams.debug;
          ArgBox.GetBox("!lib_m").CheckControl.Checked = Context.OwnerForm.ExecParams.lib_mode;
          ArgBox.GetBox("!supr").CheckControl.Checked = Context.OwnerForm.ExecParams.SupprIO;
          // Caret at 0 means the text was replaced by ResetRes; put the caret back just after the
          // last occurrence of the collected fragment, or at the end if it no longer appears.
          if (Context.OwnerForm.ResBox.SelectionStart == 0)
          {
            var id = Context.OwnerForm.ResBox.Text.LastIndexOf(prev_comm.ToString());
            if (id == -1)
              Context.OwnerForm.ResBox.SelectionStart = Context.OwnerForm.ResBox.Text.Length;
            else
              Context.OwnerForm.ResBox.SelectionStart = id + prev_comm.Length;
          }
        }
        catch (_CompArgException)
        {
        }
        // Layout is redone even when parsing failed, because the box width changed above.
        ArgBox.UpdatePosAll();
        ResBoxChanging = false;
      }
    }
    
    public void OnFormClosing(object a, System.ComponentModel.CancelEventArgs b)
    {
      var sender = a;
      var e = b;
      // Closing the dialog any way other than Run ends the program instead of continuing with the
      // old arguments.
      if (!Context.OwnerForm.done)
        PABCSystem.PABCSystem.Halt();
    }
    
    public void OnFormLoad(object a, System.EventArgs b)
    {
      var sender = a;
      var e = b;
      // The " \"!conf\"" switch is removed from the shown command so that restarting from this
      // dialog does not reopen it.
      Context.OwnerForm.ResBox.Text = PABCSystem_implementation______.PABCSystem_implementation______.Remove(Context.curr_command, new string[] { " \"!conf\"" });
      Context.OwnerForm.ResBox.SelectionStart = Context.OwnerForm.ResBox.Text.Length;
    }
    
    public ArgsFormHandlers() => InitHandlers();
  }
  
}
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
