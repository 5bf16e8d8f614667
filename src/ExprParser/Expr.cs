using System;
using System.Collections.Generic;
using System.Linq;
using PABCSystem;
using PABCSystem_implementation______;
using PABCExtension;
using ExprParser_implementation______;
using Parser = ExprParser_implementation______.ExprParser_implementation______;

namespace ExprParser
{
	public class UnknownFunctionNameException : ExprCompilingException { public UnknownFunctionNameException(object Sender, string name) : base(Sender, string.Format("unknown function \"{0}\"", name), new KeyValuePair<string,object>("name", name)) { } }
	public class InvalidFuncParamCountException : ExprCompilingException { public InvalidFuncParamCountException(object Sender, string name, int expected, int got) : base(Sender, string.Format("function \"{0}\" takes {1} parameter(s), but {2} given", name, expected, got), new KeyValuePair<string,object>("name", name)) { } }
	public class InvalidFuncParamTypesException : ExprCompilingException { public InvalidFuncParamTypesException(object Sender, string name, int index, Type expected, Type got) : base(Sender, string.Format("parameter {0} of function \"{1}\" must be {2}, not {3}", index + 1, name, expected == null ? "null" : expected.Name, got == null ? "null" : got.Name), new KeyValuePair<string,object>("name", name)) { } }
	
	public class CannotSubStringExprException : ExprCompilingException { public CannotSubStringExprException(object Sender, object subtrahends) : base(Sender, "a string cannot be subtracted", new KeyValuePair<string,object>("subtrahends", subtrahends)) { } }
	public class CannotDivStringExprException : ExprCompilingException { public CannotDivStringExprException(object Sender, object dividend, object divisor) : base(Sender, "a string cannot be divided or be a divisor", new KeyValuePair<string,object>("dividend", dividend), new KeyValuePair<string,object>("divisor", divisor)) { } }
	public class CannotMltALotStringsException : ExprCompilingException { public CannotMltALotStringsException(object Sender, IEnumerable<object> strings) : base(Sender, "a string can only be multiplied by numbers, not by another string", new KeyValuePair<string,object>("strings", strings)) { } }
	public class CannotPowStringException : ExprCompilingException { public CannotPowStringException(object Sender) : base(Sender, "a string cannot be used in a power") { } }
	public class TooBigStringException : ExprCompilingException { public TooBigStringException(object Sender, System.Numerics.BigInteger len) : base(Sender, string.Format("the resulting string is too long ({0} characters)", len), new KeyValuePair<string,object>("len", len)) { } }
	
	public class CanNotMltNegStringException : ExprCompilingException { public CanNotMltNegStringException(object Sender, System.Numerics.BigInteger count) : base(Sender, string.Format("a string cannot be repeated a negative number of times ({0})", count), new KeyValuePair<string,object>("count", count)) { } }
	
	public class ExpectedNumValueException : ExprCompilingException { public ExpectedNumValueException(object val) : base(val, string.Format("expected a number, got \"{0}\"", val), new KeyValuePair<string,object>("val", val)) { } }
	public class CannotConvertToIntException : ExprCompilingException { public CannotConvertToIntException(object Sender, object n) : base(Sender, string.Format("{0} cannot be converted to an integer", n), new KeyValuePair<string,object>("n", n)) { } }
	
	public class CutOutOfRangeException : ExprCompilingException { public CutOutOfRangeException(object Sender, string s, System.Numerics.BigInteger i1, System.Numerics.BigInteger i2) : base(Sender, string.Format("cut {0}..{1} is out of range of \"{2}\" (length {3})", i1, i2, s, s.Length), new KeyValuePair<string,object>("s", s)) { } }
	
	/// <summary>
	//Базовый класс ошибки загрузки программы
	/// </summary>
	public abstract class LoadException : InnerException
	{
		public LoadException(string text, params KeyValuePair<string,object>[] d) : base(null,string.Format("LoadException: {0}", text),d) { }
	}
	
	//Если встречена неизвестная комбинация типа и подтипа
	public class InvalidExprTException : LoadException { public InvalidExprTException(byte type, byte subtype) : base(string.Format("Unknown expression type {0}/{1}", type, subtype)) { } }
	public class InvalidFuncTException : LoadException { public InvalidFuncTException(byte t) : base(string.Format("Unknown function type {0}", t)) { } }
	
	public abstract class Expr
	{
		public static System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
		
