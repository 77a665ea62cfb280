/*
 * Shows a device's buttons as a UI list. The constructor keeps the owner and the device, then
 * builds the list through newList, which subclasses override to build another kind of list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Feedback;
using SOLNOTEC.Utility;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        public string Name { get; }

        public ICPLLCOwner Owner { get; }

        protected readonly SOLNOTECListButtonsDevice _device;

        /// the feedback that the list shows its state through
        protected readonly CPLLCSDKFeedback feedback = new CPLLCSDKFeedback();

        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            Owner = owner;
            _device = device;
            Name = device.Name;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(feedback, _device.coverType, 100, item, number);
        }
    }
}
