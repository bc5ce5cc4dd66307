/*
 * Posted as JSON to report software id, MAC tag and version.
 */
namespace Launcher
{
	public class SoftwareVersionStatusRequestDTO
	{
		public int softwareType { get; set; }

		public string tag { get; set; }

		public string version { get; set; }
	}
}
