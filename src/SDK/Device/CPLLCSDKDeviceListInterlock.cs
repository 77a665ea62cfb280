/*
 * Wraps a button list whose UI list is an interlocked one, logging list creation and mode changes
 * through onConsole and passing Current and setMode through to that list.
 */
using Crestron.SimplSharpPro;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Utility;
using SOLNOTEC.SDK.Feedback;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock: CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock '{0}' create complex button list '{1}' with '{2}' UI items.", Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(feedback, _device.coverType, 100, item, number);

        }

        /// <summary>
        /// Empty when _list isn't an interlock list or its Current is null.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        public void setMode(string mode)
        {
            // Logs even when _list isn't an interlock list; the mode is then dropped.
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock '" + Name + "' complex button list mode changed to '" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }


    }
}
