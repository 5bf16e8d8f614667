using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PABCAdapterLib;
using PABCSystem;
using PABCAdapter;
using PABCExtension;
using ExprParser;

namespace StmParser
{
	public sealed class StmBlock
	{
		public bool StartPos;
		public List<StmBase> stms;
		public StmBlock next;
		
		public Action<ExecutingContext> Execute;
		
		public string fname;
		public string lbl;
		
		//нужно для Load, чтобы Execute генерировался правильно
		public Script scr;
		public Script Script => scr;
		
		public void ResetDefaults()
		{
			StartPos = false;
			stms = new List<StmBase>();
			if(string.IsNullOrEmpty(fname)) fname = "";
			if(string.IsNullOrEmpty(lbl)) lbl = "";
		}
		
		public IEnumerable<StmBlockRef> GetAllFRefs()
		{
			StmBlock curr = this;
			while(curr != null)
			{
				yield return new StaticStmBlockRef { bl = curr.next };
				foreach(var s in curr.stms)
				{
					var br = s.GetBlRef();
					if(br != null) yield return br;
				}
				// A labelled block is reached by jumping, so walking stops before the next one.
				curr = curr.next;
				if(curr != null && curr.lbl != "") break;
			}
		}
		
		public IEnumerable<StmBase> EnumrNextStms()
		{
			StmBlock curr = this;
			while(curr != null)
			{
				foreach(var s in curr.stms) yield return s;
				curr = curr.next;
				if(curr != null && curr.lbl != "") break;
			}
			// A trailing null marks the end of the chain for callers looking ahead.
			yield return null;
		}
		
		protected internal StmBlock()
		{
			ResetDefaults();
		}
		
		internal static void _EmptyBlockExecute(ExecutingContext ec) {}
		
		//пересоздаёт Execute из stms
		public void Seal()
		{
			// Combining the calculations of all statements in order gives one multicast action;
			// with no calculations Combine returns null, hence the empty fallback.
			Execute = Delegate.Combine(stms.SelectMany(SelectCalcs).Cast<Delegate>().ToArray()) as Action<ExecutingContext>;
			if(Execute == null) Execute = _EmptyBlockExecute;
		}
		
		public StmBlock(Script scr)
		{
			ResetDefaults();
			this.scr = scr;
		}
		
		public void Save(BinaryWriter bw)
		{
			bw.Write(StartPos);
			bw.Write(stms.Count);
			foreach(var a in stms) a.Save(bw);
			//Save next
			if(next == null) bw.Write(-1);
			else if(next.lbl == "") //если вложенный блок, то сохраняем как блок, не ссылку (StmBlock.Save, а не SaveId)
			{
				bw.Write(-2);
				next.Save(bw);
			}
			else next.SaveId(bw); //Save next id
		}
		
		public void SaveId(BinaryWriter bw)
		{
			// The index is the block's position among its file's blocks in StatementBlocks, which
			// is the order of the sbs array used when loading that file.
			var number = scr.StatementBlocks.Values.Where(a => a.fname == fname).Numerate(0).First(a => a.Item2 == this).Item1;
			bw.Write(number);
		}
		
		public void Load(BinaryReader br, StmBlock[] sbs)
		{
			//Load
			StartPos = br.ReadBoolean();
			var cnt = br.ReadInt32();
			stms = new List<StmBase>(cnt);
			for(int i=0; i<cnt; i++)
			{
				var stm = StmBase.Load(br, sbs);
				//не забываем записать ссылку на блок и ссылку на скрипт
				stm.Block = this;
				stm.Script = scr;
				stm.PostInit();
				stms.Add(stm);
			}
			var next_id = br.ReadInt32();
			if(next_id == -1) { }
			else if(next_id == -2)
			{
				next = new StmBlock(scr);
				// An inline block has no file name of its own, so it takes this block's name.
				next.fname = fname;
				next.Load(br, sbs);
			}
			else
			{
				if(next_id < 0 || next_id >= sbs.Length) throw new InvalidStmBlIdException(next_id, sbs.Length);
				else next = sbs[next_id];
			}
			//Seal
			Seal();
		}
		
		public string GetBodyString()
		{
			//сначала указание на необходимость вызова в ExecutingContext
			return (StartPos ? "!StartPos //Const\n" : "") + stms.JoinIntoString("\n");
		}
		
		public override string ToString()
		{
			var fstr = new StringBuilder();
			StmBase last_stm = null;
			//подготовка тела блока
			var curr = this;
			while(curr != null)
			{
				fstr.Append(curr.GetBodyString());
				if(curr.stms.Count > 0)
				{
					fstr.Append("\n");
					last_stm = curr.stms.Last();
				}
				curr = curr.next;
				if(curr == null) break;
				if(curr.lbl != "") break;
			}
			//если блок не заканчивается переходом, то добавляем выход или переход к следующему блоку
			if(last_stm is ICallOper || !(last_stm is IContextJumpOper))
			{
				if(curr == null) fstr.Append("Return //Const");
				else fstr.AppendFormat("Jump \"{0}\" //Const", Script.GetRelativePath(scr.main_path, curr.fname + curr.lbl));
				fstr.Append("\n");
			}
			return fstr.ToString();
		}
		
		protected internal IEnumerable<Action<ExecutingContext>> SelectCalcs(StmBase stm)
		{
			return stm.GetCalc();
		}
		
	}
}
