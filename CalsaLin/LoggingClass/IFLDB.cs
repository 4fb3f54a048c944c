/*
 * Declares IFLDB, an internal class with no members or behaviour.
 */
using GeneralServices;
using System.Collections.Concurrent;
using System.Security.Policy;

namespace LoggingClass
{
    class IFLDB
    {
    }
}
