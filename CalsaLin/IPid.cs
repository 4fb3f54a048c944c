
/*
 * Defines a PID controller device: callers get an output from the measured input, setpoint and
 * averaged input, reset it, and read its terms or tune its gains and output limits.
 */
namespace CalsaLin
{
    public interface IPid : IDeviceBase
    { 
        double ControlVariable(double inputVar, double setPointVar, double averagedInputVar);

        void ResetPID();

        double IntegralTerm { get; }
        double ProportionalTerm { get; }
        double DerivativeTerm { get; }

        double OutputMax { get; set; }
        double OutputMin { get; set; }
        double GainProportional { get; set; }
        double GainIntegral { get; set; }
        double GainDerivative { get; set; }
    }
}
