using PABCSystem;
using System.Linq;
using StmParser_implementation______;
using ExprParser;
using static StmParser.StmBase;

namespace StmParser {
	///<summary>
	///Класс, представляющий директиву "FRef" в программе на языке SAC.
	///</summary>
	public sealed class DrctFRef : DrctStmBase {
		public void InitializeDirective() {
		}

		public DrctFRef() {
			InitializeDirective();
		}

		///<summary>
		///Создает экземпляр блок(-а/-ов) программы по его/их имени/именам, а также формирует тело файла/файлов, указанных в параметрах.
		///</summary>
		public static void Create(StmBlock bl, string[] par) {
			// Parameter 0 is the directive name; every later parameter must be a constant
			// expression naming a file.
			foreach (var fname in par.Skip(1)) {
				Expr expr = Expr.FromString(fname);
				OptExprBase val = OptExprWrapper.FromExpr(expr, null).GetMain();
				val = val.Optimize() as OptExprBase;
				// A file name that does not fold to a literal is rejected, so includes are
				// resolved before execution.
				if (!(val is IOptLiteralExpr)) throw new ConstExprExpectedException(fname, val);
				bl.Script.ReadFile(null, Script.CombinePaths(bl.Script.main_path, ObjToStr(val.GetRes())));
			}
		}
	}
}
