namespace MiscData
{
	/// <summary>
	/// The switches a script is started with: !conf (help_conf), !debug, !lib_m (lib_mode) and
	/// !supr (SupprIO).
	/// </summary>
	public struct ExecParams
	{
		public bool help_conf;
		public bool debug;
		public bool lib_mode;
		public bool SupprIO;

		/// <summary>
		/// Resets every switch to off.
		/// </summary>
		public void Reset()
		{
			help_conf = false;
			debug = false;
			lib_mode = false;
			SupprIO = false;
		}
	}
}
