using System.Collections.Generic;
using System.Windows.Forms;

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
      ExecParams.Reset();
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
      handlers.Context.OwnerForm.Text = LocaleData.LocaleData.Translate("ArgsHelpFormTitle");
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
      RunButton.Text = LocaleData.LocaleData.Translate("RunWithNewArgs");
      RunButton.AutoSize = true;
      RunButton.Click += handlers.OnRunClick;
      new CompArgsData_implementation______.SimpleArgBox("!conf", LocaleData.LocaleData.Translate("!conf descr"), ep.help_conf);
      new CompArgsData_implementation______.SimpleArgBox("!debug", LocaleData.LocaleData.Translate("!debug descr"), ep.debug);
      new CompArgsData_implementation______.SimpleArgBox("!lib_m", LocaleData.LocaleData.Translate("!lib_m descr"), ep.lib_mode);
      new CompArgsData_implementation______.SimpleArgBox("!supr", LocaleData.LocaleData.Translate("!supr descr"), ep.SupprIO);
      // Application.Run blocks inside the constructor until the form closes; the caller gets the
      // object only after the user has chosen.
      System.Windows.Forms.Application.Run(handlers.Context.OwnerForm);
    }
    
    internal void ResetPos(int w, int top)
    {
      ResBox.Left = 10;
      ResBox.Top = top;
      RunButton.Left = ResBox.Right + 10;
      RunButton.Top = ResBox.Top;
      // Width is the larger of the requested width and the Run button's right edge plus a 10 px
      // margin, with the frame (Width minus ClientSize.Width) added back.
      Width = PABCSystem.PABCSystem.Max(w, RunButton.Right + 10 + (Width - ClientSize.Width));
      Height = top + ResBox.Height + 10 + (Height - ClientSize.Height);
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
