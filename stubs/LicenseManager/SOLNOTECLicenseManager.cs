// Stand-in for the SOLNOTEC licence manager, which is not part of this project: it answers whether
// a key is valid for a bundle, and always refuses.
namespace SOLNOTEC.License.Manager
{
	public static class SOLNOTECLicenseManager
	{
		public static bool isValid (string key, string bundle)
		{
			return false;
		}
	}
}
