/*
 * The owner of an SDK device: the program that creates the device and hands itself in.
 */
namespace SOLNOTEC.Utility
{
    public interface ICPLLCOwner
    {
    }
}
