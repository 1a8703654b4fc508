// Stand-in for the Crestron SDK+ library (not served by any registry): only the members that the
// driver and stubs/Host call, written from those callers.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
	/// <summary>What the host hands a new driver: the setup definition whose Items it shows.</summary>
	public class DriverControllerCreationArgs
	{
		public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition ();
	}

	/// <summary>The host's resources for a driver; passed through only.</summary>
	public class DriverImplementationResources
	{
	}

	/// <summary>The errors per setup field, field key -> error key.</summary>
	public class ConfigurationItemErrors : Dictionary<string, string>
	{
		public ConfigurationItemErrors (IDictionary<string, string> errors) : base (errors)
		{
		}
	}

	public abstract class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction { Get, ValueChanged, Apply }

		/// <summary>The host calls this to apply setup values; null means no errors.</summary>
		public abstract ConfigurationItemErrors ApplyConfigurationItemValues (ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
	}

	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc (ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

		private readonly ApplyConfigurationItemValuesFunc func;

		public DelegateDataDrivenConfigurationController (DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc func)
		{
			this.func = func;
		}

		public override ConfigurationItemErrors ApplyConfigurationItemValues (ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			return func (action, stepId, values);
		}
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public class ConfigurationDefinition
	{
		public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem> ();
	}

	/// <summary>One setup field: Type is "string", "number" or "boolean".</summary>
	public class ConfigurationItem
	{
		public string Key, Label, Help, Type;
		public bool Required, ReadOnly;
		public long Minimum, Maximum;
		public DriverEntityValue? Default, Value;
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	/// <summary>One setup value: a string, a long or a bool.</summary>
	public struct DriverEntityValue
	{
		public DriverEntityValue (object value)
		{
			Value = value;
		}

		public object Value { get; }

		public override string ToString ()
		{
			return System.Convert.ToString (Value);
		}
	}
}
