// Stand-in for the PascalABC.NET runtime (PABCSystem, PABCSystem_implementation______,
// PABCExtension, PABCAdapter, PABCAdapterLib), which no package registry serves. It holds only the
// members that SAC calls, each doing the work its callers expect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PABCSystem
{
	public static class PABCSystem
	{
		public static void Write(params object[] a) { foreach (var o in a) Console.Write(o); }
		public static void Writeln(params object[] a) { Write(a); Console.WriteLine(); }
		public static void WritelnFormat(string f, params object[] a) { Console.WriteLine(f, a); }
		public static string Readln() { return Console.ReadLine(); }
		public static string ReadlnString(string prompt) { Console.Write(prompt); return Console.ReadLine() ?? throw new EndOfStreamException(); }
		public static void Halt() { Environment.Exit(0); }
		public static void Sleep(int ms) { System.Threading.Thread.Sleep(ms); }
		static readonly System.Random rnd = new System.Random();
		public static double Random() { lock (rnd) return rnd.NextDouble(); }
		/// <summary>The character c repeated n times; nothing for n below 1.</summary>
		public static string amg(char c, int n) { return new string(c, Math.Max(n, 0)); }
		public static List<T> Lst<T>(IEnumerable<T> a) { return new List<T>(a); }
		public static IEnumerable<T> Seq<T>(params T[] a) { return a; }
		public static IEnumerable<T> SeqGen<T>(int count, Func<int, T> f) { return Enumerable.Range(0, count).Select(f); }
		/// <summary>Whole numbers from a to b, both included.</summary>
		public static IEnumerable<int> Range(int a, int b) { return b < a ? Enumerable.Empty<int>() : Enumerable.Range(a, b - a + 1); }
		public static Dictionary<K, V> Dict<K, V>(params KeyValuePair<K, V>[] a) { return a.ToDictionary(p => p.Key, p => p.Value); }
		public static T[] ArrFill<T>(int count, T x) { return Enumerable.Repeat(x, count).ToArray(); }
		public static int Min(int a, int b) { return Math.Min(a, b); }
		public static int Max(int a, int b) { return Math.Max(a, b); }
		public static int Ceil(double x) { return (int)Math.Ceiling(x); }
		public static bool TryStrToInt(string s, ref int n) { return int.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n); }
		public static bool TryStrToFloat(string s, ref double n) { return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n); }
		public static char ChrAnsi(byte b) { return System.Text.Encoding.Default.GetChars(new[] { b })[0]; }
		/// <summary>The resource embedded in the entry assembly (or, failing that, in SAC itself) under this name.</summary>
		public static Stream GetResourceStream(string name)
		{
			return (Assembly.GetEntryAssembly()?.GetManifestResourceStream(name)) ?? typeof(PABCSystem).Assembly.GetManifestResourceStream(name);
		}
		public static bool __TypeCheckAndAssignForIsMatch<T>(object o, ref T res)
		{
			if (!(o is T)) return false;
			res = (T)o;
			return true;
		}
	}
}

namespace PABCSystem_implementation______
{
	public static class PABCSystem_implementation______
	{
		public static T2[] ConvertAll<T, T2>(T[] a, Func<T, T2> f) { return a.Select(f).ToArray(); }
		public static void Deconstruct<T>(T a, ref T v) { v = a; }
		public static bool IsDigit(char c) { return char.IsDigit(c); }
		public static bool IsLetter(char c) { return char.IsLetter(c); }
		public static char ToLower(char c) { return char.ToLower(c); }
		public static string JoinIntoString<T>(IEnumerable<T> a, string sep) { return string.Join(sep, a); }
		/// <summary>The text with every occurrence of each given piece taken out.</summary>
		public static string Remove(string s, string[] pieces) { foreach (var p in pieces) s = s.Replace(p, ""); return s; }
		public static IEnumerable<Tuple<T1, T2>> ZipTuple<T1, T2>(IEnumerable<T1> a, IEnumerable<T2> b) { return a.Zip(b, Tuple.Create); }
	}
}

namespace PABCExtension
{
	using Impl = PABCSystem_implementation______.PABCSystem_implementation______;

	public static class PABCExtension
	{
		public static string JoinIntoString<T>(this IEnumerable<T> a, string sep) { return Impl.JoinIntoString(a, sep); }
		public static IEnumerable<Tuple<T1, T2>> ZipTuple<T1, T2>(this IEnumerable<T1> a, IEnumerable<T2> b) { return Impl.ZipTuple(a, b); }
		public static T2[] ConvertAll<T, T2>(this T[] a, Func<T, T2> f) { return Impl.ConvertAll(a, f); }
		/// <summary>Pairs each element with its number, counting from the given start.</summary>
		public static IEnumerable<Tuple<int, T>> Numerate<T>(this IEnumerable<T> a, int from) { return a.Select((x, i) => Tuple.Create(i + from, x)); }
	}
}

namespace PABCAdapter { }
namespace PABCAdapterLib { }
