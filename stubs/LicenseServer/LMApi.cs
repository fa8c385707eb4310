// Stand-in for the license server's client (LMApi), which cannot be had here. It always refuses:
// no license of any feature is ever available.
namespace Intermec.DeviceManagement.License
{
	public class LMApi
	{
		public int GetLicenseCount(string feature, string version)
		{
			return 0;
		}
	}
}
