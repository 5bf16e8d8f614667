/*
 * Represents addition and subtraction over operands that are not known to be numbers or strings,
 * kept as added and subtracted terms. Optimize optimizes every child, then, by the children's
 * types, turns the node into a string concatenation or a numeric sum, or leaves it untyped. An
 * untyped node is resolved by Calc, which inspects the actual child results at run time and either
 * concatenates or sums them. GetCalc emits all child steps before that Calc.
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
    public sealed class OptOPlusExpr : OptOExprBase, IOptPlusExpr
    {
        /// <summary>
        /// Positive holds added terms and Negative subtracted ones; items may be of any expression
        /// type.
        /// </summary>
        public List<OptExprBase> Positive, Negative;

        public void InitLists()
        {
            Positive = new List<OptExprBase>();
            Negative = new List<OptExprBase>();
        }


        /// <summary>
        /// Reads positive count and terms, then negative count and terms, without any type cast on
        /// the loaded items.
        /// </summary>
        public OptOPlusExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitLists();
            var positive_count = br.ReadInt32();
            for (int i = 1; i <= positive_count; i++) Positive.Add(OptExprBase.Load(br, nv, sv, ov));
            var negative_count = br.ReadInt32();
            for (int i = 1; i <= negative_count; i++) Negative.Add(OptExprBase.Load(br, nv, sv, ov));
        }

        protected internal OptOPlusExpr() => InitLists();

        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            var need_copy = false;
            var new_Positive = Positive.ConvertAll(a => {
                var opt = f(a) as OptExprBase;
                if (a != opt) need_copy = true;
                return opt;
                });
            var new_Negative = Negative.ConvertAll(a => {
                var opt = f(a) as OptExprBase;
                if (a != opt) need_copy = true;
                return opt;
                });
            if (need_copy)
            {
                var res = new OptOPlusExpr();
                res.Positive = new_Positive;
                res.Negative = new_Negative;
                return res;
            }
            else
                return this;
        }

        /// <summary>
        /// Получает позитивные слагаемые
        /// </summary>
        public IEnumerable<OptExprBase> GetPositive()
        {
            // Returns the list itself, not a copy.
            return Positive;
        }

        /// <summary>
        /// Получает негативные слагаемые
        /// </summary>
        public IEnumerable<OptExprBase> GetNegative()
        {
            return Negative;
        }

        public override IOptExpr Optimize()
        {
            var ex = TransformAllSubExprs(a => a.Optimize()) as OptOPlusExpr;
            // Subtracting a string is never allowed, so a string-typed subtracted term fails at
            // optimize time.
            if (ex.Negative.Any(a => a is OptSExprBase)) throw new CannotSubStringExprException(null, null);
            // Null literals are dropped only from the added terms.
            ex.Positive.RemoveAll(a => a is OptNullLiteralExpr);
            if (ex.Positive.Count == 1 && ex.Negative.Count == 0)
            {
                return ex.Positive[0];
            }
            else
            {   
                // One string-typed added term makes the whole sum a concatenation, which then
                // allows no subtracted terms; every term goes through AsStrExpr and the new node
                // is optimized in turn.
                if(ex.Positive.Any(a=>a is OptSExprBase))
                {
                    if(ex.Negative.Any()) throw new CannotSubStringExprException(null, null);
                    var plusstrrexpr = new OptSSPlusExpr();
                    plusstrrexpr.Positive = ex.Positive.ConvertAll(a=>OptExprBase.AsStrExpr(a));

                    return plusstrrexpr.Optimize();
                }
                else if(ex.Positive.Concat(ex.Negative).All(a=>a is OptNExprBase || a is OptNullLiteralExpr))
                {
                    // When every term is numeric or a null literal, the node becomes a numeric sum
                    // via AsDefinitelyNumExpr; otherwise it stays untyped for Calc.
                    var plusnnrexpr = new OptNNPlusExpr();
                    plusnnrexpr.Positive = ex.Positive.ConvertAll(a=>OptExprBase.AsDefinitelyNumExpr(a, null));
                    plusnnrexpr.Negative = ex.Negative.ConvertAll(a=>OptExprBase.AsDefinitelyNumExpr(a, null));

                    return plusnnrexpr.Optimize();
                }
                else return ex;
            }
        }

        public override void ClampLists()
        {
            Positive.Capacity = Positive.Count;
            Negative.Capacity = Negative.Count;
            foreach (var a in Positive) a.ClampLists();
            foreach (var a in Negative) a.ClampLists();
        }

        public override bool IsSame(IOptExpr oe)
        {
            var same = false;
            var other = oe as OptOPlusExpr;
            if (other != null && other.Positive.Count == Positive.Count && other.Negative.Count == Negative.Count)
                same = other.Positive.ZipTuple(Positive).All(a => a.Item1.IsSame(a.Item2)) && other.Negative.ZipTuple(Negative).All(a => a.Item1.IsSame(a.Item2));
            return same;
        }

        public override IEnumerable<Action> GetCalc()
        {
            foreach (var a in Positive.Concat(Negative)) foreach (var c in a.GetCalc()) yield return c;
            yield return Calc;
        }

        public override void Save(BinaryWriter bw)
        {
            // Stored under the BinAriphm base type with subtype byte 4, followed by the layout the
            // stream constructor reads.
            bw.Write((byte)OptExprBase.EBaseType.BinAriphm);
            bw.Write((byte)4);
            bw.Write(Positive.Count);
            foreach (var ex in Positive) ex.Save(bw);
            bw.Write(Negative.Count);
            foreach (var ex in Negative) ex.Save(bw);
        }

        /// <summary>
        /// No placeholder is written for missing added terms, so Negative [c] alone prints (-c).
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
                    b.Append("+");
                    b.Append(Positive[i].ToString(nvn, svn, ovn));
                }
            }
            for (int i = 0; i <= Negative.Count - 1; i++)
            {
                b.Append("-");
                b.Append(Negative[i].ToString(nvn, svn, ovn));
            }
            b.Append(")");
            return b.ToString();
        }

        internal void Calc()
        {
            // Decided on actual results: if any term produced a string the node concatenates,
            // otherwise it sums.
            if(Positive.Concat(Negative).Any(a=>a.GetRes() is string))
            {
                // A string result with anything to subtract is an error at run time too, carrying
                // this node and the subtracted terms.
                if(Negative.Any()) throw new CannotSubStringExprException(this,Negative);
                var bld = new StringBuilder();
                for (int i = 0; i <= Positive.Count - 1; i++)
                {
                    bld.Append(ObjToStr(Positive[i].GetRes()));
                }
                
                res = bld.ToString();
            }
            else
            {
                // Adds each positive result and subtracts each negative one, so terms 5 and 2 with
                // 3 subtracted give 4.
                double resd = 0;
                foreach(var ex in Positive)
                {
                    resd += ObjToNumUnsafe(ex.GetRes());
                }
                foreach(var ex in Negative)
                {
                    resd -= ObjToNumUnsafe(ex.GetRes());
                }
                res = resd;
            }
        }
    }
}
