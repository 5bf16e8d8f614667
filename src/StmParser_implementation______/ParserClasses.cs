/*
 * Holds two single-purpose closures: a predicate that rejects one given ExprStm, and a mapper that
 * pairs a fixed statement with each expression wrapper.
 */
using System;
using ExprParser;
using StmParser;

namespace StmParser_implementation______ {
	public class ExprStatementFilter {
		public ExprStm ExprStatement;
		public void ResetState() {}
		public bool IsNotTarget(StmBase a) {
			return a != ExprStatement;
		}
		public ExprStatementFilter() { ResetState(); }
	}

	public class StatementBinding {
		public StmBase Statement;
		public void ResetState() {}
		public Tuple<StmBase, OptExprWrapper> CreateBinding(OptExprWrapper a) {
			return Tuple.Create(Statement, a);
		}
		public StatementBinding() { ResetState(); }
	}
}
