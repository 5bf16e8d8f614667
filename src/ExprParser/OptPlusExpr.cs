/*
 * Models additive expressions as tree nodes: a numeric sum kept as lists of added and subtracted
 * terms, and a string concatenation of parts, plus small helpers that carry a transform function
 * or nine name sets into per-child callbacks. Both sum nodes load from a binary stream and save
 * back in the same layout. TransformAllSubExprs builds a new node only when a child changed.
 * Optimize first optimizes the children, then splices nested sums, drops zero or empty literals
 * and folds literals. GetCalc yields the children's actions before the node's own Calc, which
 * reads each child's res into this node's res.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExprParser
{
    /// <summary>
    /// Numeric sum node: its value is the sum of every Positive term's res minus the sum of every
    /// Negative term's res.
    /// </summary>
    public sealed class OptNNPlusExpr : OptNExprBase, IOptPlusExpr, IOptExpr
    {
        /// <summary>
        /// Terms that are added; order is kept by Save, ToString and IsSame.
        /// </summary>
        public List<OptNExprBase> Positive;
        /// <summary>
        /// Terms that are subtracted; an empty list means a plain sum.
        /// </summary>
        public List<OptNExprBase> Negative;
        
        public void InitLists() {
            Positive = new List<OptNExprBase>();
            Negative = new List<OptNExprBase>();
        }
        
        /// <summary>
        /// Reads a count, then that many child expressions into Positive, then a second count and
        /// that many into Negative, each through OptExprBase.Load and cast to OptNExprBase; a child
        /// of another kind makes the cast throw.
        /// </summary>
        public OptNNPlusExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitLists();
            {
                int count = br.ReadInt32();
                for (int i = 1; i <= count; i++) 
                {
                    Positive.Add((OptNExprBase)(OptExprBase.Load(br,nv,sv,ov)));
                }
            }
            {
                int count = br.ReadInt32();
                for (int i = 1; i <= count; i++) 
                {
                    Negative.Add((OptNExprBase)(OptExprBase.Load(br,nv,sv,ov)));
                }
            }
        }
        protected internal OptNNPlusExpr() {
            InitLists();
        }
        
        /// <summary>
        /// The applier sets need_copy when a transformed child differs by reference from the
        /// original, so an unchanged subtree is returned as this same instance instead of a copy.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var holder = new TransformHolder(f);
            var applier = new TransformApplier();
            applier.Transformer = holder;
            applier.need_copy = false;
            var new_Positive = Positive.ConvertAll(applier.ApplyNumTransform);
            var new_Negative = Negative.ConvertAll(applier.ApplyNumTransformCopy);
            // Both lists are converted before this check, so a change in either list leads to a
            // new node holding both converted lists.
            if (applier.need_copy)
            {
                var Result = new OptNNPlusExpr();
                Result.Positive = new_Positive;
                Result.Negative = new_Negative;
                return Result;
            } else
            {
                return this;
            }
        }
        
        public IEnumerable<OptExprBase> GetPositive() => Enumerable.Cast<OptExprBase>(Positive);
        public IEnumerable<OptExprBase> GetNegative() => Enumerable.Cast<OptExprBase>(Negative);
        
        /// <summary>
        /// Example: 2 + x + 3 - 1 has two positive literals, so it takes the last branch, where
        /// lit_val = 2 + 3 - 1 = 4 and the result is x + 4.
        /// </summary>
        public override IOptExpr Optimize()
        {
            var new_self = TransformAllSubExprs((a) => {return a.Optimize();}) as OptNNPlusExpr;
            OptNNPlusExpr opt_self;
            // The rebuild runs when any child implements IOptPlusExpr, but only OptNNPlusExpr
            // children are spliced; other children are kept as single terms.
            if ((Enumerable.Any<OptNExprBase>(Enumerable.Concat<OptNExprBase>(new_self.Positive, new_self.Negative), (a) => {return(a is IOptPlusExpr);}))) 
            {
                opt_self = new OptNNPlusExpr();
                foreach (var a in new_self.Positive)
                {
                    if (a is OptNNPlusExpr nn)
                    {
                        opt_self.Positive.AddRange(nn.Positive);
                        opt_self.Negative.AddRange(nn.Negative);
                    } else
                    {
                        opt_self.Positive.Add(a);
                    }
                }
                foreach (var a in new_self.Negative)
                {
                    // A subtracted sum flips its signs: a - (b - c) puts b into Negative and c
                    // into Positive, giving a - b + c.
                    if (a is OptNNPlusExpr nn)
                    {
                        opt_self.Negative.AddRange(nn.Positive);
                        opt_self.Positive.AddRange(nn.Negative);
                    } else
                    {
                        opt_self.Negative.Add(a);
                    }
                }
            } else
            {
                // new_self can be this very node when no child changed, so the removals below edit
                // its own lists in place.
                opt_self = new_self;
            }
            // Literal zeros add nothing, so they are dropped from both lists before counting.
            opt_self.Positive.RemoveAll((a) => {return((a is IOptLiteralExpr) && (a.res == 0d));});
            opt_self.Negative.RemoveAll((a) => {return((a is IOptLiteralExpr) && (a.res == 0d));});
            // A single added term with nothing subtracted is returned by itself, which removes the
            // wrapper node.
            if (((opt_self.Positive.Count == 1) && (opt_self.Negative.Count == 0))) 
            {
                return opt_self.Positive[0];
            } else
            {
                var pos_lexs = Enumerable.Count<OptNExprBase>(opt_self.Positive, (a) => {return(a is IOptLiteralExpr);});
                var neg_lexs = Enumerable.Count<OptNExprBase>(opt_self.Negative, (a) => {return(a is IOptLiteralExpr);});
                // When every term is a literal, including when both lists are empty after the zero
                // removal, the whole sum folds into one literal; empty lists give 0.
                if (((pos_lexs == opt_self.Positive.Count) && (neg_lexs == opt_self.Negative.Count))) 
                {
                    var Result = new OptNLiteralExpr(0d);
                    foreach (var a in opt_self.Positive)
                    {
                        Result.res += a.res;
                    }
                    foreach (var a in opt_self.Negative)
                    {
                        Result.res -= a.res;
                    }
                    return Result;
                } else
                if (((pos_lexs < 2) && (neg_lexs == 0))) 
                {
                    // This is reached only when at most one positive literal and no negative
                    // literal remain, so there is nothing to fold, as in x + 3.
                    return opt_self;
                } else
                {
                    // Sums all literals into lit_val with their signs and keeps the other terms in
                    // order; x - 3 becomes x + (-3), since the folded literal is always appended
                    // to Positive.
                    var Result = new OptNNPlusExpr();
                    var lit_val = 0.0;
                    foreach (var a in opt_self.Positive)
                    {
                        if (a is IOptLiteralExpr)
                        {
                            lit_val += a.res;
                        } else
                        {
                            Result.Positive.Add(a);
                        }
                    }
                    foreach (var a in opt_self.Negative)
                    {
                        if (a is IOptLiteralExpr)
                        {
                            lit_val -= a.res;
                        } else
                        {
                            Result.Negative.Add(a);
                        }
                    }
                    // A folded total of zero is omitted; with one non-literal left, this still
                    // returns a sum node of one term rather than the term.
                    if (lit_val != 0d) 
                    {
                        Result.Positive.Add(new OptNLiteralExpr(lit_val));
                    }
                    return Result;
                }
            }
        }
        
        /// <summary>
        /// Trims each list's spare capacity to its count, then recurses into every child.
        /// </summary>
        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var a in Positive)
            {
                a.ClampLists();
            }
            foreach (var a in Negative)
            {
                a.ClampLists();
            }
        }
        
        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            var deducer = new NumVarTypeDeducer(anvn,asvn,aovn,gnvn,gsvn,govn,lnvn,lsvn,lovn);
            // When CB_N is false this throws before any sub-expression is visited.
            if (!CB_N) 
            {
                throw new ConflictingExprTypesException(null, null);
            }
            // Each sub-expression is handed to the deducer, which carries the same nine name sets.
            ExecuteOnEverySubExpr(deducer.DeduceNumVarTypes);
        }
        
        protected internal bool PositivePairSame(Tuple<OptNExprBase, OptNExprBase> a) {
            return a.Item1.IsSame(a.Item2);
        }
        protected internal bool NegativePairSame(Tuple<OptNExprBase, OptNExprBase> a) {
            return a.Item1.IsSame(a.Item2);
        }
        /// <summary>
        /// The comparison is structural and order-sensitive: a + b and b + a are not the same.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            OptNNPlusExpr other = oe as OptNNPlusExpr;
            if (other == null) 
            {
                return false;
            }
            // The count checks are needed because Zip stops at the shorter list, so without them a
            // prefix would match.
            if (other.Positive.Count != Positive.Count)
            {
                return false;
            }
            if (other.Negative.Count != Negative.Count)
            {
                return false;
            }
            return Enumerable.All(Enumerable.Zip(other.Positive, Positive, (x, y) => Tuple.Create(x, y)), PositivePairSame) && Enumerable.All(Enumerable.Zip(other.Negative, Negative, (x, y) => Tuple.Create(x, y)), NegativePairSame);
        }
        
        public override IEnumerable<Action> GetCalc()
        {
            // The children's actions come first, so their res is ready when this node's Calc
            // reads it.
            foreach (var a in Positive)
            {
                foreach (var c in a.GetCalc())
                {
                    yield return c;
                }
            }
            foreach (var a in Negative)
            {
                foreach (var c in a.GetCalc())
                {
                    yield return c;
                }
            }
            yield return () => {Calc();};
        }
        
        /// <summary>
        /// Writes two tag bytes, then the Positive count and children, then the Negative count and
        /// children; the reading constructor reads only the counts and children, in this same
        /// order.
        /// </summary>
        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)(OptExprBase.EBaseType.BinAriphm));
            bw.Write((byte)(OptExprBase.BinAriphmType.NbN));
            bw.Write(Positive.Count);
            foreach (var a in Positive)
            {
                a.Save(bw);
            }
            bw.Write(Negative.Count);
            foreach (var a in Negative)
            {
                a.Save(bw);
            }
        }
        
        /// <summary>
        /// Renders as a parenthesized chain, for example (a+b-c); with no positive terms it gives
        /// (-c), and with no terms at all it gives ().
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append('(');
            if (Positive.Count != 0)
            {
                sb.Append(Positive[0].ToString(nvn,svn,ovn));
                int last = Positive.Count - 1;
                for (int i = 1; i <= last; i++) 
                {
                    sb.Append('+');
                    sb.Append(Positive[i].ToString(nvn,svn,ovn));
                }
            }
            int lastNegative = Negative.Count - 1;
            for (int i = 0; i <= lastNegative; i++) 
            {
                sb.Append('-');
                sb.Append(Negative[i].ToString(nvn,svn,ovn));
            }
            sb.Append(')');
            return sb.ToString();
        }
        
        /// <summary>
        /// Uses the res values the children's actions have already set, so it is only valid after
        /// those actions ran in GetCalc order.
        /// </summary>
        public void Calc()
        {
            res = 0d;
            int lastPositive = Positive.Count - 1;
            for (int i = 0; i <= lastPositive; i++) 
            {
                res += Positive[i].res;
            }
            int lastNegative = Negative.Count - 1;
            for (int i = 0; i <= lastNegative; i++) 
            {
                res -= Negative[i].res;
            }
        }
    }
    /// <summary>
    /// Holds the transform function that StringSubExprConverter applies to each child.
    /// </summary>
    public class StringSubExprMapper {
        
        public Func<IOptExpr, IOptExpr> Transform;
        
        public void InitMapper() {
        }
        public StringSubExprMapper(Func<IOptExpr, IOptExpr> _f) {
            InitMapper();
            Transform = _f;
        }
        protected internal StringSubExprMapper() {
            InitMapper();
        }
    }
    /// <summary>
    /// Applies the mapper to string children and records whether any child came back as a different
    /// object.
    /// </summary>
    public class StringSubExprConverter {
        
        public StringSubExprMapper Mapper;
        
        public bool need_copy;
        
        public void InitConverter() {
        }
        public StringSubExprConverter() {
            InitConverter();
        }
        
        /// <summary>
        /// The result is cast with as, so a transform that returns a non-string expression yields
        /// null, and that null also counts as a change.
        /// </summary>
        public OptSExprBase ConvertStringSubExpr(OptSExprBase opex)
        {
            OptSExprBase result;
            result = this.Mapper.Transform(opex) as OptSExprBase;
            // need_copy is only ever set to true here; the caller must reset it before a pass.
            if (!ReferenceEquals(opex,result))
                need_copy = true;
            return (result);
        }
    }
    /// <summary>
    /// Carries the nine argument, global and local name sets so they can be passed unchanged to
    /// each visited sub-expression.
    /// </summary>
    public class StringVarTypeCollector {
        
        public HashSet<string> ArgNumericNames;
        
        public HashSet<string> ArgStringNames;
        
        public HashSet<string> ArgObjectNames;
        
        public HashSet<string> GlobalNumericNames;
        
        public HashSet<string> GlobalStringNames;
        
        public HashSet<string> GlobalObjectNames;
        
        public HashSet<string> LocalNumericNames;
        
        public HashSet<string> LocalStringNames;
        
        public HashSet<string> LocalObjectNames;
        
        public void InitFields() {
        }
        public StringVarTypeCollector(HashSet<string> _anvn, HashSet<string> _asvn, HashSet<string> _aovn, HashSet<string> _gnvn, HashSet<string> _gsvn, HashSet<string> _govn, HashSet<string> _lnvn, HashSet<string> _lsvn, HashSet<string> _lovn) {
            InitFields();
            ArgNumericNames = _anvn;
            ArgStringNames = _asvn;
            ArgObjectNames = _aovn;
            GlobalNumericNames = _gnvn;
            GlobalStringNames = _gsvn;
            GlobalObjectNames = _govn;
            LocalNumericNames = _lnvn;
            LocalStringNames = _lsvn;
            LocalObjectNames = _lovn;
        }
        
        /// <summary>
        /// Passes CB_N false and CB_S true, so an OptNNPlusExpr child reached this way throws
        /// ConflictingExprTypesException.
        /// </summary>
        public void DeduceVarsTypesOn(IOptExpr opex)
        {
            opex.DeduseVarsTypes(ArgNumericNames,ArgStringNames,ArgObjectNames,GlobalNumericNames,GlobalStringNames,GlobalObjectNames,LocalNumericNames,LocalStringNames,LocalObjectNames,false,true);
        }
        protected internal StringVarTypeCollector() {
            InitFields();
        }
    }
    /// <summary>
    /// String concatenation node: its value is every Positive part's res joined in order, with no
    /// subtracted parts.
    /// </summary>
    public sealed class OptSSPlusExpr : OptSExprBase, IOptPlusExpr, IOptExpr
    {
        public List<OptSExprBase> Positive;
        
        public void InitPositive() => Positive = new List<OptSExprBase>();
        
        /// <summary>
        /// Reads one count and that many child expressions, each cast to OptSExprBase.
        /// </summary>
        public OptSSPlusExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitPositive();
            {
                int count = br.ReadInt32();
                for (int i = 1; i <= count; i++) 
                {
                    Positive.Add((OptSExprBase)(OptExprBase.Load(br,nv,sv,ov)));
                }
            }
        }
        
        protected internal OptSSPlusExpr() {
            InitPositive();
        }
        
        /// <summary>
        /// Same copy-on-change scheme as the numeric sum: this instance is returned when every
        /// child transform returned the same object.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var mapper = new StringSubExprMapper(f);
            var converter = new StringSubExprConverter();
            converter.Mapper = mapper;
            converter.need_copy = false;
            var new_Positive = Positive.ConvertAll(converter.ConvertStringSubExpr);
            if (converter.need_copy)
            {
                var Result = new OptSSPlusExpr();
                Result.Positive = new_Positive;
                return Result;
            } else
            {
                return this;
            }
        }
        
        public IEnumerable<OptExprBase> GetPositive() => Enumerable.Cast<OptExprBase>(Positive);
        /// <summary>
        /// A concatenation has nothing to subtract, so it reports an empty sequence.
        /// </summary>
        public IEnumerable<OptExprBase> GetNegative() => new OptExprBase[]{};
        
        /// <summary>
        /// Example: "a" + x + "b" + "c" + y has three literals, so the merge branch gives "a" + x +
        /// "bc" + y.
        /// </summary>
        public override IOptExpr Optimize()
        {
            var new_self = TransformAllSubExprs((a) => {return a.Optimize();}) as OptSSPlusExpr;
            OptSSPlusExpr opt_self;
            // A child that is any IOptPlusExpr has the parts from its GetPositive spliced in, each
            // converted with AsStrExpr; its GetNegative parts are not read.
            if ((Enumerable.Any<OptSExprBase>(new_self.Positive, (a) => {return(a is IOptPlusExpr);}))) 
            {
                opt_self = new OptSSPlusExpr();
                foreach (var a in new_self.Positive)
                {
                    if ((a is OptSExprBase) && (a is IOptPlusExpr ple))
                    {
                        opt_self.Positive.AddRange(Enumerable.Select<OptExprBase, OptSExprBase>(ple.GetPositive(), (e) => {return(OptExprBase.AsStrExpr(e));}));
                    } else
                    {
                        opt_self.Positive.Add(a);
                    }
                }
            } else
            {
                opt_self = new_self;
            }
            // Empty string literals add nothing to the result, so they are dropped first.
            opt_self.Positive.RemoveAll((a) => {return((a is IOptLiteralExpr) && (a.res == ""));});
            // One remaining part is returned by itself, without the wrapper.
            if (opt_self.Positive.Count == 1) 
            {
                return opt_self.Positive[0];
            } else
            {
                var lexs = Enumerable.Count<OptSExprBase>(opt_self.Positive, (a) => {return(a is IOptLiteralExpr);});
                // All-literal parts fold into a single literal; if the removal emptied the list,
                // this gives an empty literal.
                if (lexs == opt_self.Positive.Count) 
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var a in opt_self.Positive)
                    {
                        sb.Append(a.res);
                    }
                    return new OptSLiteralExpr(sb.ToString());
                } else
                if (lexs < 2) 
                {
                    return opt_self;
                } else
                {
                    // Only adjacent literals are merged, because concatenation order matters; a
                    // literal run is flushed when the next non-literal part arrives.
                    var Result = new OptSSPlusExpr();
                    var sb = new System.Text.StringBuilder();
                    var need_clear = false;
                    foreach (var a in opt_self.Positive)
                    {
                        if (a is IOptLiteralExpr)
                        {
                            need_clear = true;
                            sb.Append(a.res);
                        } else
                        {
                            if (need_clear) 
                            {
                                need_clear = false;
                                // The length check keeps a run that produced no text from adding
                                // an empty literal.
                                if (sb.Length != 0) 
                                {
                                    Result.Positive.Add(new OptSLiteralExpr(sb.ToString()));
                                }
                                sb.Clear();
                            }
                            Result.Positive.Add(a);
                        }
                    }
                    // Flushes a literal run that ends the list, which the loop never reaches a
                    // non-literal part to flush.
                    if (need_clear) 
                    {
                        if (sb.Length != 0) 
                        {
                            Result.Positive.Add(new OptSLiteralExpr(sb.ToString()));
                        }
                        sb.Clear();
                    }
                    return Result;
                }
            }
        }
        
        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            foreach (var a in Positive)
            {
                a.ClampLists();
            }
        }
        
        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            var collector = new StringVarTypeCollector(anvn,asvn,aovn,gnvn,gsvn,govn,lnvn,lsvn,lovn);
            // When CB_S is false this throws before any sub-expression is visited.
            if (!CB_S) 
            {
                throw new ConflictingExprTypesException(null, null);
            }
            ExecuteOnEverySubExpr(collector.DeduceVarsTypesOn);
        }
        
        protected internal bool PairSame(Tuple<OptSExprBase, OptSExprBase> a) {
            return a.Item1.IsSame(a.Item2);
        }
        /// <summary>
        /// Part-by-part comparison in order, after the count check that Zip alone would not
        /// enforce.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            OptSSPlusExpr other = oe as OptSSPlusExpr;
            if (other == null)
            {
                return false;
            }
            if (other.Positive.Count != Positive.Count)
            {
                return false;
            }
            return Enumerable.All(Enumerable.Zip(other.Positive, Positive, (x, y) => Tuple.Create(x, y)), PairSame);
        }
        
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var a in Positive)
            {
                foreach (var c in a.GetCalc())
                {
                    yield return c;
                }
            }
            yield return () => {Calc();};
        }
        
        /// <summary>
        /// Writes two tag bytes, then the part count and each part; the reading constructor expects
        /// the count and parts in this order.
        /// </summary>
        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write((byte)(OptExprBase.EBaseType.BinAriphm));
            bw.Write((byte)(OptExprBase.BinAriphmType.SnS));
            bw.Write(Positive.Count);
            foreach (var a in Positive)
            {
                a.Save(bw);
            }
        }
        
        /// <summary>
        /// Renders as a parenthesized chain such as (a+b), or () when there are no parts.
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append('(');
            if (Positive.Count != 0)
            {
                sb.Append(Positive[0].ToString(nvn,svn,ovn));
                int last = Positive.Count - 1;
                for (int i = 1; i <= last; i++) 
                {
                    sb.Append('+');
                    sb.Append(Positive[i].ToString(nvn,svn,ovn));
                }
            }
            sb.Append(')');
            return sb.ToString();
        }
        
        /// <summary>
        /// Builds res by appending each part's res in order; it depends on the children's actions
        /// having run first, as GetCalc arranges.
        /// </summary>
        internal void Calc()
        {
            res = "";
            int last = Positive.Count - 1;
            for (int i = 0; i <= last; i++) 
            {
                res += Positive[i].res;
            }
        }
    }
    /// <summary>
    /// Holds a transform function for general OptExprBase children, in the same shape as
    /// StringSubExprMapper.
    /// </summary>
    public class ExprSubExprMapper {
        
        public Func<IOptExpr, IOptExpr> Transform;
        
        public void InitMapper() {
        }
        public ExprSubExprMapper(Func<IOptExpr, IOptExpr> _f) {
            InitMapper();
            Transform = _f;
        }
        protected internal ExprSubExprMapper() {
            InitMapper();
        }
    }
    /// <summary>
    /// Applies the mapper to general children and sets need_copy when a result is a different
    /// object; a result that is not an OptExprBase becomes null and counts as a change.
    /// </summary>
    public class ExprSubExprConverter {
        
        public ExprSubExprMapper Mapper;
        
        public bool need_copy;
        
        public void InitConverter() {
        }
        public ExprSubExprConverter() {
            InitConverter();
        }
        
        public OptExprBase ConvertExpr(OptExprBase opex)
        {
            OptExprBase result;
            result = this.Mapper.Transform(opex) as OptExprBase;
            if (!ReferenceEquals(opex,result))
                need_copy = true;
            return (result);
        }
        
        /// <summary>
        /// Follows the same steps as ConvertExpr: transform, cast with as, and flag need_copy on a
        /// reference change.
        /// </summary>
        public OptExprBase ConvertExprRef(OptExprBase opex)
        {
            OptExprBase result;
            result = this.Mapper.Transform(opex) as OptExprBase;
            if (!ReferenceEquals(opex,result))
                need_copy = true;
            return (result);
        }
    }
}
