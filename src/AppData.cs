namespace Launcher
{
	/// <summary>
	/// Stored as AppData.json beside the launcher so counts survive reboots.
	/// </summary>
	public class AppData
	{
		/// <summary>
		/// The number of times the system has rebooted.
		/// </summary>
		public int RebootCount { get; set; }
		/// <summary>
		/// The number of times the system has prepared for an update.
		/// </summary>
		public int UpdateCount { get; set; }
	}
}
