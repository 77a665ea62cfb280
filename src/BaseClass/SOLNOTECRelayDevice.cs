/*
 * A device with a switch: isOn reports it, setClose turns it on and setOpen turns it off.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; protected set; }

        public abstract void setClose();

        public abstract void setOpen();
    }
}
