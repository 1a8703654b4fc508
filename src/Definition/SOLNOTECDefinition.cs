using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.Definition
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// A setup value as last applied; Changed when the last apply gave it a new value.
	/// </summary>
	public class SOLNOTECAttribute
	{
		public object Value;
		public bool Changed;
	}

	//	___________________________________________________________________________________________________________
	/// <summary>
	/// A driver's setup: the fields it adds to Args.Definition.Items, with their defaults, and the
	/// values the host applied. Labels and help texts are keys, looked up by the host.
	/// </summary>
	public class SOLNOTECDefinition
	{
		private readonly Dictionary<string, object> defaults = new Dictionary<string, object> ();

		public SOLNOTECDefinition (DriverControllerCreationArgs args)
		{
			Args = args;
		}

		public DriverControllerCreationArgs Args { get; }
		public DataDrivenConfigurationController ConfigurationController { get; set; }
		public Dictionary<string, SOLNOTECAttribute> Attributes { get; } = new Dictionary<string, SOLNOTECAttribute> ();
		public Action<string> onConsole;

		/// <summary>The error, and the fields it is put on, that an invalid address reports.</summary>
		public string error { get; private set; }
		public string [] errorKeys { get; private set; } = new string [0];

		//	___________________________________________________________________________________________________________
		/// <summary>
		/// Adds a setup field. required: the host asks for a value; readOnly: the host shows the
		/// value but does not let it be set.
		/// </summary>
		public void addString (string key, string label, string help, string value, bool required, bool readOnly)
		{
			add (key, label, help, "string", value, required, readOnly);
		}

		public void addNumber (string key, string label, string help, long value, long min, long max, bool required, bool readOnly)
		{
			var item = add (key, label, help, "number", value, required, readOnly);
			item.Minimum = min;
			item.Maximum = max;
		}

		public void addBoolean (string key, string label, string help, bool value, bool required, bool readOnly)
		{
			add (key, label, help, "boolean", value, required, readOnly);
		}

		private ConfigurationItem add (string key, string label, string help, string type, object value, bool required, bool readOnly)
		{
			onConsole?.Invoke ($"...add {type} {key}");

			var item = new ConfigurationItem { Key = key, Label = label, Help = help, Type = type, Required = required, ReadOnly = readOnly, Default = new DriverEntityValue (value) };
			Args.Definition.Items.Add (item);
			defaults [key] = value;
			return item;
		}

		public void errorsOn (string error, string [] keys)
		{
			this.error = error;
			errorKeys = keys;
		}

		//	___________________________________________________________________________________________________________
		public string getString (string key)
		{
			return Convert.ToString (get (key));
		}

		public long getLong (string key)
		{
			return Convert.ToInt64 (get (key));
		}

		public bool getBool (string key)
		{
			return Convert.ToBoolean (get (key));
		}

		/// <summary>The value as last applied, else the field's default.</summary>
		private object get (string key)
		{
			SOLNOTECAttribute attribute;
			object value;
			if (Attributes.TryGetValue (key, out attribute))
				return attribute.Value;
			return defaults.TryGetValue (key, out value) ? value : null;
		}

		/// <summary>Stores an applied value, Changed when it differs from the value before.</summary>
		public void set (string key, object value)
		{
			var before = get (key);
			Attributes [key] = new SOLNOTECAttribute { Value = value, Changed = !Equals (before, value) };
		}
	}
}
