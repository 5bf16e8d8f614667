using System;
using PABCSystem;

namespace ExprParser
{
	public class TransformHolder
	{
		public Func<IOptExpr, IOptExpr> Transform;
		
		public TransformHolder(Func<IOptExpr, IOptExpr> _f)
		{
			Transform = _f;
		}
	}
	
	public class TransformApplier
	{
		public TransformHolder Transformer;
		public bool need_copy;
		
		/// <summary>
		/// need_copy is set once and stays set when any transform returns a different node, so the
		/// caller can tell whether the parent needs rebuilding.
		/// </summary>
		public OptNExprBase ApplyNumTransform(OptNExprBase a)
		{
			OptNExprBase ret;
			ret = Transformer.Transform(a) as OptNExprBase;
			if (a != ret) need_copy = true;
			return ret;
		}
		
		public OptNExprBase ApplyNumTransformCopy(OptNExprBase a)
		{
			OptNExprBase ret;
			ret = Transformer.Transform(a) as OptNExprBase;
			if (a != ret) need_copy = true;
			return ret;
		}
	}
}
