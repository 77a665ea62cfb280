/*
 * A UI list of number buttons for item, drawn as coverType, whose joins start at firstJoin and
 * whose state is shown through feedback.
 */
using SOLNOTEC.SDK.Feedback;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKFeedback Feedback { get; }
        public string CoverType { get; }
        public int FirstJoin { get; }
        public string Item { get; }
        public int Number { get; }

        public CPLLCSDKExtensionUIButtonList(CPLLCSDKFeedback feedback, string coverType, int firstJoin, string item, int number)
        {
            Feedback = feedback;
            CoverType = coverType;
            FirstJoin = firstJoin;
            Item = item;
            Number = number;
        }
    }
}
