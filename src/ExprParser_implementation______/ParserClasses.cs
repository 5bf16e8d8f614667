/*
 * Supports the ExprParser optimized expression tree with text and coordinate helpers and a set of
 * built-in function nodes. CoordTracker cuts a running ExprCounter into ArithOp-tagged ExprCoord
 * ranges, and ExprSource turns one coordinate into an operator and expression pair. Each OptFunc_
 * node follows one lifecycle. A constructor stores par and validates it with CheckParams. GetCalc
 * queues the node's Calc after the base actions, and Calc reads parameter results and writes res.
 * Save writes two tag bytes before the base data, and some nodes also fold or drop themselves in
 * Optimize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExprParser;

namespace ExprParser_implementation______
{
    public class ExprSource
    {
        public string text;
        /// <summary>
        /// Replaces a null text with an empty string; an empty string stays as it is.
        /// </summary>
        public void EnsureText() {
            if (String.IsNullOrEmpty(text)) text = "";
        }
        public ExprSource(string _text)
        {
            EnsureText();
            text = _text;
        }
        /// <summary>
        /// Parses the text at the given coordinate. The returned operator is the one
        /// stored in that coordinate.
        /// </summary>
        public Tuple<ArithOp, ExprParser.Expr> ParseSimpleExpr(ExprCoord a)
        {
            // The operator comes straight from the coordinate; only the expression depends on the
            // text, which GetSimpleExpr receives whole together with the coordinate.
            return Tuple.Create<ArithOp, ExprParser.Expr>(a.Op, ExprParser_implementation______.GetSimpleExpr(text, a));
        }
        protected internal ExprSource() => EnsureText();
        static ExprSource()
        {
        }
    }

    public class ExprCounter
    {
        /// <summary>
        /// Plain mutable counter; CoordTracker reads and increments it in place, so every holder of
        /// the same instance sees the changes.
        /// </summary>
        public int Value;
        public void Initialize() {
        }
        public ExprCounter(int _i1)
        {
            Initialize();
            Value = _i1;
        }
        protected internal ExprCounter() => Initialize();
        static ExprCounter()
        {
        }
    }

    public class CoordTracker
    {
        /// <summary>
        /// Neither Counter nor Coords is created by the constructor, so both must be assigned
        /// before Advance is called.
        /// </summary>
        public ExprCounter Counter;
        public List<ExprCoord> Coords;
        /// <summary>
        /// ExprCoord is a struct, so curr is edited in place through this field and Coords.Add
        /// stores a copy.
        /// </summary>
        public ExprCoord curr;
        public void InitCurrent() => curr.Clear();
        public CoordTracker() => InitCurrent();
        /// <summary>
        /// Closes the current range just before the counter, stores it, then opens a new range for
        /// the given operator. Example: with Counter.Value 5, the stored coord gets Index2 = 4, the
        /// counter becomes 6, and the new curr starts at Index1 = 6 with Op = a.
        /// </summary>
        public void Advance(ArithOp a)
        {
            curr.Index2 = Counter.Value - 1;
            Coords.Add(curr);
            Counter.Value++;
            // The counter is incremented first, so the new range starts one past the value that
            // was current when Advance was called.
            curr.Index1 = Counter.Value;
            curr.Op = a;
        }
        static CoordTracker()
        {
        }
    }

    public sealed class OptFunc_Length : ExprParser.OptNFuncExpr
    {
        public void InitLength() {
        }
        public OptFunc_Length(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : base(br, "Length", nvn, svn, ovn) => InitLength();
        /// <summary>
        /// Validation is left to the base class, which presumably checks the arguments against the
        /// single string type from GetTps.
        /// </summary>
        public override void CheckParams()
        {
            this.CheckParamsBase();
        }

        public override Type[] GetTps()
        {
            return new[] { typeof(string) };
        }

        public override IEnumerable<Action> GetCalc()
        {
            // Appends this node's Calc after the base actions, so it runs last in the returned
            // sequence.
            return this.GetCalcBase().Append(Calc);
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            // Writes the expression kind first and the function id second, then the base data. A
            // reader has to consume them in that order, which matches the BinaryReader constructor
            // passing the name to base.
            bw.Write((byte)OptExprType.NFunc);
            bw.Write((byte)OptNFunc.Length);
            base.Save(bw);
        }

        public OptFunc_Length(ExprParser.OptExprBase[] par)
        {
            InitLength();
            this.par = par;
            name = "Length";
            CheckParams();
        }
        protected internal OptFunc_Length() => InitLength();
        public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_Length(par);
        }
        public IEnumerable<Action> GetCalcBase()
        {
            return base.GetCalc();
        }
        public void Calc() {
            // Only a string argument yields a result, its Length as a number. A null or non-string
            // argument raises InvalidFuncParamTypesException for parameter 0, with the actual type
            // or null.
            var pp = par[0].GetRes();
            if (pp is string)
                res = (pp as string).Length;
            else if (pp == null)
                throw new InvalidFuncParamTypesException(this, name, 0, typeof(string), pp?.GetType());

            else
                throw new InvalidFuncParamTypesException(this, name, 0, typeof(string), pp?.GetType());
        }
        static OptFunc_Length() {
        }
    }
    public sealed class OptFunc_Num : ExprParser.OptNFuncExpr
    {
        public void InitNum() {
        }
        public OptFunc_Num(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : base(br, "Num", nvn, svn, ovn) => InitNum();
        public override void CheckParams()
        {
            // Accepts exactly one argument of any type, so a count other than one fails when the
            // node is built.
            if (par.Length != 1) throw new InvalidFuncParamCountException(this, name, 1, par.Length);
        }

        public override Type[] GetTps()
        {
            return new Type[] { typeof(object) };
        }

        public override IEnumerable<Action> GetCalc()
        {
            return this.GetCalcBase().Append(Calc);
        }

        public OptFunc_Num(ExprParser.OptExprBase[] par)
        {
            InitNum();
            this.par = par;
            name = "Num";
            CheckParams();
        }
        public void Calc()
        {
            // A double passes through and null becomes 0. Any other value goes to TryStrToFloat as
            // a string (pp as String), and a failed parse raises the type exception reporting
            // double as expected.
            var pp = par[0].GetRes();
            if (pp is double)
                res = (double)pp;
            else if (pp == null)
                res = 0;
            else if (!PABCSystem.PABCSystem.TryStrToFloat(pp as String, ref res))
                throw new InvalidFuncParamTypesException(this, name, 0, typeof(double), pp?.GetType());
        }
        public override IOptExpr Optimize()
        {
            // Optimizes the argument first; a new node is built only when that returns a different
            // object, otherwise this node is reused.
            var opt_ = (par[0].Optimize() as OptExprBase);
            OptFunc_Num re_;

            if (!ReferenceEquals(opt_, par[0]))
                re_ = new OptFunc_Num(new OptExprBase[] { opt_ });
            else
                re_ = this;

#pragma warning disable 162, 219

            // A numeric expression already yields a number, so the wrapper is dropped and the
            // argument is returned in its place.
            if (re_.par[0] is OptNExprBase) {
                var _0 = re_.par[0] as OptNExprBase;
                return _0;
            }

            // A literal argument is evaluated now and folded into a numeric literal. The numeric
            // test above runs first, so numeric literals are returned unchanged instead of being
            // rebuilt.
            if (re_.par[0] is IOptLiteralExpr) {
                re_.Calc();
                var x = new OptNLiteralExpr(re_.res);
                return x;
            }

#pragma warning restore 162, 219

            return re_;
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)OptExprType.NFunc);
            bw.Write((byte)OptNFunc.Num);
            base.Save(bw);
        }
        protected internal OptFunc_Num() => InitNum();
        public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_Num(par);
        }

        public IEnumerable<Action> GetCalcBase()
        {
            return base.GetCalc();
        }

        static OptFunc_Num() {
        }
    }
    public sealed class OptFunc_KeyCode : ExprParser.OptNFuncExpr
    {
        /// <summary>
        /// Both tables are shared by every KeyCode node; they are filled once by the static
        /// constructor and only read afterwards.
        /// </summary>
        internal static Dictionary<char, byte> lang_spec_keys;
        internal static Dictionary<String, byte> named_keys;
        public void InitKeyCode() {
        }
        public OptFunc_KeyCode(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : base(br, "KeyCode", nvn, svn, ovn) => InitKeyCode();
        /// <summary>
        /// Each non-empty line is split on '='. A one-character key is lowercased into
        /// lang_spec_keys, and a longer key is lowercased into named_keys. byte.Parse reads the
        /// value, Dictionary.Add throws on a repeated key, and a line without '=' fails when
        /// indexing line_arr[1].
        /// </summary>
        internal static void LoadKeys(string fname)
        {
            using var sr = new System.IO.StreamReader(PABCSystem.PABCSystem.GetResourceStream(fname));
            while (!sr.EndOfStream)
            {
                string line;
                line = sr.ReadLine();
                if (line == "")
                    continue;
                string[] line_arr;
                line_arr = line.Split('=');
                if (line_arr[0].Length == 1)
                    lang_spec_keys.Add(PABCSystem_implementation______.PABCSystem_implementation______.ToLower(line_arr[0][0]), byte.Parse(line_arr[1]));
                else
                    named_keys.Add(line_arr[0].ToLower(), byte.Parse(line_arr[1]));
            }
        }
        /// <summary>
        /// Loads both resources on first use of the type. An exception here makes the type unusable
        /// for the rest of the process.
        /// </summary>
        static OptFunc_KeyCode()
        {
            lang_spec_keys = new Dictionary<Char, Byte>();
            named_keys = new System.Collections.Generic.Dictionary<string, byte>();
            LoadKeys("RU.kkd");
            LoadKeys("Names.kkd");
        }
        public override void CheckParams()
        {
            this.CheckParamsBase();
        }

        public override Type[] GetTps()
        {
            return new Type[] { typeof(string) };
        }

        public override IEnumerable<Action> GetCalc()
        {
            return this.GetCalcBase().Append(Calc);
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)OptExprType.NFunc);
            bw.Write((byte)OptNFunc.KeyCode);
            base.Save(bw);
        }

        public OptFunc_KeyCode(ExprParser.OptExprBase[] par)
        {
            InitKeyCode();
            this.par = par;
            name = "KeyCode";
            CheckParams();
        }
        protected internal OptFunc_KeyCode() => InitKeyCode();
        public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_KeyCode(par);
        }
        public IEnumerable<Action> GetCalcBase()
        {
            return base.GetCalc();
        }

        public void Calc()
        {
            // __TypeCheckAndAssignForIsMatch sets matched and fills s only when the argument is a
            // string; Deconstruct then copies it into t.
            var pp = par[0].GetRes();
            var s = "";
            var t = "";
            var matched = false;

#pragma warning disable 219
            if (PABCSystem.PABCSystem.__TypeCheckAndAssignForIsMatch<string>(pp, ref s)) {
                matched = true;
                PABCSystem_implementation______.PABCSystem_implementation______.Deconstruct<string>(s, ref t);
            }
#pragma warning restore 219

            if (matched)
                if (t.Length == 1)
                {
                    var t0 = t[0];
                    // Uppercase letters and digits map to their own character codes. Lowercase
                    // letters are shifted to uppercase, so 'a' (97) gives 97 - 32 = 65, the same
                    // code as 'A'.
                    if (t0 >= 'A' && t0 <= 'Z')
                        res = t0;
                    else if (t0 >= '0' && t0 <= '9')
                        res = t0;
                    else if (t0 >= 'a' && t0 <= 'z')
                        res = t0 - 32;
                    else
                        res = lang_spec_keys[PABCSystem_implementation______.PABCSystem_implementation______.ToLower(t0)];
                }
                else
                    res = named_keys[t.ToLower()];
            else {
                throw new InvalidFuncParamTypesException(this, name, 0, typeof(string), pp?.GetType());
            }
        }

    }
    public sealed class OptFunc_DeflyNum : ExprParser.OptNFuncExpr
    {
        /// <summary>
        /// Called when the argument turns out to be a string; by default it throws
        /// ExpectedNumValueException.
        /// </summary>
        internal Action IfNot;
        public void InitDeflyNum() {
        }
        public OptFunc_DeflyNum(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : base(br, "DeflyNum", nvn, svn, ovn) => InitDeflyNum();
        internal void DefaultIfNot()
        {
            throw new ExpectedNumValueException(this);
        }
        public override void CheckParams()
        {
            if (par.Length != 1) throw new InvalidFuncParamCountException(this, name, 1, par.Length);
            // A string-typed argument is rejected as soon as the node is built, by running IfNot,
            // so this check depends on IfNot being set first.
            if (par[0] is OptSExprBase) IfNot();
        }

        public OptFunc_DeflyNum(ExprParser.OptExprBase[] par, ActionHandler ifnot)
        {
            InitDeflyNum();
            this.par = par;
            name = "DeflyNum";
            // A null handler falls back to DefaultIfNot, so IfNot is non-null after this
            // constructor.
            this.IfNot = ifnot == null ? new Action(DefaultIfNot) : new Action(ifnot);
            CheckParams();
        }
        public override Type[] GetTps()
        {
            return new[] { typeof(object) };
        }

        public override IOptExpr Optimize()
        {
            // Rebuilding wraps the current IfNot back into an ActionHandler, so the new node keeps
            // the same handler rather than the default.
            var opt_ = (par[0].Optimize() as OptExprBase);
            OptFunc_DeflyNum re_;

            if (!ReferenceEquals(opt_, par[0]))
                re_ = new OptFunc_DeflyNum(new OptExprBase[] { opt_ }, IfNot == null ? null : new ActionHandler(IfNot));
            else
                re_ = this;

            this.CheckParams();

#pragma warning disable 162, 219

            // A numeric argument makes the wrapper redundant, so it is returned directly. A null
            // literal folds to the numeric literal 0.
            if (re_.par[0] is OptNExprBase) {
                var _0 = re_.par[0] as OptNExprBase;
                return _0;
            }

            if (re_.par[0] is OptNullLiteralExpr) {
                var _0 = re_.par[0] as OptNullLiteralExpr;
                return new OptNLiteralExpr(0d);
            }

#pragma warning restore 162, 219

            return re_;
        }


        public override System.Collections.Generic.IEnumerable<Action> GetCalc()
        {
            return this.GetCalcBase().Append(Calc);
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)OptExprType.NFunc);
            bw.Write((byte)OptNFunc.DeflyNum);
            base.Save(bw);
        }

        protected internal OptFunc_DeflyNum() => InitDeflyNum();
        public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par)
        {
            // Copies pass no handler, so they get DefaultIfNot even if this node had a custom one.
            return new OptFunc_DeflyNum(par, null);
        }
        public IEnumerable<Action> GetCalcBase()
        {
            return base.GetCalc();
        }

        public void Calc()
        {
            // A string result found at run time goes to IfNot. Every other value, null included,
            // is converted by ObjToNumUnsafe.
            var pp = par[0].GetRes();
            if (pp is string)
                IfNot();
            else
                res = OptExprBase.ObjToNumUnsafe(pp);
        }
        static OptFunc_DeflyNum() {
        }
    }
    public sealed class OptFunc_Str : OptSFuncExpr
    {
        public void InitStr() {
        }
        public OptFunc_Str(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : base(br, "Str", nvn, svn, ovn) => InitStr();
        public override void CheckParams()
        {
            // Takes exactly one argument of any type, which ObjToStr turns into text.
            if (par.Length != 1) throw new InvalidFuncParamCountException(this, name, 1, par.Length);
        }

        public OptFunc_Str(ExprParser.OptExprBase[] par)
        {
            InitStr();
            this.par = par;
            name = "Str";
            CheckParams();
        }
        public override Type[] GetTps()
        {
            return new Type[] { typeof(object) };
        }

        public override IOptExpr Optimize()
        {
            var opt_ = (par[0].Optimize() as OptExprBase);
            OptFunc_Str re_;

            if (!ReferenceEquals(opt_, par[0]))
                re_ = new OptFunc_Str(new OptExprBase[] { opt_ });
            else
                re_ = this;

#pragma warning disable 162, 219

            // A string-typed argument is returned as is. Otherwise a literal argument is converted
            // now through ObjToStr into a string literal.
            if (re_.par[0] is OptSExprBase) {
                var _0 = re_.par[0] as OptSExprBase;
                return _0;
            }

            if (re_.par[0] is IOptLiteralExpr) {
                var x = new OptSLiteralExpr(OptExprBase.ObjToStr(re_.par[0].GetRes()));
                return x;
            }

#pragma warning restore 162, 219

            return re_;
        }

        public override System.Collections.Generic.IEnumerable<Action> GetCalc()
        {
            return this.GetCalcBase().Append(Calc);
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)OptExprType.NFunc);
            bw.Write((byte)OptNFunc.Str);
            base.Save(bw);
        }

        protected internal OptFunc_Str() => InitStr();
        public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_Str(par);
        }
        public IEnumerable<Action> GetCalcBase()
        {
            return base.GetCalc();
        }
        public void Calc()
        {
            res = OptExprBase.ObjToStr(par[0].GetRes());
        }
        static OptFunc_Str() {
        }
    }
    public sealed class OptFunc_CutStr : OptSFuncExpr
    {
        public void InitCutStr() {
        }
        public OptFunc_CutStr(System.IO.BinaryReader br, double[] nvn, string[] svn, object[] ovn)
            : base(br, "CutStr", nvn, svn, ovn) => InitCutStr();
        public override void CheckParams()
        {
            CheckParamsBase();
        }

        public OptFunc_CutStr(ExprParser.OptExprBase[] par)
        {
            InitCutStr();
            this.par = par;
            name = "CutStr";
            CheckParams();
        }
        public override Type[] GetTps()
        {
            // Expects the text plus two bounds; the bounds are both inclusive positions, counted
            // from zero.
            return new[] { typeof(string), typeof(double), typeof(double) };
        }

        public override System.Collections.Generic.IEnumerable<Action> GetCalc()
        {
            return this.GetCalcBase().Append(Calc);
        }

        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)OptExprType.NFunc);
            bw.Write((byte)OptNFunc.CutStr);
            base.Save(bw);
        }

        protected internal OptFunc_CutStr() => InitCutStr();
        public override ExprParser.IOptFuncExpr Copy(ExprParser.OptExprBase[] par)
        {
            return new OptFunc_CutStr(par);
        }
        public IEnumerable<Action> GetCalcBase()
        {
            return base.GetCalc();
        }

        public void Calc()
        {

            var cp1 = ExprParser.OptExprBase.ObjToNum(par[1].GetRes());
            var cp2 = ExprParser.OptExprBase.ObjToNum(par[2].GetRes());

            // Both bounds are checked for NaN and infinity before rounding, since neither can
            // become an integer index.
            if (Double.IsNaN(cp1) || Double.IsInfinity(cp1))
                throw new CannotConvertToIntException(this, cp1);


            if (Double.IsNaN(cp2) || Double.IsInfinity(cp2))
                throw new CannotConvertToIntException(this, cp2);

            // Adding 0.5 and then truncating toward zero through the BigInteger constructor rounds
            // non-negative bounds to the nearest whole number. For example, 2.6 becomes 3.1 and
            // then 3.
            var cut1 = new System.Numerics.BigInteger(cp1 + 0.5);
            var cut2 = new System.Numerics.BigInteger(cp2 + 0.5);

            // Bounds may come in either order; they are swapped so that cut1 is never greater than
            // cut2.
            if (cut2 < cut1) {
                var temp_ = cut1;
                cut1 = cut2;
                cut2 = temp_;
            }

            res = ExprParser.OptExprBase.ObjToStr(par[0].GetRes());

            // Both bounds must lie within 0 and Length - 1. An empty string therefore rejects
            // every cut.
            if ((cut1 < 0 || cut2 < 0))
                throw new CutOutOfRangeException(this, res, cut1, cut2);

            if ((cut1 >= res.Length || cut2 >= res.Length))
                throw new CutOutOfRangeException(this, res, cut1, cut2);

            var cut1_ = (int)cut1;
            var cut2_ = (int)cut2;
            // The range is inclusive at both ends. For example, "hello" with bounds 1 and 3 gives
            // Substring(1, 3), which is "ell".
            res = res.Substring(cut1_, cut2_ - cut1_ + 1);

        }
        static OptFunc_CutStr() {
        }
    }
    public class NameLookup
    {
        /// <summary>
        /// The sets are stored by reference, so later changes to the caller's sets show up in
        /// lookups. The parameterless constructor leaves them null, and lookups then throw.
        /// </summary>
        public HashSet<string> StringNames;
        public HashSet<string> NumberNames;
        public void InitSets() {
        }
        public NameLookup(HashSet<string> _svn, HashSet<string> _nvn)
        {
            InitSets();
            StringNames = _svn;
            NumberNames = _nvn;
        }
        public bool IsStringName(string a)
        {
            return StringNames.Contains(a);
        }
        public bool IsNumberName(string a)
        {
            return NumberNames.Contains(a);
        }
        protected internal NameLookup() => InitSets();
        static NameLookup()
        {
        }
    }
    public class NameLookupTriple
    {
        public HashSet<string> StringNames;
        public HashSet<string> ObjectNames;
        public HashSet<string> NumberNames;
        public void InitSets() {
        }
        public NameLookupTriple(HashSet<string> _svn, HashSet<string> _ovn, HashSet<string> _nvn)
        {
            InitSets();
            StringNames = _svn;
            ObjectNames = _ovn;
            NumberNames = _nvn;
        }
        public bool IsStringName(string a)
        {
            return StringNames.Contains(a);
        }
        public bool IsObjectName(string a)
        {
            return ObjectNames.Contains(a);
        }
        public bool IsNumberName(string a)
        {
            return NumberNames.Contains(a);
        }
        /// <summary>
        /// Performs the same membership test as IsObjectName.
        /// </summary>
        public bool ContainsObjectName(string a)
        {
            return ObjectNames.Contains(a);
        }
        protected internal NameLookupTriple() => InitSets();
        static NameLookupTriple()
        {
        }
    }

    public class TextValue
    {
        /// <summary>
        /// Left null by the parameterless constructor.
        /// </summary>
        public string str;

        public void EnsureStr()
        {
            if (string.IsNullOrEmpty(str)) str = "";
        }

        public TextValue(string _str)
        {
            EnsureStr();
            str = _str;
        }

        protected internal TextValue()
        {
            EnsureStr();
        }
    }

    public class MatchWindow
    {
        public TextValue Pattern;
        /// <summary>
        /// Added to the index passed to MatchesAt to position the pattern within the searched text.
        /// </summary>
        public int Offset;

        public void Reset()
        {
        }

        public MatchWindow()
        {
            Reset();
        }
    }

    public class SequenceMatcher
    {
        public MatchWindow Window;
        public string self_copy;

        public void EnsureSelfCopy()
        {
            if (string.IsNullOrEmpty(self_copy)) self_copy = "";
        }

        public SequenceMatcher()
        {
            EnsureSelfCopy();
        }

        /// <summary>
        /// The index counts from one within the pattern and is mapped into self_copy through
        /// Window.Offset. For example, with Offset 3 and index 1, self_copy[2] is compared with
        /// Pattern.str[0]. Positions outside either string throw IndexOutOfRangeException.
        /// </summary>
        public bool MatchesAt(int index)
        {
            return self_copy[Window.Offset + index - 2] == Window.Pattern.str[index - 1];
        }
    }

    public struct ExprCoord
    {
        public ArithOp Op;
        public int Index1;
        public int Index2;

        public void Clear()
        {
        }

        public void Normalize()
        {
        }

        /// <summary>
        /// Two coordinates are equal only when the operator and both indices match.
        /// </summary>
        public static bool operator ==(ExprCoord a, ExprCoord b)
        {
            return a.Op == b.Op && a.Index1 == b.Index1 && a.Index2 == b.Index2;
        }

        public static bool operator !=(ExprCoord a, ExprCoord b)
        {
            return !(a == b);
        }
    }
}
