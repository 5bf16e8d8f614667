using System;
using System.Collections.Generic;
using System.Linq;
using CompArgsData;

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
      var res = a.Item1 == name;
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
      var tool_tip = new System.Windows.Forms.ToolTip();
      tool_tip.AutomaticDelay = 0;
      // 32767 is the largest value the tooltip accepts, keeping the description shown as long as
      // possible.
      tool_tip.AutoPopDelay = 32767;
      tool_tip.SetToolTip(ValueTextBox, descr);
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
      // Closing the dialog any way other than Run ends the program instead of continuing with the
      // old arguments.
      if (!Context.OwnerForm.done)
        PABCSystem.PABCSystem.Halt();
    }
    
    public void OnFormLoad(object a, System.EventArgs b)
    {
      // The " \"!conf\"" switch is removed from the shown command so that restarting from this
      // dialog does not reopen it.
      Context.OwnerForm.ResBox.Text = PABCSystem_implementation______.PABCSystem_implementation______.Remove(Context.curr_command, new string[] { " \"!conf\"" });
      Context.OwnerForm.ResBox.SelectionStart = Context.OwnerForm.ResBox.Text.Length;
    }
    
    public ArgsFormHandlers() => InitHandlers();
  }
  
}
