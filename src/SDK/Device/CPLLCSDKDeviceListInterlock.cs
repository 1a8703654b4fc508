#region Using

using System.Net.Http;

using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        /// <summary>
        /// Intercept list creation so we can pass SigType options
        /// </summary>
        protected override Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{GetDevice().Name} | Create {nameof(Extension.CPLLCSDKExtensionUIListInterlock)} \"{item}\" for {number} links");
            // Building the interlock subclass keeps the stored list castable for Current and
            // setMode; a plain button list would make both silently do nothing.
            return new Extension.CPLLCSDKExtensionUIListInterlock(GetOwner(), GetSettings().coverType, 100, item, number);
        }

        /// <summary>
        /// Route to list
        /// </summary>
        public string Current => (this._list as Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        /// <summary>
        /// Only logged and forwarded; with no interlock list the call has no effect.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(GetDevice().Name + " | set mode " + mode);
            (this._list as Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }

    }
}
