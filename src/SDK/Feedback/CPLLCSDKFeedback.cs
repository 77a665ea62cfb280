/*
 * A value that a UI element shows back to the user, such as the button of a list that is on.
 */
namespace SOLNOTEC.SDK.Feedback
{
    public class CPLLCSDKFeedback
    {
        public string Value { get; set; }
    }
}
