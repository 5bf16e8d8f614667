using PABCSystem;
using System;
using System.Collections.Generic;
using System.IO;
using StmParser_implementation______;

namespace StmParser {
	///<summary>
	///Класс, представляющий оператор "Вывести константную строку" в программе на языке SAC.
	///</summary>
	public sealed class OperConstOutput : OperStmBase {
		///<summary>
		///Сообщение, выводимое оператором "Вывести константную строку", представленным объектом.
		///</summary>
		public string Message;

		/// <summary>
		/// Replaces a null Message with an empty string so Save never passes null to
		/// BinaryWriter.Write.
		/// </summary>
		public void NormalizeMessage() {
			if (string.IsNullOrEmpty(Message)) Message = "";
		}

		internal void Calc(ExecutingContext ec) {
			var output = ec.scr.OutputSink;
			// With no OutputSink attached, the message is dropped and no exception is raised.
			if (output != null) output(Message);
		}

		///<summary>
		///Создаёт экземпляр оператора по его параметрам: сообщению для вывода и блоку, его содержащему.
		///</summary>
		public OperConstOutput(string otp, StmBlock bl) {
			NormalizeMessage();
			this.Message = otp;
			this.Block = bl;
			this.Script = bl.Script;
		}

		protected internal OperConstOutput() {
			NormalizeMessage();
		}

		/// <summary>
		/// The two bytes after the base data tag this record as a constant output; Load reads only
		/// the message, so the tag is consumed before it is called.
		/// </summary>
		public override void Save(BinaryWriter bw) {
			base.Save(bw);
			bw.Write((byte)6);
			bw.Write((byte)131);
			bw.Write(Message);
		}

		public static OperStmBase Load(BinaryReader br) {
			OperConstOutput res = new OperConstOutput();
			res.Message = br.ReadString();
			return res;
		}

		///<summary>
		///Возвращает набор операторов "Калькулятора", соответствующих оператору данного типа.
		///</summary>
		public override IEnumerable<Action<ExecutingContext>> GetCalc() {
			// Calc needs no calculator step before it, since the message is already a literal.
			return new Action<ExecutingContext>[] { this.Calc };
		}

		///<summary>
		///Переводит оператор в строку.
		///</summary>
		public override string ToString() {
			return $"Output \"{Message}\" //Const";
		}
	}
}
