using System.IO;
using System.Runtime.InteropServices;

namespace SAC
{
	public class ScriptFile
	{
		internal string path;
		internal string name;
		
		[DllImport("kernel32.dll")]
		public static extern void FreeConsole();
		public void InitFields()
		{
			if (string.IsNullOrEmpty(path)) path = "";
			if (string.IsNullOrEmpty(name)) name = "";
		}

		/// <summary>
		/// Detaches the console before showing the window; this call does not return normally,
		/// since the form constructor blocks and Halt follows.
		/// </summary>
		internal void Start()
		{
			FreeConsole();
			// The entry point is always "Main.sac" (the name Lib looks for) inside the script's
			// folder, and default execution parameters are used.
			new ScriptExecutor.ScriptExecutionForm(path + @"\Main.sac", default(MiscData.ExecParams));
			PABCSystem.PABCSystem.Halt();
		}
		
		internal ScriptFile(string fname)
		{
			InitFields();
			var file_info = new FileInfo(fname);
			path = file_info.FullName;
			name = file_info.Name;
		}
		
		protected internal ScriptFile()
		{
			InitFields();
		}
	}
}
