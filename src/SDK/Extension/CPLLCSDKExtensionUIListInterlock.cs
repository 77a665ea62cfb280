/*
 * A button list in which one mode is on at a time: setMode turns a mode on, which turns the one
 * before it off, and Current is the mode that is on, shown through the list's feedback.
 */
using SOLNOTEC.SDK.Feedback;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKFeedback feedback, string coverType, int firstJoin, string item, int number)
            : base(feedback, coverType, firstJoin, item, number)
        {
        }

        public string Current => Feedback.Value;

        public void setMode(string mode)
        {
            Feedback.Value = mode;
        }
    }
}
