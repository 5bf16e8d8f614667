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
		
		/// <summary>
		/// Saves a reference read in block bl. Ids count the blocks of one file, so a block of
		/// another file is saved by its name and looked up again when loaded.
		/// </summary>
		public static void Save(BinaryWriter bw, StmBlockRef r, StmBlock bl)
		{
			var s = r as StaticStmBlockRef;
			if(s != null && s.bl != null && s.bl.fname != bl.fname)
				r = new DynamicStmBlockRef(new SInputSValue(Script.GetRelativePath(bl.scr.main_path, s.bl.fname) + s.bl.lbl));
			r.Save(bw);
		}
		
		/// <summary>
		/// A target given as text. When the text is constant, its file is loaded now (as !FRef
		/// does) and the label is looked up when the script is optimized.
		/// </summary>
		public static StmBlockRef FromString(StmBlock sb, string text)
		{
			var s = new DInputSValue(text).Optimize(new HashSet<string>(), new HashSet<string>());
			if(s is SInputSValue)
			{
				var t = DynamicStmBlockRef.SplitTarget(sb, s.res);
				if(t.Item1 != sb.fname) sb.scr.ReadFile(sb, t.Item1);
			}
			return new DynamicStmBlockRef(s);
		}
		
	}
	
	/// <summary>
	/// A target known when the script is optimized.
	/// </summary>
	public sealed class StaticStmBlockRef : StmBlockRef
	{
		public StmBlock bl;
		
		public override StmBlock GetBlock(StmBlock curr)
		{
			return bl;
		}
		
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)1);
			if(bl == null) bw.Write(-1);
			else bl.SaveId(bw);
		}
		
		public override string ToString()
		{
			return bl == null ? "null" : $"\"{Script.GetRelativePath(bl.scr.main_path, bl.fname + bl.lbl)}\"";
		}
	}
	
	/// <summary>
	/// A target given by text: a path relative to the main script's folder and/or "#label"
	/// ("other.sac#loop", "#loop"; a bare path means the file's first block). Text computed at run
	/// time is looked up when reached, loading its file if needed.
	/// </summary>
	public sealed class DynamicStmBlockRef : StmBlockRef
	{
		public InputSValue s;
		
		public DynamicStmBlockRef(InputSValue s)
		{
			this.s = s;
		}
		
		/// <summary>
		/// The full file name and the label ("#" for the first block) that the text names.
		/// </summary>
		internal static Tuple<string, string> SplitTarget(StmBlock curr, string text)
		{
			var i = text.IndexOf('#');
			var file = i < 0 ? text : text.Remove(i);
			var lbl = i < 0 ? "#" : text.Substring(i);
			return Tuple.Create(file == "" ? curr.fname : new FileInfo(Script.CombinePaths(curr.scr.main_path, file)).FullName, lbl);
		}
		
		public override StmBlock GetBlock(StmBlock curr)
		{
			var t = SplitTarget(curr, s.res);
			StmBlock res;
			if(t.Item1 != curr.fname && !curr.scr.StatementBlocks.ContainsKey(t.Item1 + t.Item2)) curr.scr.ReadFile(curr, t.Item1);
			if(!curr.scr.StatementBlocks.TryGetValue(t.Item1 + t.Item2, out res)) throw new LabelNotFoundException(curr, s.res);
			return res;
		}
		
		public override Action<ExecutingContext> GetCalc()
		{
			return s.GetCalc();
		}
		
		/// <summary>
		/// Constant text is resolved to the block it names.
		/// </summary>
		public StmBlockRef Simplify(StmBlock bl, InputSValue ns)
		{
			if(ns is SInputSValue) return new StaticStmBlockRef { bl = new DynamicStmBlockRef(ns).GetBlock(bl) };
			if(ns == s) return this;
			return new DynamicStmBlockRef(ns);
		}
		
		public override StmBlockRef Optimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn)
		{
			return Simplify(bl, s.Optimize(nvn, svn));
		}
		
		public override StmBlockRef FinalOptimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return Simplify(bl, s.FinalOptimize(nvn, svn, ovn));
		}
		
		public override OptExprWrapper FindVarUsages(string vn)
		{
			return s.FindVarUsages(vn);
		}
		
		public override void Save(BinaryWriter bw)
		{
			bw.Write((byte)2);
			s.Save(bw);
		}
		
		public override string ToString()
		{
			return s.ToString();
		}
	}
	
}
