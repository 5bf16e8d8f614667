using System.Collections.Generic;
using PABCSystem;

namespace ExprParser
{
	public class NumVarTypeDeducer
	{
		public HashSet<string> AllNumVarNames;
		public HashSet<string> AllStrVarNames;
		public HashSet<string> AllObjVarNames;
		public HashSet<string> GlobalNumVarNames;
		public HashSet<string> GlobalStrVarNames;
		public HashSet<string> GlobalObjVarNames;
		public HashSet<string> LocalNumVarNames;
		public HashSet<string> LocalStrVarNames;
		public HashSet<string> LocalObjVarNames;
		public NumVarTypeDeducer(HashSet<string> _anvn, HashSet<string> _asvn, HashSet<string> _aovn, HashSet<string> _gnvn, HashSet<string> _gsvn, HashSet<string> _govn, HashSet<string> _lnvn, HashSet<string> _lsvn, HashSet<string> _lovn) {
AllNumVarNames = _anvn;
AllStrVarNames = _asvn;
AllObjVarNames = _aovn;
GlobalNumVarNames = _gnvn;
GlobalStrVarNames = _gsvn;
GlobalObjVarNames = _govn;
LocalNumVarNames = _lnvn;
LocalStrVarNames = _lsvn;
LocalObjVarNames = _lovn;
}
		
		public void DeduceNumVarTypes(IOptExpr a)
		{
			// The last flags allow a number result and forbid a string one, so a top-level string
			// expression throws ConflictingExprTypesException.
			a.DeduseVarsTypes(this.AllNumVarNames, this.AllStrVarNames, this.AllObjVarNames, this.GlobalNumVarNames, this.GlobalStrVarNames, this.GlobalObjVarNames, this.LocalNumVarNames, this.LocalStrVarNames, this.LocalObjVarNames, true, false);
		}
	}
	
}
