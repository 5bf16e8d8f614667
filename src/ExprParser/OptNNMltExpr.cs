/*
 * Represents a numeric product as two ordered lists: factors that are multiplied and divisors that
 * are divided. Nodes are built either from a binary stream or by the optimizer. Optimize first
 * optimizes every child through TransformAllSubExprs, then flattens nested products, drops literal
 * ones and folds literal operands into one constant. GetCalc emits every child's step before this
 * node's Calc, so Calc can read their stored results. Save writes the counts and children in the
 * order the stream constructor reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using static PABCSystem.PABCSystem;
using PABCExtension;

namespace ExprParser
{
    // --- OptNNMltExpr ---
    public sealed class OptNNMltExpr : OptNExprBase, IOptMltExpr
    {
        /// <summary>
        /// The value is the product of Positive divided by each Negative item in turn, so (a*b)/c
        /// has Positive [a, b] and Negative [c].
        /// </summary>
        public List<OptNExprBase> Positive, Negative;

        public void InitLists()
        {
            Positive = new List<OptNExprBase>();
            Negative = new List<OptNExprBase>();
        }

        /// <summary>
        /// Reads the factor count and that many sub-expressions, then the divisor count and its
        /// sub-expressions; every loaded item must be numeric or the cast throws.
        /// </summary>
        public OptNNMltExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitLists();
            var positive_count = br.ReadInt32();
            for (int i = 1; i <= positive_count; i++) Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
            var negative_count = br.ReadInt32();
            for (int i = 1; i <= negative_count; i++) Negative.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
        }

        protected internal OptNNMltExpr() => InitLists();

        /// <summary>
        /// Allocates a new node only when f returns a different reference for some child, otherwise
        /// returns this, so callers can tell by reference whether anything was rewritten.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var need_copy = false;
            var new_Positive = Positive.ConvertAll(a => {
                var opt = f(a) as OptNExprBase;
                if (a != opt) need_copy = true;
                return opt;
                });
            var new_Negative = Negative.ConvertAll(a => {
                var opt = f(a) as OptNExprBase;
                if (a != opt) need_copy = true;
                return opt;
                });
            if (need_copy)
            {
                var res = new OptNNMltExpr();
                res.Positive = new_Positive;
                res.Negative = new_Negative;
                return res;
            }
            else
                return this;
        }

        /// <summary>
        /// Существует ли делитель
        /// </summary>
        public bool AnyNegative()
        {
            return Negative.Any();
        }

        /// <summary>
        /// Получает положительные множители
        /// </summary>
        public IEnumerable<OptExprBase> GetPositive()
        {
            return Positive.Select(a => a as OptExprBase);
        }

        /// <summary>
        /// Получает отрицательные множители
        /// </summary>
        public IEnumerable<OptExprBase> GetNegative()
        {
            return Negative.Select(a => a as OptExprBase);
        }

        public override IOptExpr Optimize()
        {
            IOptExpr res;
            // When no child changed, ex is this node itself, and with no nested product ex2 is ex
            // too, so the removals below then edit this node's own lists.
            var ex = TransformAllSubExprs(a => a.Optimize()) as OptNNMltExpr;
            var ex2 = new OptNNMltExpr();

            if (ex.Positive.Concat(ex.Negative).Any(a=>a is IOptMltExpr))
            {
                ex2 = new OptNNMltExpr();

                foreach (var factor in ex.Positive)
                {
                    var need_to_change_1 = false;
                    IOptMltExpr nested = null;
                    if (factor is IOptMltExpr mlt)
                    {
                        need_to_change_1 = true;
                        nested = mlt;
                    }

                    if(need_to_change_1)
                    {
                        // A nested product among the factors keeps its sides: for a*(b/c), b
                        // becomes a factor and c a divisor, each re-optimized as a number.
                        ex2.Positive.AddRange(nested.GetPositive().Select(a => OptExprBase.AsDefinitelyNumExpr(a, null).Optimize() as OptNExprBase));
                        ex2.Negative.AddRange(nested.GetNegative().Select(a => OptExprBase.AsDefinitelyNumExpr(a, null).Optimize() as OptNExprBase));
                        continue;
                    }

                    ex2.Positive.Add(factor);
                }

                foreach (var divisor in ex.Negative)
                {
                    var need_to_change_2 = false;
                    IOptMltExpr nested = null;
                    if (divisor is IOptMltExpr mlt)
                    {
                        need_to_change_2 = true;
                        nested = mlt;
                    }

                    if(need_to_change_2)
                    {
                        // A nested product among the divisors swaps sides, since dividing by b/c
                        // multiplies by c: a/(b/c) gives Positive [a, c] and Negative [b].
                        ex2.Negative.AddRange(nested.GetPositive().Select(a => OptExprBase.AsDefinitelyNumExpr(a, null).Optimize() as OptNExprBase));
                        ex2.Positive.AddRange(nested.GetNegative().Select(a => OptExprBase.AsDefinitelyNumExpr(a, null).Optimize() as OptNExprBase));
                        continue;
                    }

                    ex2.Negative.Add(divisor);
                }
            }
            else ex2 = ex;

            // Literal ones change neither product nor quotient, so both sides drop them; this can
            // leave both lists empty.
            ex2.Positive.RemoveAll(a=>a is IOptLiteralExpr && a.res == 1);
            ex2.Negative.RemoveAll(a=>a is IOptLiteralExpr && a.res == 1);

            // A single remaining factor with no divisors is the whole value, so it replaces the
            // node.
            if (ex2.Positive.Count == 1 && ex2.Negative.Count == 0)
            {
                res = ex2.Positive[0];
            }
            else
            {
                // Counts literals per side. A product with at most one literal factor and no
                // divisors has nothing to fold and is returned as it is.
                int nlp = ex2.Positive.Count(a => a is IOptLiteralExpr);
                int nln = ex2.Negative.Count(a => a is IOptLiteralExpr);
                // With only literals the expression folds to one constant: Positive [2, 3] and
                // Negative [4] give 1*2*3/4 = 1.5, and two empty lists give 1.
                if (nlp == ex2.Positive.Count && nln == ex2.Negative.Count)
                {
                    var res1 = new OptNLiteralExpr(1);
                    foreach(var factor in ex2.Positive) res1.res *= factor.res;
                    foreach(var divisor in ex2.Negative) res1.res /= divisor.res;
                    res = res1;
                }
                else if (nlp < 2 && nln == 0) res = ex2;
                else
                {
                    // Literal factors and divisors collapse into r while the other operands keep
                    // their order, so x*2/4 gives r = 0.5 and the node x*0.5.
                    var res1 = new OptNNMltExpr();
                    var r = 1.0;
                    foreach (var factor in ex2.Positive)
                    {
                        if (factor is IOptLiteralExpr)
                        {
                            r *= factor.res;
                        }
                        else
                            res1.Positive.Add(factor);
                    }

                    foreach (var divisor in ex2.Negative)
                    {
                        if (divisor is IOptLiteralExpr)
                        {
                            r /= divisor.res;
                        }
                        else
                            res1.Negative.Add(divisor);
                    }

                    // A combined constant of exactly 1 is left out, so x*2/2 yields a product
                    // holding only x.
                    if (r != 1) res1.Positive.Add(new OptNLiteralExpr(r));
                    res = res1;
                }
            }

            return res;
        }

        /// <summary>
        /// Trims each list's capacity to its count and recurses into every child.
        /// </summary>
        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var a in Positive) a.ClampLists();
            foreach (var a in Negative) a.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            // A product can only be numeric, so a context that disallows numbers (CB_N false) is a
            // type conflict; each child is then deduced as number-only.
            if(!CB_N) throw new ConflictingExprTypesException(null,null);
            ExecuteOnEverySubExpr(a=>a.DeduseVarsTypes(anvn,asvn,aovn,gnvn,gsvn,govn,lnvn,lsvn,lovn,true,false));
        }

        /// <summary>
        /// Compares structurally, in order, so a*b and b*a do not count as the same.
        /// </summary>
        public override bool IsSame(IOptExpr oe)
        {
            var same = false;
            var other = oe as OptNNMltExpr;
            if (other != null && other.Positive.Count == Positive.Count && other.Negative.Count == Negative.Count)
                same = other.Positive.ZipTuple(Positive).All(a => a.Item1.IsSame(a.Item2)) && other.Negative.ZipTuple(Negative).All(a => a.Item1.IsSame(a.Item2));
            return same;
        }

        /// <summary>
        /// Runs in post-order: factors' steps, then divisors' steps, then this node's Calc.
        /// </summary>
        public override IEnumerable<Action> GetCalc()
        {
            foreach (var a in Positive.Concat(Negative)) foreach (var c in a.GetCalc()) yield return c;
            yield return Calc;
        }

        public override void Save(BinaryWriter bw)
        {
            // The label byte and the 1 come before the counts; the stream constructor does not
            // read them and starts at the factor count.
            bw.Write((byte)OptExprLabel.M);
            bw.Write((byte)1);
            bw.Write(Positive.Count);
            foreach (var res in Positive) res.Save(bw);
            bw.Write(Negative.Count);
            foreach (var res in Negative) res.Save(bw);
        }

        /// <summary>
        /// With no factors a 1 is printed first, so Negative [c] alone prints (1/c).
        /// </summary>
        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var b = new StringBuilder();
            b.Append("(");
            if (Positive.Count != 0)
            {
                b.Append(Positive[0].ToString(nvn, svn, ovn));
                for (int i = 1; i <= Positive.Count - 1; i++)
                {
                    b.Append("*");
                    b.Append(Positive[i].ToString(nvn, svn, ovn));
                }
            }
            else b.Append("1");
            for (int i = 0; i <= Negative.Count - 1; i++)
            {
                b.Append("/");
                b.Append(Negative[i].ToString(nvn, svn, ovn));
            }
            b.Append(")");
            return b.ToString();
        }

        /// <summary>
        /// Reads each item's stored res, so items must already be computed; GetCalc yields their
        /// steps before this node's own step. Division by a zero result gives infinity or NaN
        /// under double arithmetic rather than an exception.
        /// </summary>
        internal void Calc()
        {
            // Starting from 1 makes an empty node evaluate to 1, matching the folding in Optimize.
            res = 1;
            for (int i = 0; i <= Positive.Count - 1; i++) res *= Positive[i].res;
            for (int i = 0; i <= Negative.Count - 1; i++) res /= Negative[i].res;
        }
    }
}
