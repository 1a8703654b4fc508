using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.Definition;

namespace SOLNOTEC.SDK.Device
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// What a button list needs from the driver that owns it: the setup, the entity whose commands
	/// and properties the host shows, the settings, and the hand-over of the apply delegate.
	/// </summary>
	public interface ICPLLCOwner
	{
		SOLNOTECDefinition nd { get; }
		DriverEntity Entity { get; }
		CPLLCSDKDeviceSettings Settings { get; }

		void establishConfiguration (DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
	}
}
