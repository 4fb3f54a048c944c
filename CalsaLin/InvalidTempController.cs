/*
 * Temperature controller whose Type getter logs a critical error and returns null; setting Type
 * does nothing.
 */
using GeneralServices;
using System;

namespace CalsaLin
{
    public class InvalidTempController : TemperatureControllerBase
    {
        public override string Type { get { ErrorLogger.Critical($"Type not implemented for TemperatureControllerBase", null, "TEMPERATURE"); return null; } protected set { } }


    }
}
