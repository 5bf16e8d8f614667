/*
 * Defines three groups of exceptions: errors raised while a script is compiled, errors raised
 * while a saved script is loaded, and errors for wrong settings. It also holds the run-time
 * ExecutingContext and several statement kinds: assignments (ExprStm), operators (OperStmBase),
 * directives (DrctStmBase), and static-or-computed input values. Text is turned into statements by
 * the FromString methods. The Optimize and FinalOptimize passes then thread sets of variable names
 * known to hold numbers (nvn), strings (svn) or other values (ovn) from one statement to the next,
 * so their order matters. Save writes a kind tag before the payload, and each Load reads it back
 * in the same order. At run time the actions returned by GetCalc read and write the variable
 * dictionaries of an ExecutingContext, which steps from block to block and keeps the call stack.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PABCExtension;
using PABCSystem;

using System.Windows.Input;
using ExprParser;

using System.IO;

namespace StmParser
{     
    // Компиляция-исполнение-сериализация
    // Экзепшнs
    
    public abstract class FileCompilingException: System.Exception
    {
        /// <summary>
        /// Keys are the parameter names of the derived constructors, such as "name", "lbl" or
        /// "max", and values are the arguments they received, kept as object so ints, strings,
        /// arrays and expressions can be stored side by side.
        /// </summary>
        public Dictionary<string,object> ExtraInfo = new Dictionary<string, object>();  
        /// <summary>
        /// The message always begins "Precompiling error in block " followed by Sender as
        /// interpolated text. A null Sender, as ConstExprExpectedException passes, therefore gives
        /// "Precompiling error in block : " plus the text. The initial empty ExtraInfo is replaced
        /// by the dictionary built from d.
        /// </summary>
        public /*constructor*/ FileCompilingException(object Sender, string text, params KeyValuePair<string,object>[] d): base($"Precompiling error in block {Sender}: "+text) { this.Sender = Sender; this.ExtraInfo=PABCSystem.PABCSystem.Dict(d); }
        /// <summary>
        /// Lets derived classes be created without arguments: Sender stays null, ExtraInfo keeps
        /// its empty initial dictionary and the message is the default one of System.Exception.
        /// </summary>
        protected internal FileCompilingException() {}
        /// <summary>
        /// Holds whatever the thrower passed, for example a Script, a StmBlock or null, so readers
        /// must check its type before using it.
        /// </summary>
        public object Sender; // в мессадже но не в ди
    }
    
    public class CannotOverrideConstException : FileCompilingException
    {
        /// <summary>
        /// Sender is the Script, not a block, since a !sngdef name is defined for the whole script;
        /// the name is also placed in ExtraInfo under "name".
        /// </summary>
        public /*constructor*/ CannotOverrideConstException(Script scr, string name) : base(scr, $"\"{name}\" has already been defined as a !sngdef and cannot be redefined", new KeyValuePair<string,object>("name",name)) {}
    }
    
    public class InvalidUseOfConstDefException : FileCompilingException
    {
        public /*constructor*/ InvalidUseOfConstDefException(object Sender, string text) : base(Sender, $@"the name ""{text}"" cannot be used as an lvalue", new KeyValuePair<string,object>("text",text)) {}
    }
    
    public class ConflictingVarTypesException : FileCompilingException
    {
        public /*constructor*/ ConflictingVarTypesException(object Sender, string vname) : base(Sender, $"Variable type of \"{vname}\" is computed as different types in different assignments.", new KeyValuePair<string,object>("vname",vname)) {}
    }
    
    public class VarDefOtherTException : FileCompilingException
    {
        protected internal VarDefOtherTException() {}
        /// <summary>
        /// ExecutingContext.SetVar throws this with a null Sender, so its message carries no block
        /// and only the fixed text says what went wrong.
        /// </summary>
        public /*constructor*/ VarDefOtherTException(object Sender) : base(Sender, "a variable fixed by !SngDef to one type cannot take a value of the other type") {}
    }
    
    public class InvalidVarTypeException : FileCompilingException
    {
        protected internal InvalidVarTypeException() {}
        public /*constructor*/ InvalidVarTypeException(object Sender, string tname) : base(Sender, $"\"{tname}\" is not a variable type (Num or Str expected)", new KeyValuePair<string,object>("tname",tname)) {}
    }
    
    public class InvalidVarAccessTypeException : FileCompilingException
    {
        protected internal InvalidVarAccessTypeException() {}
        public /*constructor*/ InvalidVarAccessTypeException(object Sender, string text) : base(Sender, $"\"{text}\" is not an access specifier (readonly or const=... expected)", new KeyValuePair<string,object>("text",text)) {}
    }
    
    public class UndefinedDirectiveNameException : FileCompilingException
    {
        protected internal UndefinedDirectiveNameException() {}
        public /*constructor*/ UndefinedDirectiveNameException(object Sender, string text) : base(Sender, $"unknown directive in \"{text}\"", new KeyValuePair<string,object>("text",text)) {}
    }
    
    public class UndefinedOperNameException : FileCompilingException
    {
        protected internal UndefinedOperNameException() {}
        public /*constructor*/ UndefinedOperNameException(object Sender, string name) : base(Sender, $"unknown operator \"{name}\"", new KeyValuePair<string,object>("name",name)) {}
    }
    
    public class RefFileNotFound : FileCompilingException
    {
        protected internal RefFileNotFound() {}
        public /*constructor*/ RefFileNotFound(object Sender, string fname) : base(Sender, $"file \"{fname}\" not found", new KeyValuePair<string,object>("fname",fname)) {}
    }
    
    public class InvalidLabelCharactersException : FileCompilingException
    {
        protected internal InvalidLabelCharactersException() {}
    }
    
    public class RecursionTooBig : FileCompilingException
    {
        protected internal RecursionTooBig() {}
        /// <summary>
        /// ExecutingContext.Push throws this once the call stack holds more than max blocks;
        /// ExtraInfo["max"] keeps the limit as a boxed int.
        /// </summary>
        public /*constructor*/ RecursionTooBig(object Sender, int max) : base(Sender, $"recursion is too deep (more than {max} nested calls)", new KeyValuePair<string,object>("max",max)) {}
    }
    
    public class InsufficientStmParamCount : FileCompilingException
    {
        protected internal InsufficientStmParamCount() {}
        /// <summary>
        /// Words in par are joined with single spaces; for par {"key","65"} and count 3 the message
        /// reads "key 65" has 2 words, at least 3 expected, and ExtraInfo keeps the array itself.
        /// </summary>
        public /*constructor*/ InsufficientStmParamCount(Script scr, int count, string[] par) : base(scr, $"\"{string.Join(" ", par)}\" has {par.Length} words, at least {count} expected", new KeyValuePair<string,object>("count",count), new KeyValuePair<string,object>("par",par)) {}
    }
    
    public class InvalidSleepLengthException : FileCompilingException
    {
        protected internal InvalidSleepLengthException() {}
        public /*constructor*/ InvalidSleepLengthException(object Sender, int ms) : base(Sender, $"sleep length {ms} is negative", new KeyValuePair<string,object>("ms",ms)) {}
    }
    
    public class InvalidKeyCodeException : FileCompilingException
    {
        protected internal InvalidKeyCodeException() {}
        public /*constructor*/ InvalidKeyCodeException(object Sender, int code) : base(Sender, $"{code} is not a valid key code", new KeyValuePair<string,object>("code",code)) {}
    }
    
    public class InvalidMouseKeyCodeException : FileCompilingException
    {
        protected internal InvalidMouseKeyCodeException() {}
        public /*constructor*/ InvalidMouseKeyCodeException(object Sender, int code) : base(Sender, $"{code} is not a valid mouse button code", new KeyValuePair<string,object>("code",code)) {}
    }
    
    public class InvalidCompNameException : FileCompilingException
    {
        protected internal InvalidCompNameException() {}
        public /*constructor*/ InvalidCompNameException(object Sender, string name) : base(Sender, $"\"{name}\" is not a comparison (< > <= >= = <> expected)", new KeyValuePair<string,object>("name",name)) {}
    }
    
    public class InvalidUseStartPosException : FileCompilingException
    {
        protected internal InvalidUseStartPosException() {}
        /// <summary>
        /// Thrown by DrctStmBase.FromString when !StartPos is not the first statement of a labelled
        /// block or is met a second time in the same block.
        /// </summary>
        public /*constructor*/ InvalidUseStartPosException(object Sender) : base(Sender, "!StartPos must be the first line of a labelled block, once") {}
    }
    
    public class ConstExprExpectedException : FileCompilingException
    {
        protected internal ConstExprExpectedException() {}
        /// <summary>
        /// No sender is available here, so null is passed; the offending expression is stored in
        /// ExtraInfo["expr"] for callers that need more than the text.
        /// </summary>
        public /*constructor*/ ConstExprExpectedException(string text, OptExprBase expr) : base(null, $"\"{text}\" must be a constant expression", new KeyValuePair<string,object>("text",text), new KeyValuePair<string,object>("expr",expr)) {}
    }
    
    public class DuplicateLabelNameException : FileCompilingException
    {
        protected internal DuplicateLabelNameException() {}
        public /*constructor*/ DuplicateLabelNameException(object Sender, string lbl) : base(Sender, $"label \"{lbl}\" is defined more than once", new KeyValuePair<string,object>("lbl",lbl)) {}
    }
    
    public class EntryPointNotFoundException : FileCompilingException
    {
        protected internal EntryPointNotFoundException() {}
        public /*constructor*/ EntryPointNotFoundException(object Sender) : base(Sender, "the label to start from was not found") {}
    }
    
    public class CanOnlyStartFromStartPosException : FileCompilingException
    {
        protected internal CanOnlyStartFromStartPosException() {}
        public /*constructor*/ CanOnlyStartFromStartPosException(object Sender) : base(Sender, "the script uses !StartPos, so it can only start at a block marked with it") {}
    }
    
    public class LabelNotFoundException : FileCompilingException
    {
        protected internal LabelNotFoundException() {}
        public /*constructor*/ LabelNotFoundException(object Sender, string lbl) : base(Sender, $"label \"{lbl}\" not found", new KeyValuePair<string,object>("lbl",lbl)) {}
    }
    
    public class OutputStreamEmptyException : InnerException
    {
        protected internal OutputStreamEmptyException() {}
    }
    
    // Экзепшины, учавствующие в сохранении
    
    public class InvalidStmBlIdException : LoadException
    {
        /// <summary>
        /// Takes the ID read from the stream and the number of blocks known at that point; for ID 7
        /// with 5 blocks the message is "Unknown StmBlock ID: 7 (of 5)".
        /// </summary>
        public /*constructor*/ InvalidStmBlIdException(int id, int count) : base($"Unknown StmBlock ID: {id} (of {count})") {}
    }
    
    public class InvalidComprTException : LoadException
    {
        public /*constructor*/ InvalidComprTException(int t) : base($"Unknown ComparisonType ID: {t}") {}
    }
    
    public class InvalidInpTException : LoadException
    {
        public /*constructor*/ InvalidInpTException(byte t) : base($"Unknown InputType ID: {t}") {}
    }
    
    public class InvalidBlRefTException : LoadException
    {
        public /*constructor*/ InvalidBlRefTException(byte t) : base($"Unknown BlockReferenceType ID: {t}") {}
    }
    
    public class InvalidStmTException : LoadException
    {
        public /*constructor*/ InvalidStmTException(byte t) : base($"Unknown StmType ID: {t}") {}
    }
    
    public class InvalidOperTException : LoadException
    {
        /// <summary>
        /// The two bytes are the group byte and the operator byte in the order OperStmBase.Load
        /// reads them, so both appear in the message.
        /// </summary>
        public /*constructor*/ InvalidOperTException(byte t, byte t2) : base($"Unknown operator ID: {t} {t2}") {}
    }
    
    public class InvalidDrctTException : LoadException
    {
        /// <summary>
        /// Same pair of bytes as DrctStmBase.Load reads them: group first, then directive code.
        /// </summary>
        public /*constructor*/ InvalidDrctTException(byte t, byte t2) : base($"Unknown directive ID: {t} {t2}") {}
    }
    
    public class InvalidSngDefValTException : LoadException
    {
        public /*constructor*/ InvalidSngDefValTException(byte t) : base($"Unknown SngDef value type ID: {t}") {}
    }
    
    public class InvalidSngDefAccessTException : LoadException
    {
        public /*constructor*/ InvalidSngDefAccessTException(byte t) : base($"Unknown SngDef access specifier ID: {t}") {}
    }
    
    // Остальные экзепшины
    
    public abstract class WrongSettingsException: System.Exception
    {
        public Dictionary<string,object> ExtraInfo = new Dictionary<string, object>();  
        /// <summary>
        /// Sender is stored only when it is a StmBlock; the as-cast leaves the field null for a
        /// Script or any other object, even though the message still shows it.
        /// </summary>
        public /*constructor*/ WrongSettingsException(object Sender, string text, params KeyValuePair<string,object>[] d): base($"Precompiling error in block {Sender}: "+text) { this.Sender = Sender as StmBlock; }
        public StmBlock Sender; // в мессадже но не в ди
    }
    
    public class CannotSerializeInExecModeException : WrongSettingsException
    {
        /// <summary>
        /// With the default argument the message reads "cannot serialize a Script in Normal
        /// execution mode".
        /// </summary>
        public /*constructor*/ CannotSerializeInExecModeException(object Sender, DExecutionMode m = DExecutionMode.Normal) : base(Sender, $"cannot serialize a Script in {m} execution mode") {}
    }
    
    public class CannotExecInLibModeException : WrongSettingsException
    {
        public /*constructor*/ CannotExecInLibModeException(object Sender, DLoadingMode m = DLoadingMode.Library) : base(Sender, $"cannot execute a Script in {m} loading mode") {}
    }

    public enum DExecutionMode { Normal }
    public enum DLoadingMode { Library }

    // Исполнение

    public delegate void OutputHandler(string s);
    public delegate void SuspendedHandler();
    public delegate void StopHandler();
    public enum VarAccessT: byte { none, read_only, init_only }

    /// <summary>
    /// Holds input state kept apart from the real devices: a mouse position and one byte per key
    /// code, so any code from 0 to 255 indexes KeyStates.
    /// </summary>
    public sealed class SuppressedIOData: object
    {
        public int MouseX;
        public int MouseY;
        public byte[] KeyStates = new byte[256];
    }
    
    public sealed class ExecutingContext: object
    {
        public Script scr;
        /// <summary>
        /// The block about to run; null means the current chain ended, and ExecuteNext then resumes
        /// from the call stack.
        /// </summary>
        public StmBlock curr;
        /// <summary>
        /// Set to curr.next just before curr runs, so a statement that decides control flow can
        /// overwrite it during Execute and choose where execution goes.
        /// </summary>
        public StmBlock next;
        /// <summary>
        /// A variable name lives in at most one of NumericVars and StringVars at a time, because
        /// SetVar removes it from the other dictionary on every write.
        /// </summary>
        public Dictionary<string, double> NumericVars = new Dictionary<string,double>();
        public Dictionary<string, string> StringVars = new Dictionary<string,string>();
        /// <summary>
        /// Blocks to return to; ExecuteNext pops one whenever curr becomes null.
        /// </summary>
        public Stack<StmBlock> CallStack = new Stack<StmBlock>();
        public int max_recursion;
        
        /// <summary>
        /// The block is pushed before the depth check, so a depth equal to max_recursion is
        /// allowed. With max_recursion 100 the 100th push succeeds and the 101st throws, leaving
        /// that block on the stack.
        /// </summary>
        public void Push(StmBlock bl)
        {
            this.CallStack.Push(bl);
            if (this.CallStack.Count > this.max_recursion)
                throw new RecursionTooBig(this.scr, max_recursion);
        }
        /// <summary>
        /// On an empty stack bl is set to null and false is returned; ExecuteNext passes that false
        /// on as the signal that the script has finished.
        /// </summary>
        public bool Pop(ref StmBlock bl)
        {
            bool Result = this.CallStack.Count > 0;
            if (Result)
                bl = this.CallStack.Pop();
            else
                bl = null;
            return Result;
        }
        
        /// <summary>
        /// Chooses the dictionary by the run-time type of val. A double is refused for a name fixed
        /// as a string by !sngdef, and a string for a name fixed as a number. Any other value,
        /// including null, removes the name from both dictionaries.
        /// </summary>
        public void SetVar(string vname, object val)
        {
            if (val is double)
            {
                if (scr.SingleDefStrings.ContainsKey(vname))
                    throw new VarDefOtherTException(null);
                // Removing the name from the string dictionary first keeps it in exactly one
                // dictionary, so x="a" followed by x=1 leaves only NumericVars["x"].
                StringVars.Remove(vname);
                NumericVars[vname] = (double)val;
            }
            else if (val is string)
            {
                if (scr.SngDefNums.ContainsKey(vname))
                    throw new VarDefOtherTException(null);
                NumericVars.Remove(vname);
                StringVars[vname] = (string)val;
            }
            else
            {
                NumericVars.Remove(vname);
                StringVars.Remove(vname);
            }
        }
        
        /// <summary>
        /// Runs one step and returns whether execution goes on. With curr null it pops the return
        /// block into curr and reports false only when the stack is empty. Otherwise it runs curr
        /// and moves to next: for a block A whose next is B, curr becomes B unless A changed next
        /// while running.
        /// </summary>
        public bool ExecuteNext()
        {
            if (this.curr == null)
                return this.Pop(ref this.curr);
            else
            {
                // Must be set before Execute, because jumps and calls change next during Execute;
                // assigning it afterwards would undo their choice.
                this.next = this.curr.next;
                this.curr.Execute(this);
                this.curr = this.next;
                return true;
            }
        }
        
        /// <summary>
        /// The call stack and variable dictionaries start empty, so the first ExecuteNext runs
        /// entry_point with no variables defined.
        /// </summary>
        public /*constructor*/ ExecutingContext(Script scr, StmBlock entry_point, int max_recursion)
        {
            this.scr = scr;
            this.curr = entry_point;
            this.max_recursion = max_recursion;
        }
    }
    
    // OperStmBase and its descendants
    
    public sealed class ExprStm: StmBase
    {
        public string vname;
        public OptExprWrapper Expression;
        public ExprStm(StmBlock sb, string text)
        {
            // The text is split once on "=", so for "x=a+1" vname is "x" and the expression is
            // parsed from "a+1".
            string[] parts = text.SmartSplit("=", 2);
            this.vname = parts[0];
            this.Expression = OptExprWrapper.FromExpr(Expr.FromString(parts[1]), null);
        }
        public ExprStm(string vname, OptExprWrapper e, StmBlock bl, Script scr) { this.vname = vname; this.Expression = e; this.Block = bl; this.Script = scr; }
        protected internal ExprStm() {}
        
        /// <summary>
        /// Compares by reference: when optimizing returned the same wrapper this statement is
        /// reused, so a caller can tell from the result alone whether anything changed.
        /// </summary>
        public StmBase Simplify(OptExprWrapper ne)
        {
            if (this.Expression == ne)
                return this;
            else
                return new ExprStm(this.vname, ne, this.Block, this.Script);
        }

        /// <summary>
        /// After optimizing the expression, the target name is moved into the set matching the type
        /// of its result, so statements after this one see x as numeric after x=1. If the result is
        /// neither numeric nor string, both sets are left as they were.
        /// </summary>
        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            StmBase Result = this.Simplify(this.Expression.Optimize(nvn, svn));
            // The cast always holds because Simplify returns either this or a new ExprStm.
            OptExprBase main = ((ExprStm)Result).Expression.GetMain();
            if (main is OptNExprBase)
            {
                nvn.Add(this.vname);
                svn.Remove(this.vname);
            }
            else if (main is OptSExprBase)
            {
                nvn.Remove(this.vname);
                svn.Add(this.vname);
            }
            return Result;
        }
        
        /// <summary>
        /// Like Optimize, but every outcome is recorded: the name ends in exactly one of nvn, svn
        /// and ovn, with ovn taking results that are neither numeric nor string.
        /// </summary>
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            StmBase Result = this.Simplify(this.Expression.FinalOptimize(nvn, svn, ovn));
            OptExprBase main = ((ExprStm)Result).Expression.GetMain();
            if (main is OptNExprBase)
            {
                nvn.Add(this.vname);
                svn.Remove(this.vname);
                ovn.Remove(this.vname);
            }
            else if (main is OptSExprBase)
            {
                nvn.Remove(this.vname);
                svn.Add(this.vname);
                ovn.Remove(this.vname);
            }
            else
            {
                nvn.Remove(this.vname);
                svn.Remove(this.vname);
                ovn.Add(this.vname);
            }
            return Result;
        }
        
        /// <summary>
        /// Returns an array of zero or one wrapper, since an assignment has a single expression.
        /// </summary>
        public override OptExprWrapper[] FindVarUsages(string vn)
        {
            OptExprWrapper[] Result;
            if (this.Expression.DoesUseVar(vn))
                Result = new OptExprWrapper[]{Expression};
            else
                Result = new OptExprWrapper[0];
            return Result;
        }
        
        /// <summary>
        /// True only for the assigned name; names merely read in the expression do not count.
        /// </summary>
        public override bool DoesRewriteVar(string vn)
        {
            return this.vname == vn;
        }
        
        /// <summary>
        /// Tag 0 marks an assignment among statement kinds, next to 1 for operators and 2 for
        /// directives. Load expects that tag already consumed and reads the name and expression in
        /// the order written here.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)0);
            bw.Write(this.vname);
            this.Expression.Save(bw);
        }
        public static ExprStm Load(BinaryReader br, StmBlock[] sbs)
        {
            ExprStm Result = new ExprStm();
            Result.vname = br.ReadString();
            Result.Expression = OptExprWrapper.Load(br);
            return Result;
        }
        
        /// <summary>
        /// The value goes through SetVar rather than straight into a dictionary, so the !sngdef
        /// type rules are enforced on every assignment.
        /// </summary>
        internal void Calc(ExecutingContext ec)
        {
            ec.SetVar(this.vname, this.Expression.Calc(ec.NumericVars, ec.StringVars));
        }
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]{this.Calc};
        }
        
        /// <summary>
        /// Appends " //Const" when the expression is a literal, marking assignments whose value was
        /// folded to a constant.
        /// </summary>
        public override String ToString()
        {
            var Result = "";
            if (this.Expression.GetMain() is IOptLiteralExpr)
                Result = $@"{this.vname}={this.Expression} //Const";
            else
                Result = $@"{this.vname}={this.Expression}";
            return Result;
        }
    }
    
    public abstract class OperStmBase: StmBase
    {
        /// <summary>
        /// Matching on par[0] ignores case, so "KeyD" and "keyd" both give OperKeyDown. par must
        /// hold at least one word. Susp, Return and Halt ignore any further words, and an unknown
        /// name throws UndefinedOperNameException with the block as sender.
        /// </summary>
        public static OperStmBase FromString(StmBlock sb, string[] par)
        {
            if (par[0].ToLower()=="key") return new OperKey(sb, par);
            else if (par[0].ToLower()=="keyd") return new OperKeyDown(sb, par);
            else if (par[0].ToLower()=="keyu") return new OperKeyUp(sb, par);
            else if (par[0].ToLower()=="keyp") return new OperKeyPress(sb, par);
            else if (par[0].ToLower()=="mouse") return new OperMouse(sb, par);
            else if (par[0].ToLower()=="moused") return new OperMouseDown(sb, par);
            else if (par[0].ToLower()=="mouseu") return new OperMouseUp(sb, par);
            else if (par[0].ToLower()=="mousep") return new OperMousePress(sb, par);
            else if (par[0].ToLower()=="mousepos") return new OperMousePos(sb, par);
            else if (par[0].ToLower()=="getkey") return new OperGetKey(sb, par);
            else if (par[0].ToLower()=="getkeytrigger") return new OperGetKeyTrigger(sb, par);
            else if (par[0].ToLower()=="getmousepos") return new OperGetMousePos(sb, par);
            else if (par[0].ToLower()=="call") return new OperCall(sb, par);
            else if (par[0].ToLower()=="callif") return new OperCallIf(sb, par);
            else if (par[0].ToLower()=="jump") return new OperJump(sb, par);
            else if (par[0].ToLower()=="jumpif") return new OperJumpIf(sb, par);
            else if (par[0].ToLower()=="susp") return new OperSusp();
            else if (par[0].ToLower()=="return") return new OperReturn();
            else if (par[0].ToLower()=="halt") return new OperHalt();
            else if (par[0].ToLower()=="sleep") return new OperSleep(sb, par);
            else if (par[0].ToLower()=="random") return new OperRandom(sb, par);
            else if (par[0].ToLower()=="output") return new OperOutput(sb, par);
            else throw new UndefinedOperNameException(sb,par[0]);
        }
        /// <summary>
        /// Writes only the statement kind tag 1.
        /// </summary>
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
        }
        /// <summary>
        /// Reads a group byte and an operator byte. In every group a Const variant's code is its
        /// plain operator's code plus 128, so Call is 3 and ConstCall is 131. FromString never
        /// creates these Const variants. Any unknown pair throws InvalidOperTException.
        /// </summary>
        public static OperStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            OperStmBase Result;
            byte b1 = br.ReadByte();
            byte b2 = br.ReadByte();
            switch(b1) {
                case 1: // Keyboard operators
                {
                    switch(b2) {
                        case 1: // Key
                            Result = OperKey.Load(br);
                            break;
                        case 2: // KeyDown
                            Result = OperKeyDown.Load(br);
                            break;
                        case 3: // KeyUp
                            Result = OperKeyUp.Load(br);
                            break;
                        case 4: // KeyPress
                            Result = OperKeyPress.Load(br);
                            break;
                        case 130: // ConstKeyDown
                            Result = OperConstKeyDown.Load(br);
                            break;
                        case 131: // ConstKeyUp
                            Result = OperConstKeyUp.Load(br);
                            break;
                        case 132: // ConstKeyPress
                            Result = OperConstKeyPress.Load(br);
                            break;
                        default: // Invalid operator
                            throw new InvalidOperTException(b1,b2);
                    }
                }
                break;
                case 2: // Mouse operators
                {
                    switch(b2) {
                        case 1: // Mouse
                            Result = OperMouse.Load(br);
                            break;
                        case 2: // MouseDown
                            Result = OperMouseDown.Load(br);
                            break;
                        case 3: // MouseUp
                            Result = OperMouseUp.Load(br);
                            break;
                        case 4: // MousePress
                            Result = OperMousePress.Load(br);
                            break;
                        case 130: // ConstMouseDown
                            Result = OperConstMouseDown.Load(br);
                            break;
                        case 131: // ConstMouseUp
                            Result = OperConstMouseUp.Load(br);
                            break;
                        case 132: // ConstMousePress
                            Result = OperConstMousePress.Load(br);
                            break;
                        default: // Invalid operator
                            throw new InvalidOperTException(b1,b2);
                    }
                }
                break;
                case 3: // Getter operators
                {
                    switch(b2) {
                        case 1: // MousePos
                            Result = OperMousePos.Load(br);
                            break;
                        case 2: // GetKey
                            Result = OperGetKey.Load(br);
                            break;
                        case 3: // GetKeyTrigger
                            Result = OperGetKeyTrigger.Load(br);
                            break;
                        case 4: // GetMousePos
                            Result = OperGetMousePos.Load(br);
                            break;
                        case 129: // ConstMousePos
                            Result = OperConstMousePos.Load(br);
                            break;
                        case 130: // ConstGetKey
                            Result = OperConstGetKey.Load(br);
                            break;
                        case 131: // ConstGetKeyTrigger
                            Result = OperConstGetKeyTrigger.Load(br);
                            break;
                        default: // Invalid operator
                            throw new InvalidOperTException(b1,b2);
                    }
                }
                break;
                case 4: // Calling operators
                {
                    switch(b2) {
                        case 1: // Jump
                            // Calling operators receive sbs so the block references they saved can
                            // be turned back into StmBlock objects.
                            Result = OperJump.Load(br, sbs);
                            break;
                        case 2: // JumpIf
                            Result = OperJumpIf.Load(br, sbs);
                            break;
                        case 3: // Call
                            Result = OperCall.Load(br, sbs);
                            break;
                        case 4: // CallIf
                            Result = OperCallIf.Load(br, sbs);
                            break;
                        case 131: // ConstCall
                            Result = OperConstCall.Load(br, sbs);
                            break;
                        default: // Invalid operator
                            throw new InvalidOperTException(b1,b2);
                    }
                }
                break;
                // Susp, Return and Halt carry no payload, so only the two code bytes were stored
                // and fresh instances are made.
                case 5: // Scripting Continuation operators
                {
                    switch(b2) {
                        case 1: // Susp
                            Result = new OperSusp();
                            break;
                        case 2: // Return
                            Result = new OperReturn();
                            break;
                        case 3: // Halt
                            Result = new OperHalt();
                            break;
                        default: // Invalid operator
                            throw new InvalidOperTException(b1,b2);
                    }
                }
                break;
                case 6: // Other operators
                {
                    switch(b2) {
                        case 1: // Sleep
                            Result = OperSleep.Load(br);
                            break;
                        case 2: // Random
                            Result = OperRandom.Load(br);
                            break;
                        case 3: // Output
                            Result = OperOutput.Load(br);
                            break;
                        case 129: // ConstSleep
                            Result = OperConstSleep.Load(br);
                            break;
                        case 131: // ConstOutput
                            Result = OperConstOutput.Load(br);
                            break;
                        default: // Invalid operator
                            throw new InvalidOperTException(b1,b2);
                    }
                }
                break;
                default: // Invalid operator
                    throw new InvalidOperTException(b1,b2);
            }
            return Result;
        }

    }
    
    // DirectiveStmBase and its descendants
    
    public abstract class DrctStmBase: StmBase
    {
        /// <summary>
        /// The text is split on spaces and the first word is matched ignoring case. Only !sngdef
        /// yields a statement. For !fref and !startpos Result stays null, so the caller receives no
        /// statement for them.
        /// </summary>
        public static DrctStmBase FromString(StmBlock sb, string text)
        {
            DrctStmBase Result = default;
            string[] s = text.SmartSplit(" ", -1);
            if (s[0].ToLower()=="!fref")
                DrctFRef.Create(sb, s);
            else if (s[0].ToLower()=="!sngdef")
                Result = new SingleDefinitionDirective(sb, s);
            else if (s[0].ToLower()=="!startpos")
            {
                // Allowed only as the first statement of a labelled block and only once. A
                // repeated !StartPos is caught by the StartPos flag even while stms is still
                // empty.
                if (sb.stms.Count == 0 && sb.lbl != "" && !sb.StartPos)
                {
                    sb.scr.start_pos_def = true;
                    sb.StartPos = true;
                }
                else
                    throw new InvalidUseStartPosException(sb.scr);
            }
            else throw new UndefinedDirectiveNameException(sb,text);
            return Result;
        }
        /// <summary>
        /// Directives add no run-time actions; their whole effect happens while the script is
        /// compiled.
        /// </summary>
        public override IEnumerable<Action<ExecutingContext>> GetCalc()
        {
            return new Action<ExecutingContext>[]{};
        }
        
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
        }
        /// <summary>
        /// Only group 1 with code 1 (SngDef) is a valid directive; every other pair throws
        /// InvalidDrctTException.
        /// </summary>
        public static DrctStmBase Load(BinaryReader br, StmBlock[] sbs)
        {
            byte b1 = br.ReadByte();
            byte b2 = br.ReadByte();
            switch(b1) {
                case 1: // Context directives
                {
                    switch(b2) {
                        case 1: // SngDef
                            return SingleDefinitionDirective.Load(br);
                        default: // Invalid directive
                            throw new InvalidDrctTException(b1,b2);
                    }
                }
                default: // Invalid directive
                    throw new InvalidDrctTException(b1,b2);
            }
        }
    }
    
    // InputSValue and its descendants
    
    public abstract class InputSValue: object
    {
        /// <summary>
        /// The text an operator uses: fixed for static values, and rewritten by each run of the
        /// action from GetCalc for computed ones.
        /// </summary>
        public string res = "";
        /// <summary>
        /// Null means there is nothing to compute at run time, which is the case for static text.
        /// </summary>
        public virtual Action<ExecutingContext> GetCalc()
        {
            return null;
        }
        
        public virtual InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }
        public virtual InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }
        /// <summary>
        /// Null means the variable is not used; only computed values can return their expression.
        /// </summary>
        public virtual OptExprWrapper FindVarUsages(string vn)
        {
            return null;
        }

        public abstract void Save(BinaryWriter bw);
        /// <summary>
        /// Tag 1 is followed by the text itself and tag 2 by a saved expression, mirroring the Save
        /// methods of the two subclasses.
        /// </summary>
        public static InputSValue Load(BinaryReader br)
        {
            byte b = br.ReadByte();
            switch(b) {
                case 1: // StaticSInputSValue
                    return new SInputSValue(br.ReadString());
                case 2: // DynamicSInputSValue
                    return new DInputSValue(OptExprWrapper.Load(br) as OptSExprWrapper);
                default: // Invalid input type
                    throw new InvalidInpTException(b);
            }
        }
    }
    
    public sealed class SInputSValue: InputSValue
    {
        public /*constructor*/ SInputSValue(string res) { this.res = res; }
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(this.res);
        }
        
        public override String ToString()
        {
            return $@"""{this.res}""";
        }
    }
    
    /// <summary>
    /// Text given as an expression, computed into res by the action GetCalc returns.
    /// </summary>
    public sealed class DInputSValue: InputSValue
    {
        public OptSExprWrapper e;
        public /*constructor*/ DInputSValue(string text) { this.e = OptExprWrapper.FromExpr(Expr.FromString(text), OptExprBase.AsStrExpr) as OptSExprWrapper; }
        public /*constructor*/ DInputSValue(OptSExprWrapper e) { this.e = e; }
        
        internal void Calc(ExecutingContext ec)
        {
            // Runs on every execution, so res always holds the value for the current variable
            // contents.
            this.res = this.e.CalcS(ec.NumericVars, ec.StringVars);
        }
        public override Action<ExecutingContext> GetCalc()
        {
            return this.Calc;
        }
        
        /// <summary>
        /// A constant expression becomes static text; an unchanged one keeps this instance.
        /// </summary>
        public InputSValue Simplify(OptExprWrapper ne)
        {
            // The literal check comes before the identity check, so even an unchanged constant
            // expression becomes an SInputSValue, with its value turned into text by ObjToStr.
            if (ne.GetMain() is IOptLiteralExpr)
                return new SInputSValue(StmBase.ObjToStr(ne.GetMain().GetRes()));
            if (ne == this.e) return this;
            return new DInputSValue(ne as OptSExprWrapper);
        }
        public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(this.e.Optimize(nvn, svn));
        }
        public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(this.e.FinalOptimize(nvn, svn, ovn));
        }
        public override OptExprWrapper FindVarUsages(string vn)
        {
            return this.e.DoesUseVar(vn) ? this.e : null;
        }
        
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
            this.e.Save(bw);
        }
        
        public override String ToString()
        {
            return this.e.ToString();
        }
    }
    
    // InputNValue and its descendants
    
    public abstract class InputNValue: object
    {
        /// <summary>
        /// Fixed for static numbers; for computed ones it is overwritten each time the action from
        /// GetCalc runs.
        /// </summary>
        public double res;
        /// <summary>
        /// A null result means nothing has to be computed at run time, as with a static number.
        /// </summary>
        public virtual Action<ExecutingContext> GetCalc()
        {
            return null;
        }
        
        public virtual InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }
        public virtual InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }
        /// <summary>
        /// Null means the variable is not read; a static number never reads any.
        /// </summary>
        public virtual OptExprWrapper FindVarUsages(string vn)
        {
            return null;
        }

        public abstract void Save(BinaryWriter bw);
        /// <summary>
        /// Tag 1 is a static number, tag 2 a numeric expression.
        /// </summary>
        public static InputNValue Load(BinaryReader br)
        {
            byte b = br.ReadByte();
            switch(b) {
                case 1: // StaticInputNValue
                    return new SInputNValue(br.ReadDouble());
                case 2: // DynamicInputNValue
                    return new DInputNValue(OptExprWrapper.Load(br) as OptNExprWrapper);
                default: // Invalid input type
                    throw new InvalidInpTException(b);
            }
        }
    }
    
    /// <summary>
    /// A fixed number known when the script is compiled.
    /// </summary>
    public sealed class SInputNValue: InputNValue
    {
        /// <summary>
        /// Nothing needs computing at run time, so the inherited GetCalc returning null applies.
        /// </summary>
        public /*constructor*/ SInputNValue(double res) { this.res = res; }
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            // Written as a raw double after tag 1, matching what InputNValue.Load reads back with
            // ReadDouble.
            bw.Write(this.res);
        }
        
        public override String ToString()
        {
            return this.res.ToString(StmBase.NumberFormat);
        }
    }
    
    /// <summary>
    /// A number given as an expression, computed into res by the action GetCalc returns; a string
    /// result is an error.
    /// </summary>
    public sealed class DInputNValue: InputNValue
    {
        public OptNExprWrapper e;
        /// <summary>
        /// The expression is required to be numeric when built, so e holds a numeric wrapper rather
        /// than any expression.
        /// </summary>
        public /*constructor*/ DInputNValue(string text) { this.e = OptExprWrapper.FromExpr(Expr.FromString(text), a => OptExprBase.AsDefinitelyNumExpr(a, null)) as OptNExprWrapper; }
        public /*constructor*/ DInputNValue(OptNExprWrapper e) { this.e = e; }
        
        internal void Calc(ExecutingContext ec)
        {
            // Overwrites res on every run, so the value reflects the variables at that moment.
            this.res = this.e.CalcN(ec.NumericVars, ec.StringVars);
        }
        public override Action<ExecutingContext> GetCalc()
        {
            return this.Calc;
        }
        
        /// <summary>
        /// A constant expression becomes a static number; an unchanged one keeps this instance.
        /// </summary>
        public InputNValue Simplify(OptExprWrapper ne)
        {
            // A literal result is converted with ObjToNum and turned into a static number even
            // when the expression is unchanged, because this check runs before the identity test.
            if (ne.GetMain() is IOptLiteralExpr)
                return new SInputNValue(StmBase.ObjToNum(ne.GetMain().GetRes()));
            if (ne == this.e) return this;
            return new DInputNValue(ne as OptNExprWrapper);
        }
        /// <summary>
        /// Optimization works on the expression alone; the variable sets are only read here, since
        /// a number input assigns no variable.
        /// </summary>
        public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            return Simplify(this.e.Optimize(nvn, svn));
        }
        public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return Simplify(this.e.FinalOptimize(nvn, svn, ovn));
        }
        public override OptExprWrapper FindVarUsages(string vn)
        {
            return this.e.DoesUseVar(vn) ? this.e : null;
        }
        
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
            this.e.Save(bw);
        }
        
        public override String ToString()
        {
            return this.e.ToString();
        }
    }
    
    /// <summary>
    /// A statement that ends its block: the rest of the block is read into the next block, where
    /// control resumes (the return point of a call, or the way on when a conditional jump is not
    /// taken).
    /// </summary>
    public interface ICallOper: IContextJumpOper
    {
    }
    
    /// <summary>
    /// A statement that decides itself where control goes next; after it nothing in the block
    /// runs, so ReadFile skips the lines up to the next label.
    /// </summary>
    public interface IContextJumpOper
    {
    }
    
    /// <summary>
    /// What GetBlockChain found at the end of a block, and so what its next must become.
    /// </summary>
    public enum blt
    {
        /// <summary>The block goes on to its next as before.</summary>
        not_changed,
        /// <summary>It ends jumping back into the chain walked so far: next is not used.</summary>
        to_loop,
        /// <summary>It ended jumping to itself: the jump was dropped and next must be the block itself.</summary>
        inf_loop,
        /// <summary>It ends with a jump elsewhere: next is not used.</summary>
        obs_with_jmp,
        /// <summary>It ends with Return or Halt: next is not used.</summary>
        obs_without_jmp
    }
}
