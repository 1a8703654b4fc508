/*
 * Builds a numbered list of links for a driver. It adds each link's setup fields, reads their
 * applied values back into rows, and shows the links to the host through a
 * CPLLCSDKExtensionUIButtonList. The calls run in this order: establishAttributes, then
 * RetrieveAttributes once values are applied, then Link to create the list, then establishActions,
 * establishEvents, handleInitialization and updateUI, each of which uses the list that Link made.
 * Presses arrive from the list's commands and go on to onButtonPressed.
 */
using System;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// A driver's numbered links (1 to number): each has a name, an icon and the Parameters as setup
	/// fields, and is shown to the host as a command through a UI list.
	/// </summary>
	public class CPLLCSDKDeviceButtonList
	{
		private readonly ICPLLCOwner owner;
		private readonly SOLNOTECListButtonsDevice device;
		private readonly string item;
		private readonly int number;
		/// <summary>
		/// Holds one row per link, at index link minus 1; the rows stay null until
		/// RetrieveAttributes fills them.
		/// </summary>
		private string [] [] values;
		protected CPLLCSDKExtensionUIButtonList _list = null;

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public string [] Parameters = new string [0];
		/// <summary>The example text of each link's first parameter field.</summary>
		public string Example = string.Empty;
		public Action addAttributes;
		public Action<int> onButtonPressed;

		//	___________________________________________________________________________________________________________
		public CPLLCSDKDeviceButtonList (ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
		{
			this.owner = owner;
			this.device = device;
			this.item = item;
			this.number = number;
			values = new string [number] [];
		}

		protected SOLNOTECListButtonsDevice GetDevice ()
		{
			return device;
		}

		protected ICPLLCOwner GetOwner ()
		{
			return owner;
		}

		protected CPLLCSDKDeviceSettings GetSettings ()
		{
			return owner.Settings;
		}

		private string key (int link, string field)
		{
			// Field keys join item, link and field: item "Publish", link 3 and field "name" give
			// "Publish3_name".
			return item + link + "_" + field;
		}

		//	___________________________________________________________________________________________________________
		/// <summary>
		/// Adds the driver's fields, then each link's, and hands func on as the host's apply.
		/// </summary>
		public void establishAttributes (DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			onConsole?.Invoke ($"{GetDevice ().Name} | establishAttributes \"{item}\" for {number} links");

			// The driver's own fields are added first, so they come before the link fields in
			// Args.Definition.Items.
			addAttributes?.Invoke ();
			for (int i = 1; i <= number; i++)
			{
				owner.nd.addString (key (i, "name"), $"{item} {i} name", "", $"{item} {i}", false, false);
				owner.nd.addString (key (i, "icon"), $"{item} {i} icon", "", "", false, false);
				for (int p = 0; p < Parameters.Length; p++)
					owner.nd.addString (key (i, Parameters [p]), $"{item} {i} {Parameters [p]}", p == 0 ? Example : "", "", false, false);
			}
			// The owner gets func only after every field has been added.
			owner.establishConfiguration (func);
		}

		public void establishProperties ()
		{
			// Shows each link's applied name, or its default such as "Publish 3", under the same
			// property key the list writes later.
			for (int i = 1; i <= number; i++)
				owner.Entity.Properties [item + i] = owner.nd.getString (key (i, "name"));
		}

		public void Link ()
		{
			_list = newList (item, number);
		}

		/// <summary>
		/// A subclass can override this to return a derived list, such as
		/// CPLLCSDKExtensionUIListInterlock.
		/// </summary>
		protected virtual CPLLCSDKExtensionUIButtonList newList (string item, int number)
		{
			onConsole?.Invoke ($"{GetDevice ().Name} | Create {nameof (CPLLCSDKExtensionUIButtonList)} \"{item}\" for {number} links");

			return new CPLLCSDKExtensionUIButtonList (GetOwner (), item, number);
		}

		//	___________________________________________________________________________________________________________
		/// <summary>Reads each link's name, icon and Parameters, in that order, as last applied.</summary>
		public void RetrieveAttributes ()
		{
			var read = new string [number] [];
			for (int i = 1; i <= number; i++)
			{
				// Each row holds the name, the icon, then the Parameters in order: with Parameters
				// {"topic", "message"} a row has 4 entries and topic sits at index 2.
				read [i - 1] = new string [Parameters.Length + 2];
				read [i - 1] [0] = owner.nd.getString (key (i, "name"));
				read [i - 1] [1] = owner.nd.getString (key (i, "icon"));
				for (int p = 0; p < Parameters.Length; p++)
					read [i - 1] [p + 2] = owner.nd.getString (key (i, Parameters [p]));
			}
			// The whole table is swapped in at once, after every row has been read.
			values = read;
		}

		public string [] getValues (int link)
		{
			// link counts from 1; a row that has not been read yet gives an empty array.
			return values [link - 1] ?? new string [0];
		}

		public void establishActions ()
		{
			_list.establishActions ();
		}

		public void establishEvents ()
		{
			_list.onPressed = pressed;
		}

		private void pressed (int link)
		{
			onConsole?.Invoke ($"{GetDevice ().Name} | pressed {item} {link}");

			try
			{
				// An exception from the handler is reported through onException instead of
				// reaching the host's command call.
				onButtonPressed?.Invoke (link);
			}
			catch (Exception ex)
			{
				onException?.Invoke ("CPLLCSDKDeviceButtonList", ex);
			}
		}

		public void handleInitialization ()
		{
			var names = new string [number];
			// Expects RetrieveAttributes to have filled every row, since it reads index 0, the
			// name, of each one.
			for (int i = 0; i < number; i++)
				names [i] = values [i] [0];
			_list.names = names;
		}

		public void updateUIInitialize ()
		{
			_list.update ();
		}

		public void updateUI ()
		{
			_list.update ();
		}

		//	___________________________________________________________________________________________________________
		public void Dispose ()
		{
			onConsole?.Invoke ($"{GetDevice ().Name} | Dispose \"{item}\"");

			// The list exists only after Link; without it, nothing is removed.
			_list?.Dispose ();
		}
	}
}
