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
        public List<OptNExprBase> Positive, Negative;

        public void InitLists()
        {
            Positive = new List<OptNExprBase>();
            Negative = new List<OptNExprBase>();
        }

        public OptNNMltExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitLists();
            var q = br.ReadInt32();
            for (int i = 1; i <= q; i++) Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
            var q2 = br.ReadInt32();
            for (int i = 1; i <= q2; i++) Negative.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
        }

        protected internal OptNNMltExpr() => InitLists();

        /// <summary>
        /// Returns this same node when f changed no factor; otherwise a new node with the
        /// transformed lists.
        /// </summary>
        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var need_copy = false;
            var x_1 = Positive.ConvertAll(a => {
                var opt = f(a) as OptNExprBase;
                if (a != opt) need_copy = true;
                return opt;
                });
            var x_2 = Negative.ConvertAll(a => {
                var opt = f(a) as OptNExprBase;
                if (a != opt) need_copy = true;
                return opt;
                });
            if (need_copy)
            {
                var res = new OptNNMltExpr();
                res.Positive = x_1;
                res.Negative = x_2;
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
            var ex = TransformAllSubExprs(a => a.Optimize()) as OptNNMltExpr;
            var ex2 = new OptNNMltExpr();

            // Flattens nested products one level: a nested node's factors join this node's lists,
            // and a nested node used as a divisor swaps sides, e.g. a/(b/c) becomes a*c/b.
            if (ex.Positive.Concat(ex.Negative).Any(a=>a is IOptMltExpr))
            {
                ex2 = new OptNNMltExpr();

                foreach (var ex_1 in ex.Positive)
                {
                    var need_to_change_1 = false;
                    IOptMltExpr exm1 = null;
                    if (ex_1 is IOptMltExpr v1)
                    {
                        need_to_change_1 = true;
                        exm1 = v1;
                    }

                    if(need_to_change_1)
                    {
                        ex2.Positive.AddRange(exm1.GetPositive().Select(a => OptExprBase.AsDefinitelyNumExpr(a, null).Optimize() as OptNExprBase));
                        ex2.Negative.AddRange(exm1.GetNegative().Select(a => OptExprBase.AsDefinitelyNumExpr(a, null).Optimize() as OptNExprBase));
                        continue;
                    }

                    ex2.Positive.Add(ex_1);
                }

                foreach (var ex_2 in ex.Negative)
                {
                    var need_to_change_2 = false;
                    IOptMltExpr exm2 = null;
                    if (ex_2 is IOptMltExpr v2)
                    {
                        need_to_change_2 = true;
                        exm2 = v2;
                    }

                    if(need_to_change_2)
                    {
                        ex2.Negative.AddRange(exm2.GetPositive().Select(a => OptExprBase.AsDefinitelyNumExpr(a, null).Optimize() as OptNExprBase));
                        ex2.Positive.AddRange(exm2.GetNegative().Select(a => OptExprBase.AsDefinitelyNumExpr(a, null).Optimize() as OptNExprBase));
                        continue;
                    }

                    ex2.Negative.Add(ex_2);
                }
            }
            else ex2 = ex;

            // Literal 1 factors and divisors do not change the value, so they are removed before
            // counting.
            ex2.Positive.RemoveAll(a=>a is IOptLiteralExpr && a.res == 1);
            ex2.Negative.RemoveAll(a=>a is IOptLiteralExpr && a.res == 1);

            // A lone factor with no divisor stands for itself.
            if (ex2.Positive.Count == 1 && ex2.Negative.Count == 0)
            {
                res = ex2.Positive[0];
            }
            else
            {
                int nlp = ex2.Positive.Count(a => a is IOptLiteralExpr);
                int nln = ex2.Negative.Count(a => a is IOptLiteralExpr);
                // All remaining items are literals, so the product folds into one literal; with
                // both lists empty this yields 1, e.g. 2*3/4 gives 1.5.
                if (nlp == ex2.Positive.Count && nln == ex2.Negative.Count)
                {
                    var res1 = new OptNLiteralExpr(1);
                    foreach(var ex_3 in ex2.Positive) res1.res *= ex_3.res;
                    foreach(var ex_4 in ex2.Negative) res1.res /= ex_4.res;
                    res = res1;
                }
                else if (nlp < 2 && nln == 0) res = ex2;
                else
                {
                    // Literals fold into one constant r appended as the last factor, while other
                    // items keep their order, e.g. 2*x*3/4 gives x*1.5; r equal to 1 is left out.
                    var res1 = new OptNNMltExpr();
                    var r = 1.0;
                    foreach (var ex_3 in ex2.Positive)
                    {
                        if (ex_3 is IOptLiteralExpr)
                        {
                            r *= ex_3.res;
                        }
                        else
                            res1.Positive.Add(ex_3);
                    }

                    foreach (var ex_4 in ex2.Negative)
                    {
                        if (ex_4 is IOptLiteralExpr)
                        {
                            r /= ex_4.res;
                        }
                        else
                            res1.Negative.Add(ex_4);
                    }

                    if (r != 1) res1.Positive.Add(new OptNLiteralExpr(r));
                    res = res1;
                }
            }

            return res;
        }

        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var a in Positive) a.ClampLists();
            foreach (var a in Negative) a.ClampLists();
        }

        /// <summary>
        /// A product is numeric only, so a caller that does not allow a number here gets a type
        /// conflict, and every sub-expression is then required to be numeric.
        /// </summary>
        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S)
        {
            if(!CB_N) throw new ConflictingExprTypesException(null,null);
            ExecuteOnEverySubExpr(a=>a.DeduseVarsTypes(anvn,asvn,aovn,gnvn,gsvn,govn,lnvn,lsvn,lovn,true,false));
        }

        public override bool IsSame(IOptExpr oe)
        {
            var same = false;
            var ieoe = oe as OptNNMltExpr;
            if (ieoe != null && ieoe.Positive.Count == Positive.Count && ieoe.Negative.Count == Negative.Count)
                same = ieoe.Positive.ZipTuple(Positive).All(a => a.Item1.IsSame(a.Item2)) && ieoe.Negative.ZipTuple(Negative).All(a => a.Item1.IsSame(a.Item2));
            return same;
        }

        public override IEnumerable<Action> GetCalc()
        {
            foreach (var a in Positive.Concat(Negative)) foreach (var c in a.GetCalc()) yield return c;
            yield return Calc;
        }

        public override void Save(BinaryWriter bw)
        {
            // Tag bytes for this node kind, followed by the factor and divisor lists in the order
            // the reading constructor reads them.
            bw.Write((byte)OptExprLabel.M);
            bw.Write((byte)1);
            bw.Write(Positive.Count);
            foreach (var res in Positive) res.Save(bw);
            bw.Write(Negative.Count);
            foreach (var res in Negative) res.Save(bw);
        }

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
            res = 1;
            for (int i = 0; i <= Positive.Count - 1; i++) res *= Positive[i].res;
            for (int i = 0; i <= Negative.Count - 1; i++) res /= Negative[i].res;
        }
    }
}
