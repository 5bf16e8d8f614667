/*
 * Bundles nine sets of variable names and starts type deduction over an expression tree with them,
 * so that every node's DeduseVarsTypes receives the same sets.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using PABCSystem;
using static PABCSystem.PABCSystem;

namespace ExprParser
{
    /// <summary>
    /// Keeps the sets as given, by reference, so changes made during deduction are seen by whoever
    /// passed them in.
    /// </summary>
    public class VarTypeCollector
    {
        public HashSet<string> AllNumVars;
        public HashSet<string> AllStrVars;
        public HashSet<string> AllObjVars;
        public HashSet<string> GlobalNumVars;
        public HashSet<string> GlobalStrVars;
        public HashSet<string> GlobalObjVars;
        public HashSet<string> LocalNumVars;
        public HashSet<string> LocalStrVars;
        public HashSet<string> LocalObjVars;

        public VarTypeCollector(HashSet<string> _anvn, HashSet<string> _asvn, HashSet<string> _aovn, HashSet<string> _gnvn, HashSet<string> _gsvn, HashSet<string> _govn, HashSet<string> _lnvn, HashSet<string> _lsvn, HashSet<string> _lovn)
        {
            AllNumVars = _anvn;
            AllStrVars = _asvn;
            AllObjVars = _aovn;
            GlobalNumVars = _gnvn;
            GlobalStrVars = _gsvn;
            GlobalObjVars = _govn;
            LocalNumVars = _lnvn;
            LocalStrVars = _lsvn;
            LocalObjVars = _lovn;
        }

        /// <summary>
        /// Starts deduction at the root with CB_N true and CB_S false, the same flags OptSNMltExpr
        /// passes to its count.
        /// </summary>
        public void CollectVarTypes(IOptExpr a)
        {
            a.DeduseVarsTypes(AllNumVars, AllStrVars, AllObjVars, GlobalNumVars, GlobalStrVars, GlobalObjVars, LocalNumVars, LocalStrVars, LocalObjVars, true, false);
        }

        protected internal VarTypeCollector()
        {
        }
    }
}
