/*
 * Represents string repetition and mixed multiply/divide products in an expression tree, with
 * folding, evaluation, serialization and printing. OptOMltExpr keeps factors of any type in a
 * multiplied list and a divided list. Its Optimize flattens nested products and drops factors of
 * 1. It then turns the node into an OptSNMltExpr when one factor is a string, or into an
 * OptNNMltExpr when all factors are numeric. OptSNMltExpr repeats its string base by a rounded
 * numeric count and folds to a string literal when both operands are literals. Each node evaluates
 * either at once through Calc or as the steps from GetCalc, whose closures share local state and
 * must run in the order yielded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using PABCSystem;
using static PABCSystem.PABCSystem;

namespace ExprParser
{
    /// <summary>
    /// A string repeated by a count: Base supplies the text and Positive the number of repetitions,
    /// and the node has no divisors.
    /// </summary>
    public sealed class OptSNMltExpr : OptSExprBase, IOptMltExpr
    {
        /// <summary>
        /// The string operand; its result is the text to repeat.
        /// </summary>
        public OptSExprBase Base;
        /// <summary>
        /// The numeric count; its result is rounded to a whole number before use, as traced in
        /// Optimize.
        /// </summary>
        public OptNExprBase Positive;

        /// <summary>
        /// Reads the base and then the count, the same order Save writes them in, so the two must
        /// stay in step.
        /// </summary>
        public OptSNMltExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            Base = (OptSExprBase)OptExprBase.Load(br, nv, sv, ov);
            Positive = (OptNExprBase)OptExprBase.Load(br, nv, sv, ov);
        }

        protected internal OptSNMltExpr()
        {
        }

        /// <summary>
        /// Applies f to both operands and returns this node unchanged when both results are the
        /// same references; otherwise it builds a new node and leaves this one as it was. A result
        /// of the wrong kind becomes null through the as casts.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var new_Base = f(Base) as OptSExprBase;
            var new_Positive = f(Positive) as OptNExprBase;

            if (Base == new_Base && Positive == new_Positive) return this;
            return new OptSNMltExpr
            {
                Base = new_Base,
                Positive = new_Positive,
            };
        }

        /// <summary>
        /// Always false: a repetition has no divisor list, and GetNegative matches this by
        /// returning an empty array.
        /// </summary>
        public bool AnyNegative()
        {
            return false;
        }

        /// <summary>
        /// Exposes base and count as multiplied factors, so a product containing this node can
        /// flatten it into its own Positive list.
        /// </summary>
        public IEnumerable<OptExprBase> GetPositive()
        {
            return new OptExprBase[] { Base, Positive };
        }

        public IEnumerable<OptExprBase> GetNegative()
        {
            return new OptExprBase[] { };
        }

        protected internal IOptExpr OptimizeSubExpr(IOptExpr a) => (a).Optimize();
        /// <summary>
        /// Optimize calls this when a flattened product yields a second string factor, and passes
        /// it as the callback that AsDefinitelyNumExpr receives.
        /// </summary>
        protected internal void ThrowStringLimitError()
        {
            throw new CannotMltALotStringsException(null, new object[] { null, null });
        }

        /// <summary>
        /// Optimizes both operands first, then flattens a base that is itself a product, then folds
        /// literal operands. For example, a base of ("ab" * 2) with count 3 becomes base "ab" with
        /// the numeric product of 2 and 3 as its count.
        /// </summary>
        public override IOptExpr Optimize()
        {
            var res = TransformAllSubExprs(a => (a).Optimize()) as OptSNMltExpr;

            OptSNMltExpr e;

            // When the base is a product, its string factor becomes the new base, and every other
            // multiplied factor joins one numeric product n together with the count.
            if (res.Base is IOptMltExpr)
            {
                e = new OptSNMltExpr();
                var n = new OptNNMltExpr();

                // Only the base's multiplied factors are read here; the first string seen is kept
                // as the base and a later string throws.
                foreach (var a in ((IOptMltExpr)res.Base).GetPositive())
                {
                    if (a is OptSExprBase)
                    {
                        if (e.Base == null)
                        {
                            e.Base = a as OptSExprBase;
                            continue;
                        }
                        ThrowStringLimitError();
                    }

                    // Numeric factors are converted with ThrowStringLimitError as the callback
                    // passed to AsDefinitelyNumExpr.
                    n.Positive.Add(OptExprBase.AsDefinitelyNumExpr(a, () => { ThrowStringLimitError(); }));
                }

                // A count that is already a numeric product contributes its own multiplied and
                // divided lists, so the nesting is merged into n instead of kept as a single
                // factor.
                if (res.Positive is OptNNMltExpr)
                {
                    var b = (OptNNMltExpr)res.Positive;
                    n.Positive.AddRange(b.Positive);
                    n.Negative.AddRange(b.Negative);
                }
                else
                    n.Positive.Add(res.Positive);

                e.Positive = n;
            }
            else
                e = res;

            // ans becomes the folded string literal, the base alone when the count is the number
            // literal 1, or the node e otherwise.
            IOptExpr ans;

            // When both operands are literals, the repetition is done now and replaced by a string
            // literal.
            if (e.Base is IOptLiteralExpr && e.Positive is IOptLiteralExpr)
            {
                var str = e.Base.res;
                var count = e.Positive.res;

                // NaN or infinity has no whole-number count, so it is rejected before conversion.
                if (double.IsNaN(count) || double.IsInfinity(count))
                    throw new CannotConvertToIntException(this, count);

                // Adding 0.5 and letting the BigInteger constructor drop the fraction rounds
                // halves upward: 2.6 gives 3, 2.4 gives 2, and any count above -1.5 gives 0 rather
                // than a negative value.
                var cnt = new System.Numerics.BigInteger(count + 0.5);

                if (cnt < 0)
                    throw new CanNotMltNegStringException(this, cnt);

                // The length is computed as a BigInteger, so a huge count times a long string
                // cannot overflow before the limit check; for example, "ab" with count 3 gives 6.
                // An empty string gives 0 whatever the count.
                var len = cnt * str.Length;

                // For a non-empty string, a length that fits in int also keeps cnt within int
                // range for the cast in the loop below.
                if (len > Int32.MaxValue)
                    throw new TooBigStringException(this, len);

                var sb = new StringBuilder((int)len);
                // With an empty string the loop count is forced to 0 instead of casting cnt, which
                // may lie beyond int range since the length check passes at 0.
                for (int i = 1, repeats = str.Length == 0 ? 0 : (int)cnt; i <= repeats; i++)
                    sb.Append(str);

                ans = new OptSLiteralExpr(sb.ToString());
            }
            else if (e.Positive is IOptLiteralExpr && e.Positive.res == 1)
                ans = e.Base;
            else
                ans = e;

            return ans;
        }

        /// <summary>
        /// Trims list storage inside both operands; this node keeps no lists of its own.
        /// </summary>
        public override void ClampLists()
        {
            Base.ClampLists();
            Positive.ClampLists();
        }

        /// <summary>
        /// This node yields a string, so the context must allow one (CB_S true) or
        /// ConflictingExprTypesException is thrown.
        /// </summary>
        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            if (!CB_S)
                throw new ConflictingExprTypesException(null, null);

            // The base is checked with the flags (false, true) and the count with (true, false),
            // and the same nine name sets pass through to both.
            Base.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, false, true);
            Positive.DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, true, false);
        }

        /// <summary>
        /// Equal only to another OptSNMltExpr whose base and count are each IsSame to this one's;
        /// base is compared with base and count with count.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            if (!(oe is OptSNMltExpr b))
                return false;
            else
                return (b.Base).IsSame(Base) && (b.Positive).IsSame(Positive);
        }

        /// <summary>
        /// After the operands' steps, the first step validates the count and sizes the buffer, one
        /// step then appends per repetition, and the last step publishes the result. The loop bound
        /// reads cnt only after the first step has been run by the consumer, so the steps must be
        /// executed in the order yielded.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
        {
            {
                #region Locals

                // These locals are captured by the closures yielded below, so a value set by one
                // step is what later steps see.
                string l;
                double k;
                double j;
                string str = null;
                double count;
                System.Numerics.BigInteger cnt = 0;
                System.Numerics.BigInteger len;
                StringBuilder sb = null;

                #endregion Locals

                // Operand steps come first so that Base.res and Positive.res hold values when the
                // validation step reads them.
                foreach (var c in Base.GetCalc().Concat(Positive.GetCalc())) yield return c;

                yield return
                () =>
                {
                    l = Base.res;
                    k = Positive.res;

                    if (double.IsNaN(k) || double.IsInfinity(k))
                        throw new CannotConvertToIntException(this, k);

                    j = k + 0.5;
                    str = l;
                    count = j;
                    // Same rounding as in Optimize: the count plus 0.5, with the fraction dropped
                    // by the BigInteger constructor.
                    cnt = new System.Numerics.BigInteger(count);

                    if (cnt < 0)
                        throw new CanNotMltNegStringException(this, cnt);

                    len = cnt * str.Length;

                    if (len > Int32.MaxValue)
                        throw new TooBigStringException(this, len);

                    sb = new StringBuilder((int)len);
                };

                // An empty string yields no append steps and skips the cast of cnt; for a
                // non-empty string the length check has already kept cnt within int range.
                for (int i = 1, repeats = str.Length == 0 ? 0 : (int)cnt; i <= repeats; i++)
                    yield return
                    () =>
                    {
                        sb.Append(str);
                    };

                yield return
                () =>
                {
                    // The result is published only in this last step, so res keeps its earlier
                    // value until every append step has run.
                    res = sb.ToString();
                };
            }
        }

        /// <summary>
        /// Writes the multiply label, the SN subtype byte, then base and count; the constructor
        /// reads the operands in the same order.
        /// </summary>
        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write(((byte)OptExprLabel.M));

            bw.Write(((byte)OptMTypeLabel.SN));

            Base.Save(bw);
            Positive.Save(bw);
        }

        /// <summary>
        /// Prints as "(base*count)", passing the name arrays down to both operands, e.g. "(s*3)".
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            sb.Append("(");
            sb.Append(Base.ToString(nvn, svn, ovn));
            sb.Append("*");
            sb.Append(Positive.ToString(nvn, svn, ovn));
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Evaluates in one call with the same checks and rounding as GetCalc, reading results
        /// already held in the operands' res.
        /// </summary>
        internal void Calc()
        {
            var l = Base.res;
            var k = Positive.res;

            if (double.IsNaN(k) || double.IsInfinity(k))
                throw new CannotConvertToIntException(this, k);

            var j = k + 0.5;
            var str = l;
            var count = j;
            var cnt = new System.Numerics.BigInteger(count);

            if (cnt < 0)
                throw new CanNotMltNegStringException(this, cnt);

            var len = cnt * str.Length;

            if (len > Int32.MaxValue)
                throw new TooBigStringException(this, len);

            var sb = new StringBuilder((int)len);
            for (int i = 1, repeats = str.Length == 0 ? 0 : (int)cnt; i <= repeats; i++)
                sb.Append(str);

            res = sb.ToString();
        }
    }

    /// <summary>
    /// Holds a sub-expression function so that SubExprTransformer's mapping methods can apply it.
    /// </summary>
    public class ExprMapper2
    {
        public Func<IOptExpr, IOptExpr> Transform;

        public ExprMapper2(Func<IOptExpr, IOptExpr> _f)
        {
            Transform = _f;
        }

        protected internal ExprMapper2()
        {
        }
    }

    /// <summary>
    /// Applies the held function to list elements and records in need_copy whether any element came
    /// back as a different reference; the caller clears need_copy before mapping.
    /// </summary>
    public class SubExprTransformer
    {
        public ExprMapper2 Mapper;

        /// <summary>
        /// Set to true by either Map method on any change and never reset here, so one instance can
        /// cover several lists.
        /// </summary>
        public bool need_copy;

        public SubExprTransformer()
        {
        }

        /// <summary>
        /// Maps one multiplied factor; a function result that is not an OptExprBase becomes null
        /// through the as cast and also sets need_copy.
        /// </summary>
        public OptExprBase MapPositive(OptExprBase a)
        {
            OptExprBase new_a;

            new_a = Mapper.Transform(a) as OptExprBase;

            if (!(a == new_a))
                need_copy = true;
            return new_a;
        }

        /// <summary>
        /// Same as MapPositive, applied to divisors.
        /// </summary>
        public OptExprBase MapNegative(OptExprBase a)
        {
            OptExprBase new_a;

            new_a = Mapper.Transform(a) as OptExprBase;

            if (!(a == new_a))
                need_copy = true;
            return new_a;
        }
    }

    /// <summary>
    /// A product of factors of any type, multiplied by those in Positive and divided by those in
    /// Negative; it evaluates to a repeated string when a factor yields a string, and to a number
    /// otherwise.
    /// </summary>
    public sealed class OptOMltExpr : OptOExprBase, IOptMltExpr
    {
        public List<OptExprBase> Positive = new List<OptExprBase>();
        /// <summary>
        /// Divisors; in numeric evaluation, a null result here divides by zero.
        /// </summary>
        public List<OptExprBase> Negative = new List<OptExprBase>();

        /// <summary>
        /// Reads an Int32 count and that many factors for each list, multiplied factors first,
        /// matching Save.
        /// </summary>
        public OptOMltExpr(System.IO.BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            var cntp = br.ReadInt32();
            for (int i = 1; i <= cntp; i++)
                Positive.Add(OptExprBase.Load(br, nv, sv, ov));

            var cntn = br.ReadInt32();
            for (int i = 1; i <= cntn; i++)
                Negative.Add(OptExprBase.Load(br, nv, sv, ov));
        }

        protected internal OptOMltExpr()
        {
        }

        /// <summary>
        /// Maps both lists through one transformer, so a change in either list sets the same
        /// need_copy flag; a new node gets the mapped lists only when something changed.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var mapper = new ExprMapper2(f);
            var transformer = new SubExprTransformer();
            transformer.Mapper = mapper;

            transformer.need_copy = false;

            var new_Positive = Positive.ConvertAll(transformer.MapPositive);
            var new_Negative = Negative.ConvertAll(transformer.MapNegative);

            if (transformer.need_copy)
                return new OptOMltExpr()
                {
                    Positive = new_Positive,
                    Negative = new_Negative,
                };
            else
                return this;
        }

        /// <summary>
        /// True when there is at least one divisor.
        /// </summary>
        public bool AnyNegative()
        {
            return Negative.Any();
        }

        /// <summary>
        /// Returns the list itself, so a product that flattens this node adds these same factor
        /// references.
        /// </summary>
        public IEnumerable<OptExprBase> GetPositive()
        {
            return Positive;
        }

        public IEnumerable<OptExprBase> GetNegative()
        {
            return Negative;
        }

        protected internal IOptExpr OptimizeSubExpr(IOptExpr a) => (a).Optimize();
        protected internal bool IsMultiplyExpr(OptExprBase a) => (a) is IOptMltExpr;
        /// <summary>
        /// A multiplied factor equal to the number literal 1, which Optimize drops.
        /// </summary>
        protected internal bool IsPositiveOne(OptExprBase a) => ((a) is OptNLiteralExpr && (double)(a).GetRes() == 1);
        /// <summary>
        /// Applied to divisors: a divisor equal to the number literal 1, which Optimize drops since
        /// dividing by it changes nothing.
        /// </summary>
        protected internal bool IsNegativeOne(OptExprBase a) => ((a) is OptNLiteralExpr && (double)(a).GetRes() == 1);
        protected internal bool IsStringTerm(OptExprBase a) => (a) is OptSExprBase;
        protected internal bool IsStringOperand(OptExprBase a) => (a) is OptSExprBase;
        protected internal OptNExprBase AsNumberExpr(OptExprBase a) => OptExprBase.AsDefinitelyNumExpr(a, null);
        /// <summary>
        /// True for numeric expressions and the null literal, the operands the all-numeric path
        /// accepts.
        /// </summary>
        protected internal bool IsNumberOrNull(OptExprBase a) => ((a) is OptNExprBase || (a) is OptNullLiteralExpr);
        protected internal OptNExprBase AsPositiveNumber(OptExprBase a) => OptExprBase.AsDefinitelyNumExpr(a, null);
        protected internal OptNExprBase AsNegativeNumber(OptExprBase a) => OptExprBase.AsDefinitelyNumExpr(a, null);
        protected internal bool IsLiteral(OptExprBase a) => (a) is IOptLiteralExpr;

        /// <summary>
        /// Optimizes each factor, flattens nested products and removes factors of 1, then picks a
        /// form by counting string factors. One string leads to OptSNMltExpr, and all numeric or
        /// null factors lead to OptNNMltExpr. Otherwise the node keeps this type with its number
        /// literals folded. Both new forms are optimized again before return.
        /// </summary>
        public override IOptExpr Optimize()
        {
            var res = TransformAllSubExprs(OptimizeSubExpr) as OptOMltExpr;

            OptOMltExpr e;

            // Flattening runs only if some factor in either list is itself a product.
            if (res.Positive.Concat(res.Negative).Any(IsMultiplyExpr))
            {
                e = new OptOMltExpr();

                foreach (var a in res.Positive)
                {
                    if (a is IOptMltExpr)
                    {
                        var b = (IOptMltExpr)a;
                        e.Positive.AddRange(b.GetPositive());
                        e.Negative.AddRange(b.GetNegative());
                    }
                    else
                    {
                        e.Positive.Add(a);
                    }
                }

                // A nested product among the divisors is inverted: its multiplied factors become
                // divisors and its divisors become multiplied factors, so a / (b / c) becomes a *
                // c / b.
                foreach (var a in res.Negative)
                {
                    if (a is IOptMltExpr)
                    {
                        var b = (IOptMltExpr)a;
                        e.Negative.AddRange(b.GetPositive());
                        e.Positive.AddRange(b.GetNegative());
                    }
                    else
                    {
                        e.Negative.Add(a);
                    }
                }
            }
            else
                e = res;

            // When nothing was flattened, e is res, which is this node itself if no factor changed
            // during optimization, so these removals edit this node's own lists.
            e.Positive.RemoveAll(IsPositiveOne);
            e.Negative.RemoveAll(IsNegativeOne);

            OptSNMltExpr f;
            OptNNMltExpr n;

            // A single multiplied factor with no divisors is returned alone, e.g. x * 1 becomes x.
            if (e.Positive.Count == 1 && e.Negative.Count == 0)
                return e.Positive[0];
            
            var operands = e.Positive.Concat(e.Negative);
            // Strings are counted over both lists; two or more cannot be combined and throw,
            // listing all of them.
            var string_count = operands.Count(IsStringTerm);

            if (string_count > 1)
                throw new CannotMltALotStringsException(this, operands.Where(IsStringOperand));

            // With one string, that string becomes the base and every other factor joins a numeric
            // product used as the count, e.g. 2 * "ab" * 3 becomes "ab" * (2 * 3).
            if (string_count == 1)
            {
                f = new OptSNMltExpr();
                n = new OptNNMltExpr();

                foreach (var a in e.Positive)
                {
                    if (a is OptSExprBase)
                    {
                        var b = (OptSExprBase)a;
                        f.Base = b;
                        continue;
                    }
                    n.Positive.Add(OptExprBase.AsDefinitelyNumExpr(a, null));
                }

                n.Negative.AddRange(e.Negative.Select(AsNumberExpr));

                f.Positive = n;

                return f.Optimize();
            }
            else if (operands.All(IsNumberOrNull))
            {
                // An empty operand list also passes All, so a product whose factors were all
                // removed as 1 ends here with empty lists.
                n = new OptNNMltExpr();
                n.Positive = e.Positive.ConvertAll(AsPositiveNumber);
                n.Negative = e.Negative.ConvertAll(AsNegativeNumber);

                return n.Optimize();
            }
            
            else
            {
                // Non-numeric factors remain here; literals are folded only when at least two
                // exist, since a single literal has nothing to combine with.
                var literal_count = operands.Count(IsLiteral);

                if (literal_count < 2)
                {
                    return e;
                }
                else
                {
                    // Number literals are multiplied or divided into l, and a null literal counts
                    // as 0; other factors stay in their list. E.g. x * 2 * 3 / 4 becomes x * 1.5.
                    var o = new OptOMltExpr();
                    double l = 1;

                    foreach (var a in e.Positive)
                    {
                        if ((a) is OptNLiteralExpr)
                        {
                            var b = (OptNLiteralExpr)a;
                            l *= b.res;
                        }
                        else if (a is OptNullLiteralExpr)
                            l *= 0;
                        else
                            o.Positive.Add(a);
                    }

                    foreach (var a in e.Negative)
                    {
                        if ((a) is OptNLiteralExpr)
                        {
                            var b = (OptNLiteralExpr)a;
                            l /= b.res;
                        }
                        else if (a is OptNullLiteralExpr)
                            l /= 0;
                        else
                            o.Negative.Add(a);
                    }

                    // A folded value of exactly 1 is left out, and the result stays an OptOMltExpr
                    // even when one factor remains.
                    if (l != 1)
                        o.Positive.Add(new OptNLiteralExpr(l));
                    return o;
                }
            }
        }

        /// <summary>
        /// Shrinks each list's capacity to its count, then does the same inside every factor.
        /// </summary>
        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;

            foreach (var a in Positive)
                a.ClampLists();

            foreach (var a in Negative)
                a.ClampLists();
        }

        protected internal bool IsPositivePairSame(Tuple<OptExprBase, OptExprBase> a) => (a).Item1.IsSame((a).Item2);
        protected internal bool IsNegativePairSame(Tuple<OptExprBase, OptExprBase> a) => (a).Item1.IsSame((a).Item2);

        /// <summary>
        /// Equal only to another OptOMltExpr with the same number of multiplied factors and the
        /// same number of divisors, whose paired factors are all IsSame.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            if (!(oe is OptOMltExpr b))
                return false;
            else
            {
                if (!(b.Positive.Count == Positive.Count))
                    return false;
                if (!(b.Negative.Count == Negative.Count))
                    return false;
                return PABCSystem_implementation______.PABCSystem_implementation______.ZipTuple(b.Positive, Positive).All(IsPositivePairSame) && PABCSystem_implementation______.PABCSystem_implementation______.ZipTuple(b.Negative, Negative).All(IsNegativePairSame);
            }
        }

        /// <summary>
        /// Yields every factor's steps, then a step that checks for a string result. The decisions
        /// below read is_str and is_empty, which are set only when the consumer runs the step
        /// before them.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
        {
            {
                #region Locals

                bool is_str = false;
                bool is_empty = false;
                string str = null;
                System.Numerics.BigInteger cnt = 0;
                StringBuilder sb = null;

                #endregion Locals

                foreach (var c in Positive.Concat(Negative).SelectMany(a => a.GetCalc())) yield return c;

                yield return
                () =>
                {
                    // Any string result in either list selects string repetition.
                    is_str = Positive.Concat(Negative).Any(IsStringResult);
                };

                // Without a string, one step runs the whole numeric evaluation through Calc.
                if (!is_str)
                {
                    yield return Calc;
                    yield break;
                }

                yield return
                () =>
                {
                    double count = 1;
                    str = null;

                    // The first string is the text to repeat and every other multiplied result is
                    // a count factor; a second string throws with all string results from
                    // Positive.
                    foreach (var a in Positive)
                    {
                        var k = a.GetRes();

                        if (k is string)
                        {
                            if (str == null)
                            {
                                str = k as string;
                                continue;
                            }
                            throw new CannotMltALotStringsException(this, Positive.Select(GetResultObject).Where(IsStringObject));
                        }

                        // A null multiplied result makes the whole result the empty string at
                        // once, skipping the remaining factors and the count checks.
                        if (k == null)
                        {
                            res = "";
                            is_empty = true;
                            return;
                        }

                        count *= (double)k;
                    }

                    // Divisors must be numeric: a string throws, and other results are converted
                    // by ObjToNumUnsafe.
                    foreach (var a in Negative)
                    {
                        var o = a.GetRes();

                        if (o is string)
                            throw new CannotDivStringExprException(this, null, null);

                        count /= OptExprBase.ObjToNumUnsafe(o);
                    }

                    // Same checks and rounding as OptSNMltExpr, applied to the combined count:
                    // "ab" * 6 / 4 gives 1.5, which rounds to 2 and yields "abab".
                    if (double.IsNaN(count) || double.IsInfinity(count))
                        throw new CannotConvertToIntException(this, count);

                    cnt = new System.Numerics.BigInteger(count + 0.5);

                    if (cnt < 0)
                        throw new CanNotMltNegStringException(this, cnt);

                    var len = cnt * str.Length;

                    if (len > Int32.MaxValue)
                        throw new TooBigStringException(this, len);

                    sb = new StringBuilder((int)len);
                };

                // Stops early when a null factor has already set the result.
                if (is_empty)
                    yield break;

                // An empty string yields no append steps and skips the cast of cnt.
                for (int i = 1, repeats = str.Length == 0 ? 0 : (int)cnt; i <= repeats; i++)
                    yield return
                    () =>
                    {
                        sb.Append(str);
                    };

                yield return
                () =>
                {
                    res = sb.ToString();
                };
            }
        }

        /// <summary>
        /// Writes the multiply label and the O subtype byte, then each list as an Int32 count
        /// followed by its factors.
        /// </summary>
        public override void Save(System.IO.BinaryWriter bw)
        {
            bw.Write(((byte)OptExprLabel.M));

            bw.Write(((byte)OptMTypeLabel.O));

            bw.Write(Positive.Count);
            foreach (var a in Positive)
                a.Save(bw);

            bw.Write(Negative.Count);
            foreach (var a in Negative)
                a.Save(bw);
        }

        /// <summary>
        /// Joins multiplied factors with "*" and appends each divisor after "/", writing "1" when
        /// there are no multiplied factors, e.g. "(x*y/z)" or "(1/z)".
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            sb.Append("(");

            if (Positive.Count != 0)
            {
                sb.Append(Positive[0].ToString(nvn, svn, ovn));
                for (int i = 1; i < Positive.Count; i++)
                {
                    sb.Append("*");
                    sb.Append(Positive[i].ToString(nvn, svn, ovn));
                }
            }
            else
                sb.Append("1");

            for (int i = 0; i < Negative.Count; i++)
            {
                sb.Append("/");
                sb.Append(Negative[i].ToString(nvn, svn, ovn));
            }

            sb.Append(")");
            return sb.ToString();
        }

        protected internal bool IsStringResult(OptExprBase a) => (a).GetRes() is string;
        protected internal object GetResultObject(OptExprBase a) => (a).GetRes();
        protected internal bool IsStringObject(object a) => a is string;

        /// <summary>
        /// Evaluates from the factors' current results in one call and handles both the string and
        /// the numeric case; GetCalc yields it as its single numeric step.
        /// </summary>
        internal void Calc()
        {

            if (Positive.Concat(Negative).Any(a => a.GetRes() is string))
            {
                double l = 1;
                string str = null;

                for (int i = 0; i < Positive.Count; i++)
                {
                    var k = Positive[i].GetRes();

                    if (k is string)
                    {
                        if (str == null)
                        {
                            str = k as string;
                            continue;
                        }
                        throw new CannotMltALotStringsException(this, Positive.Select(a => a.GetRes()).Where(a => a is string));
                    }

                    // As in GetCalc, a null multiplied factor gives the empty string and stops.
                    if (k == null)
                    {
                        res = "";
                        return;
                    }

                    l *= (double)k;
                }

                for (int i = 0; i < Negative.Count; i++)
                {
                    var o = Negative[i].GetRes();

                    if (o is string)
                        throw new CannotDivStringExprException(this, null, null);

                    l /= OptExprBase.ObjToNumUnsafe(o);
                }

                // The checks and rounding match the string step in GetCalc.
                if (double.IsNaN(l) || double.IsInfinity(l))
                    throw new CannotConvertToIntException(this, l);

                var cnt = new System.Numerics.BigInteger(l + 0.5);

                if (cnt < 0)
                    throw new CanNotMltNegStringException(this, cnt);

                var len = cnt * str.Length;

                if (len > Int32.MaxValue)
                    throw new TooBigStringException(this, len);

                var sb = new StringBuilder((int)len);
                for (int i = 1, repeats = str.Length == 0 ? 0 : (int)cnt; i <= repeats; i++)
                    sb.Append(str);

                res = sb.ToString();
            }
            else
            {
                // In the numeric case every non-null result is unboxed as a double, and null
                // counts as 0.
                double l = 1;

                for (int i = 0; i < Positive.Count; i++)
                {
                    var x = Positive[i].GetRes();

                    if (x == null)
                        l *= 0;
                    else
                        l *= (double)x;
                }

                for (int i = 0; i < Negative.Count; i++)
                {
                    var x = Negative[i].GetRes();

                    // A null divisor divides by 0, which gives infinity or NaN under IEEE rules
                    // rather than an exception, e.g. 6 / null gives positive infinity.
                    if (x == null)
                        l /= 0;
                    else
                        l /= (double)x;
                }

                // The result is stored in res as a boxed double.
                res = l;
            }
        }
    }

    /// <summary>
    /// Holds a sub-expression function for NumExprTransformer, as ExprMapper2 does for
    /// SubExprTransformer.
    /// </summary>
    public class NumExprMapper
    {
        public Func<IOptExpr, IOptExpr> Transform;

        public NumExprMapper(Func<IOptExpr, IOptExpr> _f)
        {
            Transform = _f;
        }

        protected internal NumExprMapper()
        {
        }
    }

    /// <summary>
    /// Maps numeric operands through the held function and sets need_copy when any result is a
    /// different reference; a result that is not an OptNExprBase becomes null through the as cast.
    /// </summary>
    public class NumExprTransformer
    {
        public NumExprMapper Mapper;

        public bool need_copy;

        public NumExprTransformer()
        {
        }

        public OptNExprBase MapNumber(OptNExprBase a)
        {
            OptNExprBase new_a;

            new_a = Mapper.Transform(a) as OptNExprBase;

            if (!(a == new_a))
                need_copy = true;
            return new_a;
        }
    }
}
