/*
 * Requires only a read-only Letter string from implementing types.
 */
namespace CalsaLin;

public interface ILetterDevice
{
    string Letter { get; }
}
