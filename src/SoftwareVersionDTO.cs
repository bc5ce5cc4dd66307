/*
 * Version-check reply; its version string is parsed into a Version.
 */
namespace Launcher
{
	public class SoftwareVersionDTO
	{
		public string downloadUrl { get; set; }
		public string name { get; set; }
		public string version { get; set; }
	}
}
