using System;
using System.Collections.Generic;
using System.Linq;
using ExprParser;

namespace ExprParser_implementation______
{
    public enum ArithOp { none, plus, minus, mlt, divide, pow }

    public static class ExprParser_implementation______
    {
        /// <summary>
        /// Returns the 1-based position of the next c at or after i. Unless c is a quote, quoted
        /// text and (...) or [...] groups on the way are skipped whole, so the closer found is the
        /// matching one.
        /// </summary>
        public static int FindNext(string text, int i, char c)
        {
            while (i <= text.Length)
            {
                var ch = text[i - 1];
                if (ch == c)
                    return i;
                if (c != '"')
                    i = SkipGroup(text, i);
                i += 1;
            }
            throw new ReadingOutOfRangeException(text, i);
        }

        /// <summary>
        /// If a quote or an opening bracket stands at the 1-based position i, the position of its
        /// closer; else i.
        /// </summary>
        internal static int SkipGroup(string text, int i)
        {
            switch (text[i - 1])
            {
                case '"':
                    return FindNext(text, i + 1, '"');
                case '(':
                    return FindNext(text, i + 1, ')');
                case '[':
                    return FindNext(text, i + 1, ']');
                default:
                    return i;
            }
        }

        /// <summary>
        /// Splits text at sep outside quotes and brackets into at most count parts (-1: no limit);
        /// the last part keeps the rest of the text.
        /// </summary>
        public static string[] SmartSplit(string text, string sep, int count)
        {
            var res = new List<string>();
            var matcher = new SequenceMatcher();
            matcher.self_copy = text;
            matcher.Window = new MatchWindow();
            matcher.Window.Pattern = new TextValue(sep);
            int start = 1;
            int i = 1;
            while (i <= text.Length)
            {
                matcher.Window.Offset = i;
                if (res.Count + 1 != count && i + sep.Length - 1 <= text.Length && Enumerable.Range(1, sep.Length).All(matcher.MatchesAt))
                {
                    res.Add(text.Substring(start - 1, i - start));
                    i += sep.Length;
                    start = i;
                    continue;
                }
                i = SkipGroup(text, i) + 1;
            }
            res.Add(text.Substring(start - 1));
            return res.ToArray();
        }

        /// <summary>
        /// Reads one operand text[c.Index1..c.Index2]: a number, a "string", a bracketed
        /// expression, a call name(a,b) or a variable, which may end in [a..b].
        /// </summary>
        public static Expr GetSimpleExpr(string text, ExprCoord c)
        {
            if (c.Index1 > c.Index2)
                throw new EmptyExprException(text, c.Index1);
            var ch = text[c.Index1 - 1];
            var s = text.Substring(c.Index1 - 1, c.Index2 - c.Index1 + 1);
            int close;
            if (char.IsDigit(ch))
            {
                double val;
                if (!double.TryParse(s, System.Globalization.NumberStyles.Float, Expr.nfi, out val))
                {
                    var j = c.Index1;
                    while (j < c.Index2 && (char.IsDigit(text[j - 1]) || text[j - 1] == '.'))
                        j += 1;
                    throw new InvalidCharException(text, j);
                }
                return new NLiteralExpr(val);
            }
            if (ch == '"')
            {
                close = FindNext(text, c.Index1 + 1, '"');
                if (close != c.Index2)
                    throw new InvalidCharException(text, close + 1);
                return new SLiteralExpr(s.Substring(1, s.Length - 2));
            }
            if (ch == '(')
            {
                close = FindNext(text, c.Index1 + 1, ')');
                if (close != c.Index2)
                    throw new InvalidCharException(text, close + 1);
                return Expr.FromString(text, c.Index1 + 1, c.Index2 - 1);
            }
            if (!(char.IsLetter(ch) || ch == '_'))
                throw new InvalidCharException(text, c.Index1);
            var i = c.Index1;
            while (i <= c.Index2 && (char.IsLetterOrDigit(text[i - 1]) || text[i - 1] == '_'))
                i += 1;
            if (i > c.Index2 || text[i - 1] == '[')
                return new VarExpr(s);
            if (text[i - 1] != '(')
                throw new InvalidCharException(text, i);
            close = FindNext(text, i + 1, ')');
            if (close != c.Index2)
                throw new InvalidCharException(text, close + 1);
            return new FuncExpr(text.Substring(c.Index1 - 1, i - c.Index1), SmartSplit(text.Substring(i, close - i - 1), ",", -1));
        }

        /// <summary>
        /// Builds the tree from the operands in order, each with the operator before it: ^ binds
        /// tighter than * and /, which bind tighter than + and -. A leading minus negates the
        /// first term.
        /// </summary>
        public static Expr ParseOrderedOps(string text, List<ExprCoord> cl)
        {
            var ops = cl.ConvertAll(new ExprSource(text).ParseSimpleExpr);
            var plus = new PlusExpr();
            int i = 0;
            while (i < ops.Count)
            {
                var term_op = ops[i].Item1;
                var mlt = new MltExpr();
                do
                {
                    var factor_op = ops[i].Item1;
                    var pow = new PowExpr();
                    do
                    {
                        pow.Positive.Add(ops[i].Item2);
                        i += 1;
                    }
                    while (i < ops.Count && ops[i].Item1 == ArithOp.pow);
                    var factor = pow.Positive.Count == 1 ? pow.Positive[0] : pow;
                    if (factor_op == ArithOp.divide)
                        mlt.Negative.Add(factor);
                    else
                        mlt.Positive.Add(factor);
                }
                while (i < ops.Count && (ops[i].Item1 == ArithOp.mlt || ops[i].Item1 == ArithOp.divide));
                var term = mlt.Positive.Count == 1 && mlt.Negative.Count == 0 ? mlt.Positive[0] : mlt;
                if (term_op == ArithOp.minus)
                    plus.Negative.Add(term);
                else
                    plus.Positive.Add(term);
            }
            if (plus.Positive.Count == 1 && plus.Negative.Count == 0)
                return plus.Positive[0];
            return plus;
        }

        /// <summary>
        /// Reads a function node saved with the NFunc tag; subtype is its OptNFunc byte.
        /// </summary>
        public static IOptFuncExpr LoadFunc(System.IO.BinaryReader br, byte subtype, double[] nv, string[] sv, object[] ov)
        {
            switch ((OptNFunc)subtype)
            {
                case OptNFunc.Length:
                    return new OptFunc_Length(br, nv, sv, ov);
                case OptNFunc.Num:
                    return new OptFunc_Num(br, nv, sv, ov);
                case OptNFunc.KeyCode:
                    return new OptFunc_KeyCode(br, nv, sv, ov);
                case OptNFunc.DeflyNum:
                    return new OptFunc_DeflyNum(br, nv, sv, ov);
                case OptNFunc.Str:
                    return new OptFunc_Str(br, nv, sv, ov);
                case OptNFunc.CutStr:
                    return new OptFunc_CutStr(br, nv, sv, ov);
                default:
                    throw new InvalidFuncTException(subtype);
            }
        }
    }
}
