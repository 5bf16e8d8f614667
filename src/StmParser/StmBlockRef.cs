using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;

namespace StmParser
{
	public abstract class StmBlockRef
	{
		public StmBlockRef()
		{
			Initialize();
		}
		
		public void Initialize()
		{
		}
		
		public abstract StmBlock GetBlock(StmBlock curr);
		
		public virtual Action<ExecutingContext> GetCalc()
		{
			return null;
		}
		
		public virtual StmBlockRef Optimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn)
		{
			return this;
		}
		
		public virtual StmBlockRef FinalOptimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return this;
		}
		
		public virtual OptExprWrapper FindVarUsages(string vn)
		{
			return null;
		}
		
		public abstract void Save(BinaryWriter bw);
		
		public static StmBlockRef Load(BinaryReader br, StmBlock[] sbs)
		{
			var tp = br.ReadByte();
			switch(tp)
			{
				case 1:
				{
					var res = new StaticStmBlockRef();
					var bl_id = br.ReadInt32();
					if(bl_id != -1)
					{
						// Ids are indexes into sbs; -1 is written for a null target and leaves bl
						// unset, any other out-of-range id is rejected.
						if(bl_id < 0 || bl_id >= sbs.Length) throw new InvalidStmBlIdException(bl_id, sbs.Length);
						else res.bl = sbs[bl_id];
					}
					return res;
				}
				case 2:
				{
					// Tag 2 is a reference whose target comes from a value read at run time.
					var op = InputSValue.Load(br);
					return new DynamicStmBlockRef(op);
				}
				// Only tags 1 and 2 are known; anything else means the stream is not in this
				// format.
				default: throw new InvalidBlRefTException(tp);	
			}
		}
		
	}
	
}
