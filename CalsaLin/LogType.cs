/*
 * Lists four log kinds: System, Error, Audit and Ignore.
 */
namespace CalsaLin
{
    public enum LogType
    {
        System,
        Error,
        Audit, 
        Ignore
    }
}