		/// <summary>
		/// Indices are 1-based and inclusive: the whole text is FromString(text, 1, text.Length),
		/// so each character is read as text[i - 1]. An empty range (i1 &gt; i2) throws.
		/// </summary>
		public static Expr FromString(string text, int i1, int i2)
		{
			List<ExprCoord> cl = new List<ExprCoord>(); // Здесь хранятся кусочки выражения text[c1 <= i <= c2]. c1 - последнее значение _i1, найденое при появлении знака операции
			int _i1 = i1;
			
			if (_i1 > i2)
				throw new EmptyExprException(text, _i1);
			
			var curr = new ExprCoord();
			// A leading sign is unary. It is folded into the first piece's Op instead of splitting
			// an empty operand off before it.
			switch (text[_i1 - 1])
			{
				case '+':
					curr.Op = ArithOp.none; // unary + while simple expr
					_i1 += 1;
					curr.Index1 = _i1;
					break;
				case '-':
					curr.Op = ArithOp.minus; // unary - while simple expr
					_i1 += 1;
					curr.Index1 = _i1;
					break;
				case '"':
					curr.Op = ArithOp.none;
					curr.Index1 = _i1;
					// A leading string literal is skipped whole, so a '+' or '-' inside the quotes
					// is not read as an operator.
					_i1 = Parser.FindNext(text, _i1 + 1, '"') + 1;
					break;
				default:
					if (PABCSystem_implementation______.PABCSystem_implementation______.IsDigit(text[_i1 - 1]) | PABCSystem_implementation______.PABCSystem_implementation______.IsLetter(text[_i1 - 1]) | text[_i1 - 1] == '_' | text[_i1 - 1] == '(' | text[_i1 - 1] == ')')
					{
						curr.Op = ArithOp.none; // while simple expr
						curr.Index1 = _i1;
					}
					else
						throw new InvalidCharException(text, _i1);
					break;
			}
			
			// Closes the current piece just before the operator at _i1 and opens a new one just
			// after it. For "a+b" with i1=1, piece one is [1..1] and piece two starts at 3 with Op
			// plus.
			var saveOp = new Action<ArithOp>(a => {
				curr.Index2 = _i1 - 1;
				cl.Add(curr);
				curr = new ExprCoord();
				curr.Op = a;
				_i1 += 1;
				curr.Index1 = _i1;
			}
			);
			
			while (true)
			{
				if (_i1 == i2 + 1)
					break;
				// A skip past a closing bracket or quote can overshoot i2 when the closer lies
				// outside the range.
				if (_i1 > i2 + 1)
					throw new ReadingOutOfRangeException(text, _i1);
				
				switch (text[_i1 - 1])
				{
					// Bracketed, quoted and indexed spans are jumped over in one step, so only
					// top-level operators split the text. Nested parts are parsed later by the
					// pieces themselves.
					case '(':
						_i1 = Parser.FindNext(text, _i1 + 1, ')') + 1;
						break;
					case '"':
						_i1 = Parser.FindNext(text, _i1 + 1, '"') + 1;
						break;
					case '[':
						_i1 = Parser.FindNext(text, _i1 + 1, ']') + 1;
						break;
					case '+':
						saveOp(ArithOp.plus);
						break;
					case '-':
						saveOp(ArithOp.minus);
						break;
					case '*':
						saveOp(ArithOp.mlt);
						break;
					case '/':
						saveOp(ArithOp.divide);
						break;
					case '^':
						saveOp(ArithOp.pow);
						break;
					default:
						_i1 += 1;
						break;
				}
			}
			
			curr.Index2 = i2;
			cl.Add(curr);
			// With several pieces, operator precedence is resolved from the ordered list. A single
			// piece is a simple expression, or a negated one wrapped in PlusExpr with only a
			// Negative term.
			if (cl.Count > 1)
				return Parser.ParseOrderedOps(text, cl);
			else
				if (cl[0].Op == ArithOp.minus)
				{
					var ret = new PlusExpr();
					ret.Negative.Add(Parser.GetSimpleExpr(text, cl[0]));
					return ret;
				}
				else
					return Parser.GetSimpleExpr(text, cl[0]);
		}
		
		public static Expr FromString(string text)
		{
			return FromString(text, 1, text.Length);
		}
		
		public Expr() { }
	}
	
	// Простые выражения
	public sealed class NLiteralExpr : Expr
	{
		internal double val;
		
		internal NLiteralExpr(double val)
		{
			this.val = val;
		}

		public override string ToString()
		{
			return val.ToString(Expr.nfi);
		}
	}
	
	public sealed class SLiteralExpr : Expr
	{
		internal string val = "";
		internal SLiteralExpr(string val)
		{
			this.val = val;
		}

		public override string ToString()
		{
			return string.Format("\"{0}\"", val);
		}
	}
	
	
	// Составные выражения
	public abstract class ComplexExpr : Expr
	{
		internal List<Expr> Positive;
		internal List<Expr> Negative;
		
		public ComplexExpr()
		{
			Positive = new List<Expr>();
			Negative = new List<Expr>();
		}
	}
	
	public sealed class PlusExpr : ComplexExpr
	{
		public override string ToString()
		{
			// Subtracted terms are printed after one '-', so (a-b-c) means a - b - c.
			return string.Format("({0}-{1})", Positive.JoinIntoString("+"), Negative.JoinIntoString("-"));
		}
	}
	
	public sealed class MltExpr : ComplexExpr
	{
		public override string ToString()
		{
			// Divisors are printed after one '/', so (a/b/c) means a / b / c.
			return string.Format("({0}/{1})", Positive.JoinIntoString("*"), Negative.JoinIntoString("/"));
		}
	}
	
	public sealed class PowExpr : ComplexExpr
	{
		public override string ToString()
		{
			// The first Positive item is the base and the rest are exponents, so Positive must
			// hold at least one item or First() throws.
			return string.Format("({0}^{1})", this.Positive.First(), this.Positive.Skip(1).JoinIntoString("^"));
		}
	}
	
	// Вызов функции
	public sealed class FuncExpr : Expr
	{
		internal string name = "";
		internal Expr[] par;
		internal FuncExpr(string name, string[] par)
		{
			this.name = name;
			// Each argument string is parsed on its own with FromString, so the caller has to
			// split the arguments correctly first.
			this.par = par.ConvertAll(a => Expr.FromString(a));
		}

		public override string ToString()
		{
			return string.Format("{0}({1})", name, par.JoinIntoString(","));
		}
	}
	
	// Использование переменной
	public sealed class VarExpr : Expr
	{
		internal string name = "";
		internal VarExpr(string name)
		{
			this.name = name;
		}

		public override string ToString()
		{
			return name;
		}
	}
}
