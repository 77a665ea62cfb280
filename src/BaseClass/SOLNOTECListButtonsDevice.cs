/*
 * A device whose buttons the UI shows as a list; coverType names how the list is drawn.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; } = string.Empty;
    }
}
