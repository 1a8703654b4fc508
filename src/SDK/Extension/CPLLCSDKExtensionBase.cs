using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Definition;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// The driver entity the host sees: its setup (nd), the errors of the last apply (eDict, field
	/// key -> error key), the licence state and the end of each setup.
	/// </summary>
	public abstract class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner
	{
		private readonly string name;
		private bool initialized = false;

		protected string _module;
		protected string _licenseKey;
		protected readonly Dictionary<string, string> eDict = new Dictionary<string, string> ();

		public Action<string> onConsole;
		public bool isTesting;
		public bool isLicensed;

		//	___________________________________________________________________________________________________________
		protected CPLLCSDKExtensionBase (DriverControllerCreationArgs args, DriverImplementationResources resources, string name)
		{
			this.name = name;
			nd = new SOLNOTECDefinition (args);
		}

		public DriverEntity Entity { get; protected set; }
		public CPLLCSDKExtensionBase Base { get; protected set; }
		public SOLNOTECBaseDevice Device { get; protected set; }
		public CPLLCSDKDeviceSettings Settings { get; protected set; }
		public SOLNOTECDefinition nd { get; }
		public Dictionary<string, SOLNOTECAttribute> Attributes => nd.Attributes;
		public DataDrivenConfigurationController ConfigurationController { get; protected set; }

		protected abstract void establishConfiguration (DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);

		void ICPLLCOwner.establishConfiguration (DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			establishConfiguration (func);
		}

		protected void removePropertiesUI ()
		{
			Properties.Clear ();
		}

		/// <summary>Printed whether debugging is on or not.</summary>
		public void onException (string where, Exception ex)
		{
			Console.WriteLine ($"...{name}:{where}, exception: {ex}");
		}

		//	___________________________________________________________________________________________________________
		//	L I C E N S E
		//	___________________________________________________________________________________________________________
		public virtual void onIsLicensed ()
		{
			Console.WriteLine ($"...{_module}: licensed");
		}

		public virtual void onLicenseExpired ()
		{
			Console.WriteLine ($"...{_module}: license expired");
		}

		public virtual void licenseStateChanged (bool licensed)
		{
		}

		//	___________________________________________________________________________________________________________
		//	C O N F I G U R A T I O N
		//	___________________________________________________________________________________________________________
		/// <summary>The first end of a setup, or a reset, initializes the UI; later ones update it.</summary>
		public virtual void onEnd (bool reset = false)
		{
			if (reset || !initialized)
			{
				initialized = true;
				onInitialize ();
			}
			else
				onUpdate ();
		}

		public virtual void onInitialize ()
		{
		}

		public virtual void onUpdate ()
		{
		}

		protected virtual ConfigurationItemErrors ApplyConfigurationItems (DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			eDict.Clear ();
			foreach (var attribute in Attributes.Values)
				attribute.Changed = false;
			foreach (var value in values)
				nd.set (value.Key, value.Value?.Value);
			return handleApplyConfigurationItemsReturn ();
		}

		public ConfigurationItemErrors handleApplyConfigurationItemsReturn ()
		{
			return eDict.Count == 0 ? null : new ConfigurationItemErrors (eDict);
		}
	}
}
