/*
 * A PID device that does no control of its own. ControlVariable passes the setpoint straight
 * through, and every term, gain and limit reads NaN. Logging looks these values up by key.
 */
using CalsaLin;

namespace CalsaLin
{
    class SelfPID : DeviceBase, IPid
    {
        public override string GetLogTitle() { return HALib.MakeValidFileName(Type); }
        public override string Type { get; protected set; } = "SelfPID";
        /// <summary>
        /// Each getter returns NaN and each setter discards its value, so tuning has no effect and
        /// logged terms show NaN.
        /// </summary>
        public double IntegralTerm { get {return double.NaN;} set { } }
        public double ProportionalTerm { get { return double.NaN; } set { } }
        public double DerivativeTerm { get { return double.NaN; } set { } }
        public double OutputMax { get { return double.NaN; } set { } }
        public double OutputMin { get { return double.NaN; } set { } }
        public double GainProportional { get { return double.NaN; } set { } }
        public double GainIntegral { get { return double.NaN; } set { } }
        public double GainDerivative { get { return double.NaN; } set { } }


        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Unknown;
        public override string DisplayUnits { get => ""; }
        /// <summary>
        /// The output is the setpoint unchanged and both inputs are ignored; for example, setpoint
        /// 50 with input 20 returns 50.
        /// </summary>
        public double ControlVariable(double inputVar, double setPointVar, double averagedInputVar) { return setPointVar; }
        public void ResetPID() { }

        public override void CheckAlerts() { }

        /// <summary>
        /// Keys equal to a gain or term name return NaN, and any other key falls through to the
        /// base class.
        /// </summary>
        public override double GetLogMeasurement(string key) {

            switch (key) {
                case nameof(GainProportional):      return GainProportional;
                case nameof(GainIntegral):          return GainIntegral;
                case nameof(GainDerivative):        return GainDerivative;

                case nameof(ProportionalTerm):      return ProportionalTerm;
                case nameof(IntegralTerm):          return IntegralTerm;
                case nameof(DerivativeTerm):        return DerivativeTerm;

                default:                            return base.GetLogMeasurement(key);
            }
        }
    }
}
