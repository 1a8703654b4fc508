// Stand-in for the Crestron SDK+ library's entity base class: the commands the host can run, the
// properties it shows, and the event that makes the host read them again.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
	public class DriverEntity : IDisposable
	{
		public Dictionary<string, Action> Commands { get; } = new Dictionary<string, Action> ();
		public Dictionary<string, object> Properties { get; } = new Dictionary<string, object> ();

		public event EventHandler DefinitionChanged;

		protected void RaiseDefinitionChangedEvent ()
		{
			DefinitionChanged?.Invoke (this, EventArgs.Empty);
		}

		public virtual void Dispose ()
		{
		}
	}
}
