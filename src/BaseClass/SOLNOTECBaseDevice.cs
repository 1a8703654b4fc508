namespace SOLNOTEC.BaseClass
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// The device a driver stands for: its name, used in the driver's console lines, and its manual.
	/// </summary>
	public class SOLNOTECBaseDevice
	{
		public string Name { get; set; }
		public string URL { get; set; }
	}

	//	___________________________________________________________________________________________________________
	/// <summary>
	/// A device shown to the host as a list of buttons (links).
	/// </summary>
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
	}
}
