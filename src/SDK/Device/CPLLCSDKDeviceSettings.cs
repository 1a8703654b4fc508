namespace SOLNOTEC.SDK.Device
{
	//	___________________________________________________________________________________________________________
	/// <summary>
	/// A driver's fixed settings. isTesting follows the debug switch; hasUi is true unless a driver
	/// says otherwise, and false removes the properties the host shows.
	/// </summary>
	public class CPLLCSDKDeviceSettings
	{
		public bool isExtension;
		public string licenseKey;
		public string licenseBundle;
		public bool isDevice;
		public bool useSaveState;
		public string coverType;
		public string uiTitle;
		public string iconClose;
		public bool promptScreen;
		public bool promptClick;
		public bool promptFields;
		public bool promptPin;
		public bool promptAuto;
		public bool promptFeedback;
		public bool promptTileOnly;
		public bool promptPolling;
		public bool promptIcons;
		public bool defClick;
		public bool defFeedback;
		public bool defHome;
		public bool defRoom;
		public bool defTileOnly;
		public bool isTesting;
		public bool hasUi = true;
	}
}
