/*
 * Wraps an optimized expression tree together with the variable tables it reads, and rebinds those
 * tables whenever the tree is re-optimized, loaded or has a variable substituted. Variable nodes
 * come in two states: UnOptVarExpr holds only a name, while the number, string and object variable
 * nodes hold an index into a values array that the wrapper owns. Optimize, FinalOptimize and
 * ReplaceVar all follow the same steps: they turn bound nodes back into names, deduce each name's
 * kind with DeduseVarsTypes, allocate fresh arrays, bind the nodes to those arrays and rebuild the
 * calc procedure. At evaluation, StartCalc copies dictionary inputs into the shared arrays by
 * position and runs the steps, and then each subclass reads the root's result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser_implementation______;

namespace ExprParser
{
    /// <summary>
    /// A variable known only by its name and not yet bound to a slot; it exists between
    /// UnFixVarExprs and FixVarExprs, and deduction uses it to record the name's kind.
    /// </summary>
    public sealed class UnOptVarExpr : OptOExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
    {
        public string name;

        /// <summary>
        /// Replaces a null name with the empty string.
        /// </summary>
        public void EnsureName()
        {
            if (string.IsNullOrEmpty(name)) name = "";
        }

        public UnOptVarExpr(string name)
        {
            EnsureName();
            this.name = name;
        }

        protected internal UnOptVarExpr()
        {
            EnsureName();
        }

        /// <summary>
        /// Binds the name by its position in the matching names array, checking numbers first and
        /// then strings; any other name becomes an object slot. Example: with nn = {"a"} and ns =
        /// {"b"}, name "b" gives an OptSVarExpr with id 0 reading from ss.
        /// </summary>
        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            if (nn.Contains(name))
                return new OptNVarExpr { source = sn, id = Array.IndexOf(nn, name) };
            if (ns.Contains(name))
                return new OptSVarExpr { source = ss, id = Array.IndexOf(ns, name) };
            return new OptOVarExpr { source = so, id = Array.IndexOf(no, name) };
        }

        /// <summary>
        /// Same order as FixVarExprs, but a name found in none of the three arrays becomes a null
        /// literal instead of a slot.
        /// </summary>
        public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            if (nn.Contains(name))
                return new OptNVarExpr { source = sn, id = Array.IndexOf(nn, name) };
            if (ns.Contains(name))
                return new OptSVarExpr { source = ss, id = Array.IndexOf(ns, name) };
            if (no.Contains(name))
                return new OptOVarExpr { source = so, id = Array.IndexOf(no, name) };
            return new OptNullLiteralExpr();
        }

        /// <summary>
        /// Substitution is by reference: every matching occurrence returns the same oe instance.
        /// </summary>
        public override IOptExpr ReplaceVar(string vn, OptExprBase oe)
        {
            return vn == name ? oe : this;
        }

        /// <summary>
        /// Records this name's kind into the local sets lnvn, lsvn and lovn. The a-sets hold names
        /// already known as number, string or object, the g-sets hold global kinds, and CB_N and
        /// CB_S say whether a number or a string is allowed here. Throws
        /// ConflictingExprTypesException when the known kind is not allowed.
        /// </summary>
        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            // && binds tighter than ||, so this branch takes any known number name, or an object
            // name where a string is not allowed. Example: x only in aovn, with CB_N true and CB_S
            // false, lands here and x becomes a local number.
            if (anvn.Contains(name) || aovn.Contains(name) && !CB_S)
            {
                if (!CB_N) throw new ConflictingExprTypesException(null, null);
                // Moves the name out of the local object set, which another occurrence of the same
                // variable may have filled.
                lovn.Remove(name);
                lnvn.Add(name);
                // Only when a string is ruled out is the kind fixed globally: a string use of the
                // name anywhere is then a conflict, and a global object name is moved to the
                // global number set.
                if (!CB_S)
                {
                    if (asvn.Contains(name) || gsvn.Contains(name) || lsvn.Contains(name)) throw new ConflictingExprTypesException(null, null);
                    if (govn.Remove(name)) gnvn.Add(name);
                }
            }
            else if (asvn.Contains(name) || aovn.Contains(name) && !CB_N)
            {
                // Mirror of the number branch, reached for known string names or for object names
                // where a number is not allowed.
                if (!CB_S) throw new ConflictingExprTypesException(null, null);
                lovn.Remove(name);
                lsvn.Add(name);
                if (!CB_N)
                {
                    if (anvn.Contains(name) || gnvn.Contains(name) || lnvn.Contains(name)) throw new ConflictingExprTypesException(null, null);
                    if (govn.Remove(name)) gsvn.Add(name);
                }
            }
            else if (aovn.Contains(name))
            {
                // Both kinds are allowed and the name is known only as an object, so it stays an
                // object; a name in no a-set is not recorded at all.
                lovn.Add(name);
            }
        }

        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as UnOptVarExpr;
            return other != null && other.name == name;
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            // Marks the node as unbound in debug text and ignores the name tables.
            return "(%UnFixed+" + name + ")";
        }
    }

    /// <summary>
    /// Numeric variable bound to slot id of a double array shared with the wrapper.
    /// </summary>
    public sealed class OptNVarExpr : OptNExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
    {
        public double[] source;
        public int id;

        public void InitFields()
        {
        }

        /// <summary>
        /// Reads only the slot id, so the stream must already be past the two leading bytes that
        /// Save writes; nv must be the array that the wrapper fills in StartCalc.
        /// </summary>
        public OptNVarExpr(BinaryReader br, double[] nv)
        {
            InitFields();
            source = nv;
            id = br.ReadInt32();
        }

        protected internal OptNVarExpr()
        {
            InitFields();
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
            // Maps the slot back to its name through nn; the id is valid only against the names
            // array of the wrapper that bound this node.
            return OptExprBase.AsDefinitelyNumExpr(new UnOptVarExpr(nn[id]), null);
        }

        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as OptNVarExpr;
            return other != null && other.id == id;
        }

        public void Calc()
        {
            // Reads the array on each run, so new inputs written by StartCalc are seen without
            // rebinding.
            res = source[id];
        }

        public override IEnumerable<Action> GetCalc()
        {
            return new Action[] { Calc };
        }

        public override void Save(BinaryWriter bw)
        {
            // Record layout: byte 6, then kind byte 1 for a number (2 for a string, 3 for an
            // object), then the Int32 slot id.
            bw.Write((byte)6);
            bw.Write((byte)1);
            bw.Write(id);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            // Pairs the name with its kind, e.g. slot 0 named x gives "(x+%Num)".
            return "(" + nvn[id] + "+%Num)";
        }
    }

    /// <summary>
    /// String counterpart of OptNVarExpr, reading from a string array shared with the wrapper.
    /// </summary>
    public sealed class OptSVarExpr : OptSExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
    {
        public string[] source;
        public int id;

        public void InitFields()
        {
        }

        public OptSVarExpr(BinaryReader br, string[] sv)
        {
            InitFields();
            source = sv;
            id = br.ReadInt32();
        }

        protected internal OptSVarExpr()
        {
            InitFields();
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
            // Passed through AsStrExpr, while the object variant returns the bare name node.
            return OptExprBase.AsStrExpr(new UnOptVarExpr(ns[id]));
        }

        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as OptSVarExpr;
            return other != null && other.id == id;
        }

        public void Calc()
        {
            // StartCalc sets this slot to "" when the input is not given.
            res = source[id];
        }

        public override IEnumerable<Action> GetCalc()
        {
            return new Action[] { Calc };
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)6);
            // Kind byte 2 marks a string slot.
            bw.Write((byte)2);
            bw.Write(id);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            return "(" + svn[id] + "+%Str)";
        }
    }

    /// <summary>
    /// Slot in an object array; StartCalc fills it with a boxed double, a string or null, depending
    /// on which input dictionary holds the name.
    /// </summary>
    public sealed class OptOVarExpr : OptOExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
    {
        public object[] source;
        public int id;

        public void InitFields()
        {
        }

        public OptOVarExpr(BinaryReader br, object[] ov)
        {
            InitFields();
            source = ov;
            id = br.ReadInt32();
        }

        protected internal OptOVarExpr()
        {
            InitFields();
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
            // Returns the bare name node, so the next deduction may give this name a number or
            // string kind.
            return new UnOptVarExpr(no[id]);
        }

        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as OptOVarExpr;
            return other != null && other.id == id;
        }

        public void Calc()
        {
            res = source[id];
        }

        public override IEnumerable<Action> GetCalc()
        {
            return new Action[] { Calc };
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)6);
            // Kind byte 3 marks an object slot.
            bw.Write((byte)3);
            bw.Write(id);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            // Only the bare name, with no kind suffix.
            return ovn[id];
        }
    }

    /// <summary>
    /// Each names array lines up by index with its values array and with the ids of the bound
    /// nodes. The values arrays are the same instances the nodes read, so names and values must be
    /// replaced together through SetVars.
    /// </summary>
    public abstract class OptExprWrapper
    {
        public string[] n_vars_names;
        public string[] s_vars_names;
        public string[] o_vars_names;
        public double[] n_vars;
        public string[] s_vars;
        public object[] o_vars;
        /// <summary>
        /// Null when the tree gave no steps; StartCalc then only fills the slots.
        /// </summary>
        public CalcAction MainCalcProc;

        public abstract object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars);
        public abstract OptExprBase GetMain();
        public abstract void SetMain(OptExprBase Main);

        public void InitFields()
        {
        }

        public OptExprWrapper()
        {
            InitFields();
        }

        /// <summary>
        /// Runs the steps in list order, each one before the next is enumerated, since a step may
        /// decide which steps follow. An empty sequence gives null, and StartCalc skips evaluation.
        /// </summary>
        private static CalcAction MakeCalcProc(IEnumerable<Action> calcs)
        {
            return calcs.Any() ? new CalcAction(() => { foreach (var a in calcs) a(); }) : null;
        }

        /// <summary>
        /// Chooses the subclass by the root's runtime type: number and string roots get typed
        /// wrappers, and any other root goes to the object wrapper.
        /// </summary>
        private static OptExprWrapper CreateWrapper(object main)
        {
            if (main is OptNExprBase) return new OptNExprWrapper((OptNExprBase)main);
            if (main is OptSExprBase) return new OptSExprWrapper((OptSExprBase)main);
            return new OptOExprWrapper(main as OptOExprBase);
        }

        /// <summary>
        /// Stores the arrays by reference, without copying, so the wrapper and the bound nodes
        /// share them.
        /// </summary>
        private void SetVars(string[] nNames, string[] sNames, string[] oNames, double[] nValues, string[] sValues, object[] oValues)
        {
            n_vars_names = nNames;
            s_vars_names = sNames;
            o_vars_names = oNames;
            n_vars = nValues;
            s_vars = sValues;
            o_vars = oValues;
        }

        /// <summary>
        /// Re-optimizes against global name sets, where nvn and svn list names known outside this
        /// expression as numbers and strings. Returns this wrapper when the optimized tree matches
        /// the old root, otherwise a new wrapper of the fitting kind.
        /// </summary>
        public OptExprWrapper Optimize(HashSet<string> nvn, HashSet<string> svn)
        {
            var lookup = new NameLookup(svn, nvn);
            // Back to name nodes so that slots can be numbered from scratch.
            IOptExpr expr = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
            // A name this wrapper already binds as a number must not be a global string, and the
            // reverse.
            if (n_vars_names.Any(lookup.IsStringName)) throw new ConflictingExprTypesException(typeof(double), typeof(string));
            if (s_vars_names.Any(lookup.IsNumberName)) throw new ConflictingExprTypesException(typeof(string), typeof(double));

            var nSet = new HashSet<string>();
            var sSet = new HashSet<string>();
            var oSet = new HashSet<string>();
            // Known kinds come from the current name lists, the global object set is empty, and
            // both kinds are allowed at the root. Example: if the root is a lone variable b with o
            // = {b}, b lands in oSet.
            expr.DeduseVarsTypes(new HashSet<string>(n_vars_names), new HashSet<string>(s_vars_names), new HashSet<string>(o_vars_names), lookup.NumberNames, lookup.StringNames, new HashSet<string>(), nSet, sSet, oSet, true, true);

            // Fresh arrays sized by the deduced counts; string slots start as "" and object slots
            // as null until StartCalc fills them.
            var nValues = new double[nSet.Count];
            var sValues = Enumerable.Repeat("", sSet.Count).ToArray();
            var oValues = new object[oSet.Count];
            // HashSet enumeration order sets each name's slot index, and FixVarExprs below
            // receives these same arrays, so ids, names and values stay aligned.
            var nNames = nSet.ToArray();
            var sNames = sSet.ToArray();
            var oNames = oSet.ToArray();

            expr = expr.FixVarExprs(nValues, sValues, oValues, nNames, sNames, oNames);
            expr = expr.Optimize();

            // IsSame on variable nodes compares only the slot id, not the backing array. That is
            // why SetMain and SetVars run on the result even when it is this wrapper.
            OptExprWrapper result = expr.IsSame(GetMain()) ? this : CreateWrapper(expr);
            result.SetMain(expr as OptExprBase);
            result.SetVars(nNames, sNames, oNames, nValues, sValues, oValues);
            expr.ClampLists();
            // Steps come from the bound tree, so each step reads the new arrays.
            result.MainCalcProc = MakeCalcProc(expr.GetCalc());
            return result;
        }

        /// <summary>
        /// Like Optimize, but the known kinds come only from the global sets nvn, svn and ovn, not
        /// from the current name lists.
        /// </summary>
        public OptExprWrapper FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            var lookup = new NameLookupTriple(svn, ovn, nvn);
            IOptExpr expr = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
            if (n_vars_names.Any(lookup.IsStringName)) throw new ConflictingExprTypesException(typeof(double), typeof(string));
            if (n_vars_names.Any(lookup.IsObjectName)) throw new ConflictingExprTypesException(typeof(double), typeof(object));
            if (s_vars_names.Any(lookup.IsNumberName)) throw new ConflictingExprTypesException(typeof(string), typeof(double));
            if (s_vars_names.Any(lookup.ContainsObjectName)) throw new ConflictingExprTypesException(typeof(string), typeof(object));

            var nSet = new HashSet<string>();
            var sSet = new HashSet<string>();
            var oSet = new HashSet<string>();
            // The lookup's own sets are passed as the global sets, so deduction can move a name
            // from its object set into its number or string set.
            expr.DeduseVarsTypes(new HashSet<string>(lookup.NumberNames), new HashSet<string>(lookup.StringNames), new HashSet<string>(lookup.ObjectNames), lookup.NumberNames, lookup.StringNames, lookup.ObjectNames, nSet, sSet, oSet, true, true);

            var nValues = new double[nSet.Count];
            var sValues = Enumerable.Repeat("", sSet.Count).ToArray();
            var oValues = new object[oSet.Count];
            var nNames = nSet.ToArray();
            var sNames = sSet.ToArray();
            var oNames = oSet.ToArray();

            // Drops names that none of the three arrays hold, turning them into null literals.
            expr = expr.FinalFixVarExprs(nValues, sValues, oValues, nNames, sNames, oNames);
            expr = expr.Optimize();

            OptExprWrapper result = expr.IsSame(GetMain()) ? this : CreateWrapper(expr);
            result.SetMain(expr as OptExprBase);
            result.SetVars(nNames, sNames, oNames, nValues, sValues, oValues);
            result.MainCalcProc = MakeCalcProc(expr.GetCalc());
            return result;
        }

        /// <summary>
        /// Checks the current name lists, which after any re-optimization hold only names that the
        /// deduction recorded.
        /// </summary>
        public bool DoesUseVar(string vn)
        {
            return n_vars_names.Contains(vn) || s_vars_names.Contains(vn) || o_vars_names.Contains(vn);
        }

        /// <summary>
        /// Writes the count as an Int32, then each name in BinaryWriter's length-prefixed string
        /// form; ReadNames reverses this.
        /// </summary>
        private static void WriteNames(BinaryWriter bw, string[] names)
        {
            bw.Write(names.Length);
            foreach (var name in names)
                bw.Write(name);
        }

        private static string[] ReadNames(BinaryReader br)
        {
            int count = br.ReadInt32();
            var names = new string[count];
            for (int i = 0; i < count; i++)
                names[i] = br.ReadString();
            return names;
        }

        /// <summary>
        /// Layout: number, string and object names, then the tree. The tree stores slot ids, not
        /// names, so the name order must match the order Load reads.
        /// </summary>
        public void Save(BinaryWriter bw)
        {
            WriteNames(bw, n_vars_names);
            WriteNames(bw, s_vars_names);
            WriteNames(bw, o_vars_names);
            GetMain().Save(bw);
        }

        public static OptExprWrapper Load(BinaryReader br)
        {
            var nNames = ReadNames(br);
            var sNames = ReadNames(br);
            var oNames = ReadNames(br);

            // Value arrays are sized from the names so that the tree's slot ids index into them,
            // and the tree is loaded bound to these same instances.
            var nValues = new double[nNames.Length];
            var sValues = Enumerable.Repeat("", sNames.Length).ToArray();
            var oValues = new object[oNames.Length];

            OptExprBase main = OptExprBase.Load(br, nValues, sValues, oValues);
            OptExprWrapper result = CreateWrapper(main);
            result.SetVars(nNames, sNames, oNames, nValues, sValues, oValues);
            // The tree is used as stored, with no optimization step.
            result.MainCalcProc = MakeCalcProc(main.GetCalc());
            return result;
        }

        /// <summary>
        /// Fills every slot by position, then runs the steps; missing numbers read 0 and missing
        /// strings read "". Object slots try the number dictionary first: with n_vars {x: 2} and
        /// s_vars {x: "a"}, slot x gets a boxed 2.0. The parameters shadow the fields, so this. is
        /// needed.
        /// </summary>
        protected internal void StartCalc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            for (int i = 0; i < n_vars_names.Length; i++)
            {
                double value;
                this.n_vars[i] = n_vars.TryGetValue(n_vars_names[i], out value) ? value : 0d;
            }
            for (int i = 0; i < s_vars_names.Length; i++)
            {
                string value;
                this.s_vars[i] = s_vars.TryGetValue(s_vars_names[i], out value) ? value : "";
            }
            for (int i = 0; i < o_vars_names.Length; i++)
            {
                string name = o_vars_names[i];
                if (n_vars.ContainsKey(name)) o_vars[i] = n_vars[name];
                else if (s_vars.ContainsKey(name)) o_vars[i] = s_vars[name];
                else o_vars[i] = null;
            }
            // Subclasses read the root's result only after this returns.
            if (MainCalcProc != null) MainCalcProc.Invoke();
        }

        public static OptExprWrapper FromExpr(Expr e, Func<OptExprBase, OptExprBase> conv)
        {
            return new OptConverter().GetOptExprWrapper(e, conv);
        }

        public override string ToString()
        {
            return GetMain().ToString(n_vars_names, s_vars_names, o_vars_names);
        }

        /// <summary>
        /// Changes this wrapper in place and returns it. Variable kinds are deduced from the
        /// current name lists only, after vn is substituted, with empty global sets; variables of
        /// the inserted expression count as objects.
        /// </summary>
        public OptExprWrapper ReplaceVar(string vn, OptExprBase oe)
        {
            IOptExpr expr = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);

            // Substitution happens on name nodes, so oe's own variables are still unbound and get
            // slots in the deduction below.
            expr = expr.ReplaceVar(vn, oe);
            var oAll = new HashSet<string>(o_vars_names);
            // Names inside oe are added as known objects, since deduction records only names found
            // in a known set; without this, oe's variables would get no slot.
            AddVarNames(oe, oAll);

            var nSet = new HashSet<string>();
            var sSet = new HashSet<string>();
            var oSet = new HashSet<string>();
            // Global sets are empty here, so no global conflict is checked.
            expr.DeduseVarsTypes(new HashSet<string>(n_vars_names), new HashSet<string>(s_vars_names), oAll, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), nSet, sSet, oSet, true, true);

            var nValues = new double[nSet.Count];
            var sValues = Enumerable.Repeat("", sSet.Count).ToArray();
            var oValues = new object[oSet.Count];
            var nNames = nSet.ToArray();
            var sNames = sSet.ToArray();
            var oNames = oSet.ToArray();

            expr = expr.FixVarExprs(nValues, sValues, oValues, nNames, sNames, oNames);
            expr = expr.Optimize();

            // Changes this wrapper in place; the typed subclasses cast in SetMain, so the
            // optimized root must still fit this wrapper's kind.
            SetMain(expr as OptExprBase);
            SetVars(nNames, sNames, oNames, nValues, sValues, oValues);
            expr.ClampLists();
            MainCalcProc = MakeCalcProc(expr.GetCalc());
            return this;
        }

        /// <summary>
        /// Collects the names of unbound variable nodes in e; any other node recurses into its
        /// sub-expressions through ExecuteOnEverySubExpr.
        /// </summary>
        private static void AddVarNames(IOptExpr e, HashSet<string> names)
        {
            if (e is UnOptVarExpr) names.Add(((UnOptVarExpr)e).name);
            else ((OptExprBase)e).ExecuteOnEverySubExpr(a => AddVarNames(a, names));
        }

        public string DebugStr
        {
            get { return ToString(); }
        }
    }

    /// <summary>
    /// Wrapper for a tree with a numeric root; CalcN returns the result unboxed.
    /// </summary>
    public sealed class OptNExprWrapper : OptExprWrapper
    {
        public OptNExprBase Main;

        public void InitFields2()
        {
        }

        public OptNExprWrapper(OptNExprBase Main)
        {
            InitFields2();
            this.Main = Main;
        }

        protected internal OptNExprWrapper()
        {
            InitFields2();
        }

        /// <summary>
        /// Reads the root's res after StartCalc has run every step.
        /// </summary>
        public double CalcN(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            StartCalc(n_vars, s_vars);
            return Main.res;
        }

        public override OptExprBase GetMain()
        {
            return Main;
        }

        public override void SetMain(OptExprBase Main)
        {
            // Throws InvalidCastException if the root is not numeric.
            this.Main = (OptNExprBase)Main;
        }

        /// <summary>
        /// Boxes the double for the object-returning entry point.
        /// </summary>
        public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            return CalcN(n_vars, s_vars);
        }
    }

    /// <summary>
    /// Wrapper for a tree with a string root; CalcS returns the result as a string.
    /// </summary>
    public sealed class OptSExprWrapper : OptExprWrapper
    {
        public OptSExprBase Main;

        public void InitFields4()
        {
        }

        public OptSExprWrapper(OptSExprBase Main)
        {
            InitFields4();
            this.Main = Main;
        }

        protected internal OptSExprWrapper()
        {
            InitFields4();
        }

        public string CalcS(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            StartCalc(n_vars, s_vars);
            return Main.res;
        }

        public override OptExprBase GetMain()
        {
            return Main;
        }

        public override void SetMain(OptExprBase Main)
        {
            // Throws InvalidCastException if the root is not a string expression.
            this.Main = (OptSExprBase)Main;
        }

        public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            return CalcS(n_vars, s_vars);
        }
    }

    /// <summary>
    /// Holds its root as OptExprBase, so SetMain here accepts a root of any kind.
    /// </summary>
    public sealed class OptOExprWrapper : OptExprWrapper
    {
        public OptExprBase Main;

        public void InitFields3()
        {
        }

        public OptOExprWrapper(OptOExprBase Main)
        {
            InitFields3();
            this.Main = Main;
        }

        protected internal OptOExprWrapper()
        {
            InitFields3();
        }

        public override OptExprBase GetMain()
        {
            return Main;
        }

        public override void SetMain(OptExprBase Main)
        {
            this.Main = Main;
        }

        public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            StartCalc(n_vars, s_vars);
            // GetRes on the root gives the result as an object.
            return Main.GetRes();
        }
    }
}
