// Stand-in for the host program, the control system's part and no more: it creates the driver as
// the host does, applies its setup, lists its commands and properties, runs a command (a press)
// and disposes the driver. The driver's console output goes to standard output.
using System;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Wildcard.MQTTPublish;

var creation = new DriverControllerCreationArgs ();
var driver = new Extension (creation, new DriverImplementationResources ());
driver.DefinitionChanged += (sender, e) => Console.WriteLine ("host: commands " + string.Join (" ", driver.Commands.Keys));
Console.WriteLine ("host: fields | set KEY VALUE | apply | commands | press COMMAND | quit");

string line;
while ((line = Console.ReadLine ()) != null && line.Trim () != "quit")
{
	var words = line.Trim ().Split (' ', 3);
	try
	{
		switch (words [0])
		{
			case "fields":
				foreach (var item in creation.Definition.Items)
					Console.WriteLine ($"{item.Key} ({item.Type}{(item.Required ? ", required" : "")}{(item.Type == "number" ? $" {item.Minimum}-{item.Maximum}" : "")}) = {item.Value}  [{item.Label}] {item.Help}");
				break;
			case "set":
				var field = creation.Definition.Items.First (i => i.Key == words [1]);
				var text = words.Length > 2 ? words [2] : "";
				if (field.ReadOnly)
					Console.WriteLine ("host: read-only");
				else
					field.Value = new DriverEntityValue (field.Type == "number" ? long.Parse (text) : field.Type == "boolean" ? bool.Parse (text) : (object) text);
				break;
			case "apply":
				var errors = driver.ConfigurationController.ApplyConfigurationItemValues (DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "", creation.Definition.Items.ToDictionary (i => i.Key, i => i.Value));
				Console.WriteLine (errors == null ? "host: ok" : "host: errors " + string.Join (", ", errors.Select (e => e.Key + "=" + e.Value)));
				break;
			case "commands":
				Console.WriteLine ("host: commands " + string.Join (" ", driver.Commands.Keys));
				foreach (var property in driver.Properties)
					Console.WriteLine ($"host: {property.Key} = {property.Value}");
				break;
			case "press":
				driver.Commands [words [1]] ();
				break;
			default:
				Console.WriteLine ("host: unknown command");
				break;
		}
	}
	catch (Exception ex)
	{
		Console.WriteLine ("host: " + ex.Message);
	}
}
driver.Dispose ();
