using System;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.Support
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// On while a file named exactly module exists in the folder of the assembly; without the file,
	/// the constructor's on value holds.
	/// </summary>
	public class SOLNOTECDebugSwitch : IDisposable
	{
		public SOLNOTECLogger Logger { get; }
		public Action<string, Exception> onException;
		public Action<string> onConsole;
		public Action<bool> onChanged;

		private readonly object gate = new object ();
		private readonly string path;
		private readonly bool fallback;
		private SOLNOTECTimer timer;
		private volatile bool on;
		private bool disposed;

		//	___________________________________________________________________________________________________________
		public SOLNOTECDebugSwitch (Assembly assembly, string module, bool on)
		{
			var location = assembly.Location;
			path = string.IsNullOrEmpty (location) ? null : Path.Combine (Path.GetDirectoryName (location), module);
			fallback = on;
			Logger = new SOLNOTECLogger (module);
			this.on = check ();
		}

		public bool isOn
		{
			get { return on; }
		}

		//	___________________________________________________________________________________________________________
		public void Start ()
		{
			onConsole?.Invoke ($"...debug switch, on={isOn}");

			lock (gate)
			{
				if (disposed || (timer != null))
					return;
				timer = new SOLNOTECTimer (recheck, 5, true, false);
			}
		}

		/// <summary>
		/// Writes through Logger while on. It never calls onConsole, which may itself lead here.
		/// </summary>
		public void Log (string msg)
		{
			if (on)
				Logger.Write (msg);
		}

		public void Dispose ()
		{
			lock (gate)
			{
				disposed = true;
				timer?.Dispose ();
				timer = null;
			}
		}

		//	___________________________________________________________________________________________________________
		private bool check ()
		{
			return ((path != null) && File.Exists (path)) || fallback;
		}

		private void recheck ()
		{
			// Held while onChanged runs, so nothing runs once Dispose has returned.
			lock (gate)
			{
				if (disposed)
					return;
				try
				{
					bool now = check ();
					if (now == on)
						return;
					on = now;
					onConsole?.Invoke ($"...debug switch changed, on={now}");
					onChanged?.Invoke (now);
				}
				catch (Exception ex)
				{
					onException?.Invoke ("SOLNOTECDebugSwitch", ex);
				}
			}
		}
	}
}
