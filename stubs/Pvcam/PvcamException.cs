// Stands in for the PVCAM SDK's error: raised when a camera is not there, is already open, or is
// lost while acquiring.
namespace Pvcam;

public class PvcamException : Exception
{
    public PvcamException(string message) : base(message)
    {
    }
}
