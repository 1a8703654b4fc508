/*
 * Writes a line to the console, prefixed with the local time and the module name, in the form
 * "HH:mm:ss.fff module line".
 */
using System;
using System.Globalization;

namespace SOLNOTEC.Support
{
	//	___________________________________________________________________________________________________________
	public class SOLNOTECLogger
	{
		private readonly string module;

		//	___________________________________________________________________________________________________________
		public SOLNOTECLogger (string module)
		{
			this.module = module;
		}

		//	___________________________________________________________________________________________________________
		public void Write (string line)
		{
			// The invariant culture keeps the time format independent of the system's locale
			// settings.
			Console.WriteLine (DateTime.Now.ToString ("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + module + " " + line);
		}
	}
}
