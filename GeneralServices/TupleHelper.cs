namespace GeneralServices;

public static class TupleHelper
{
    /// <summary>
    /// Emulates a common structured programming construct that is missing in this version of .NET core.
    /// <br></br>
    /// Generates a 2 parameter tuple from a Tuple of a boolean and some other type. Useful for the sake
    /// of simplifying code when working with try/catch or if/else block where if the inital status is false
    /// we have no interest in the objects returned. Generally used to prevent declaring the out value implicitly before 
    /// use, a common issue with C# handling of variable declarations outside of a try/catch block. The following example details a typical use case.
    /// <br></br>
    /// <br></br>
    /// <example>
    /// <code>
    /// bool success = TrySomething(out myNewObject);
    /// if(!success)
    ///    {
    ///    //Perform error handling
    ///    }
    ///    //Error handling should not access myNewObject as we have already ensured it is not default
    /// if(success)
    /// {
    ///    //Perform success
    /// }
    /// </code>
    /// vs.
    /// <code>
    /// var (success, myNewObject) = TrySomething();
    /// if(!success)
    ///    {
    ///    //Perform error handling
    ///    }
    ///    //Error handling should not access myNewObject as we have already self documented this with the "TryOut" method.
    /// if(success)
    /// {
    ///    //myNewObject has been asssigned by the TryOut extension method. 
    /// }
    /// </code>
    /// </example>
    /// </summary>
    public static bool TryOut<P2>(this (bool, P2) tuple, out P2 p2)
    {
        // Splits a (bool, value) tuple into the return value and an out parameter, as in "if
        // (TrySomething().TryOut(out var x))". The value is assigned whatever the flag is, so when
        // false it holds whatever the tuple carried.
        bool p1;
        (p1, p2) = tuple;
        return p1;
    }
}
