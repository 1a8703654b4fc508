using System;
using System.Reflection;
using SOLNOTEC.License.Manager;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// Asks the licence manager whether the driver's key is valid for its bundle: when the bundle is
	/// set, every given number of seconds, and when a changed key is applied. onLicensed follows
	/// each inspection.
	/// </summary>
	public class LicenseKey : IDisposable
	{
		private readonly SOLNOTECTimer timer;
		private string id;
		private string key;
		private string bundle;

		public Action onLicensed;
		public bool isLicensed { get; private set; } = false;

		//	___________________________________________________________________________________________________________
		public LicenseKey (Assembly assembly, int seconds)
		{
			bundle = assembly.GetName ().Name;
			timer = new SOLNOTECTimer (inspect, seconds, true, false);
		}

		public void setID (string id)
		{
			this.id = id;
		}

		public void setBundle (string bundle)
		{
			this.bundle = bundle;
			inspect ();
		}

		/// <summary>A key typed into the setup is inspected when it has changed.</summary>
		public void applyKey (bool hasKey, bool changed, string key)
		{
			if (!hasKey || !changed)
				return;
			this.key = key;
			inspect ();
		}

		private void inspect ()
		{
			isLicensed = SOLNOTECLicenseManager.isValid (string.IsNullOrEmpty (key) ? id : key, bundle);
			onLicensed?.Invoke ();
		}

		//	___________________________________________________________________________________________________________
		public void Dispose ()
		{
			timer.Dispose ();
		}
	}
}
