/*
 * Builds syringe objects and the lists used to pick them, through one shared factory instance.
 * GenerateSyringeByType turns a syringe type and optional geometry into a Syringe, filling any
 * missing value from a per-type default. Throughout, double.NaN means "not supplied", both in the
 * New* properties and in the method's optional parameters. DeviceTypes maps type ints to labels
 * from DeviceTypeList. PumpSpecificSyringeTypes narrows the syringe choices to the current
 * SelectedPumpType, and setting that property also raises a change notification for the narrowed
 * list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using GeneralServices;

namespace CalsaLin
{
    public class SyringeFactory : FactoryBase<SyringeConfig, ISyringe>
    {

        #region Factory Singleton


        /// <summary>
        /// Private, so the object held by instance is the only SyringeFactory that can exist.
        /// </summary>
        private SyringeFactory()
        {
        }
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory delegate once, on the first read of
        /// Instance, and hands every later caller that same object.
        /// </summary>
        private static readonly Lazy<SyringeFactory> instance = new Lazy<SyringeFactory>(() => new SyringeFactory());

        public static SyringeFactory Instance => instance.Value;
        #endregion

        /// <summary>
        /// Starts as NaN, meaning unset, like the two properties below. Unlike them it is a plain
        /// auto-property, so setting it raises no change notification.
        /// </summary>
        public double NewMaxVolume { get; set; } = double.NaN;

        /// <summary>
        /// Backing field that starts as NaN. The property below writes it through SetAndNotify so
        /// that listeners hear about the change.
        /// </summary>
        private double _newInnerDiameter = double.NaN;
        public double NewInnerDiameter { get => _newInnerDiameter; set => SetAndNotify(ref _newInnerDiameter, value); }
        private double _newPistonStroke = double.NaN;
        public double NewPistonStroke { get => _newPistonStroke; set => SetAndNotify(ref _newPistonStroke, value); }


        /// <summary>
        /// Source for DeviceTypes, and each entry is built with true as its second argument. The
        /// property is settable, so replacing the list changes what DeviceTypes returns.
        /// Cetoni_HP_10ml has a build case and appears in the pump lists, but it is not in this
        /// list, so it never shows up in DeviceTypes.
        /// </summary>
        public override IList<SyringeConfig> DeviceTypeList { get; set; } = new List<SyringeConfig>()
        {
                new SyringeConfig(SyringeConfig.EnumTypes.SS_8ml,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Cetoni_XL_10ml,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Cetoni_HP_5ml,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Cetoni_HP_3ml,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Cetoni_LP_1ml,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Cetoni_UHP_10ml,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Harvard_2_5ml,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Harvard_8ml,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Chemyx_6ml ,true),
                new SyringeConfig(SyringeConfig.EnumTypes.Chemyx_20ml,true),
                new SyringeConfig (SyringeConfig.EnumTypes.ISCO_65,true),
                new SyringeConfig (SyringeConfig.EnumTypes.ISCO_260,true),
                new SyringeConfig (SyringeConfig.EnumTypes.Hamilton_500µL,true),
                new SyringeConfig (SyringeConfig.EnumTypes.Hamilton_100µL,true),
                new SyringeConfig (SyringeConfig.EnumTypes.Hamilton_1mL,true),
                new SyringeConfig (SyringeConfig.EnumTypes.SETonic_2_5ml,true),
                new SyringeConfig (SyringeConfig.EnumTypes.SETonic_1ml,true),
                new SyringeConfig (SyringeConfig.EnumTypes.SETonic_500µl,true),
                new SyringeConfig (SyringeConfig.EnumTypes.Custom,true),
        };





        /// <summary>
        /// Builds a new dictionary on every read by walking DeviceTypeList. An empty list gives an
        /// empty dictionary. Dictionary.Add throws ArgumentException if two entries return the same
        /// GetTypeInt.
        /// </summary>
        public override IDictionary<int, string> DeviceTypes
        {
            get
            {
                var dict = new Dictionary<int, string>();
                foreach (var syringeType in DeviceTypeList)
                {
                    dict.Add(syringeType.GetTypeInt(), syringeType.GetLabel());
                }

                return dict;
            }
        }
        /// <summary>
        /// Returns true in every case, with no checks.
        /// </summary>
        public override bool CanConfigDeviceConnect()
        {
            return true;
        }

        /// <summary>
        /// Stores the value in NewType before the sign test, so a negative value is recorded as
        /// well.
        /// </summary>
        public override void ResetFromDeviceType(int typeValue)
        {
            NewType = typeValue;
            if (NewType < 0)
            {
                return;
            }
        }

        /// <summary>
        /// Converts a display label back to an enum value through its Description. On success,
        /// NewType gets that value's int and the method returns true. If the lookup or the cast
        /// throws, nothing is assigned, the error is logged as critical and the method returns
        /// false.
        /// </summary>
        public override bool SetConfigDeviceType(string devType)
        {
            try
            {
                var matched = (SyringeConfig.EnumTypes)EnumHelper.FromDescription(devType, typeof(SyringeConfig.EnumTypes));
                NewType = (int)matched;
                return true;
            }
            catch (Exception e)
            {
                ErrorLogger.Critical("Error setting Syringe Type: " + devType, e, "SYSTEM", true);
                return false;
            }
        }


        /// <summary>
        /// Any argument left as NaN is treated as not supplied. Fixed-size types override diameter
        /// and stroke one by one and ignore maxVolume. ISCO, Hamilton and SETonic types pick a
        /// whole argument set by precedence. Custom behaves like the fixed-size types.
        /// </summary>
        public ISyringe GenerateSyringeByType(SyringeConfig.EnumTypes syringeType, double innerDiameter = double.NaN, double pistonStroke = double.NaN, double maxVolume = double.NaN)
        {
            ISyringe result = null;
            switch (syringeType)
            {

                case SyringeConfig.EnumTypes.Cetoni_XL_10ml:
                    // Each value falls back on its own. For example, innerDiameter 12 with
                    // pistonStroke NaN gives Syringe(desc, 12, 130).
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 10d, !double.IsNaN(pistonStroke) ? pistonStroke : 130d);
                    break;
                case SyringeConfig.EnumTypes.Cetoni_HP_10ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 14.7, !double.IsNaN(pistonStroke) ? pistonStroke : 61d);
                    break;
                case SyringeConfig.EnumTypes.Cetoni_HP_5ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 10.404, !double.IsNaN(pistonStroke) ? pistonStroke : 58.51);
                    break;
                case SyringeConfig.EnumTypes.Cetoni_HP_3ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 8.00289, !double.IsNaN(pistonStroke) ? pistonStroke : 61d);
                    break;
                case SyringeConfig.EnumTypes.Cetoni_LP_1ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 4.60659, !double.IsNaN(pistonStroke) ? pistonStroke : 60d);
                    break;
                case SyringeConfig.EnumTypes.Cetoni_UHP_10ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 14.704, !double.IsNaN(pistonStroke) ? pistonStroke : 58.89);
                    break;
                case SyringeConfig.EnumTypes.SS_8ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 6.5147, !double.IsNaN(pistonStroke) ? pistonStroke : 60d);
                    break;
                case SyringeConfig.EnumTypes.Harvard_2_5ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 4.75, !double.IsNaN(pistonStroke) ? pistonStroke : 120d);
                    break;
                case SyringeConfig.EnumTypes.Harvard_8ml:
                    // The fourth argument is hard-coded to NaN here, so a caller's maxVolume has
                    // no effect, as in the other fixed-size cases.
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 9.525, !double.IsNaN(pistonStroke) ? pistonStroke : 112.4, double.NaN);
                    break;
                case SyringeConfig.EnumTypes.Chemyx_6ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 9.53, !double.IsNaN(pistonStroke) ? pistonStroke : 86d);
                    break;
                case SyringeConfig.EnumTypes.Chemyx_20ml:
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 19.13, !double.IsNaN(pistonStroke) ? pistonStroke : 86d);

                    break;
                case SyringeConfig.EnumTypes.ISCO_65:
                    // Precedence runs as follows. Diameter plus stroke wins; otherwise diameter
                    // plus maxVolume is used, with stroke passed as NaN; otherwise every supplied
                    // value is dropped for the defaults 250 and 67.97. For example, stroke alone,
                    // or maxVolume without a diameter, still yields the defaults.
                    if (!double.IsNaN(innerDiameter) && !double.IsNaN(pistonStroke))
                        result = new Syringe(syringeType.Description(), innerDiameter, pistonStroke);
                    else if (!double.IsNaN(innerDiameter) && !double.IsNaN(maxVolume))
                        result = new Syringe(syringeType.Description(), innerDiameter, double.NaN, maxVolume);
                    else
                        result = new Syringe(syringeType.Description(), 250d, double.NaN, 67.97);
                    break;
                case SyringeConfig.EnumTypes.ISCO_260:
                    // Same precedence as ISCO_65; only the fallback fourth value differs.
                    if (!double.IsNaN(innerDiameter) && !double.IsNaN(pistonStroke))
                        result = new Syringe(syringeType.Description(), innerDiameter, pistonStroke);
                    else if (!double.IsNaN(innerDiameter) && !double.IsNaN(maxVolume))
                        result = new Syringe(syringeType.Description(), innerDiameter, double.NaN, maxVolume);
                    else
                        result = new Syringe(syringeType.Description(), 250d, double.NaN, 266.05);
                    break;
                case SyringeConfig.EnumTypes.Hamilton_100µL:
                    // The Hamilton and SETonic cases below repeat the ISCO precedence with their
                    // own fallbacks. For example, Hamilton_100µL with innerDiameter 1.5 and
                    // maxVolume 0.2 gives Syringe(desc, 1.5, NaN, 0.2), while innerDiameter 1.5
                    // alone gives Syringe(desc, 1.46, NaN, 0.1).
                    if (!double.IsNaN(innerDiameter) && !double.IsNaN(pistonStroke))
                        result = new Syringe(syringeType.Description(), innerDiameter, pistonStroke);
                    else if (!double.IsNaN(innerDiameter) && !double.IsNaN(maxVolume))
                        result = new Syringe(syringeType.Description(), innerDiameter, double.NaN, maxVolume);
                    else
                        result = new Syringe(syringeType.Description(), 1.46, double.NaN, 0.1);
                    break;
                case SyringeConfig.EnumTypes.Hamilton_500µL:
                    if (!double.IsNaN(innerDiameter) && !double.IsNaN(pistonStroke))
                        result = new Syringe(syringeType.Description(), innerDiameter, pistonStroke);
                    else if (!double.IsNaN(innerDiameter) && !double.IsNaN(maxVolume))
                        result = new Syringe(syringeType.Description(), innerDiameter, double.NaN, maxVolume);
                    else
                        result = new Syringe(syringeType.Description(), 3.251, double.NaN, 0.5);
                    break;
                case SyringeConfig.EnumTypes.Hamilton_1mL:
                    if (!double.IsNaN(innerDiameter) && !double.IsNaN(pistonStroke))
                        result = new Syringe(syringeType.Description(), innerDiameter, pistonStroke);
                    else if (!double.IsNaN(innerDiameter) && !double.IsNaN(maxVolume))
                        result = new Syringe(syringeType.Description(), innerDiameter, double.NaN, maxVolume);
                    else
                        result = new Syringe(syringeType.Description(), 4.608, double.NaN, 1d);
                    break;
                case SyringeConfig.EnumTypes.SETonic_2_5ml:
                    if (!double.IsNaN(innerDiameter) && !double.IsNaN(pistonStroke))
                        result = new Syringe(syringeType.Description(), innerDiameter, pistonStroke);
                    else if (!double.IsNaN(innerDiameter) && !double.IsNaN(maxVolume))
                        result = new Syringe(syringeType.Description(), innerDiameter, double.NaN, maxVolume);
                    else
                        result = new Syringe(syringeType.Description(), 7.283, double.NaN, 2.5);
                    break;
                case SyringeConfig.EnumTypes.SETonic_1ml:
                    if (!double.IsNaN(innerDiameter) && !double.IsNaN(pistonStroke))
                        result = new Syringe(syringeType.Description(), innerDiameter, pistonStroke);
                    else if (!double.IsNaN(innerDiameter) && !double.IsNaN(maxVolume))
                        result = new Syringe(syringeType.Description(), innerDiameter, double.NaN, maxVolume);
                    else
                        result = new Syringe(syringeType.Description(), 4.606, double.NaN, 1d);
                    break;
                case SyringeConfig.EnumTypes.SETonic_500µl:
                    if (!double.IsNaN(innerDiameter) && !double.IsNaN(pistonStroke))
                        result = new Syringe(syringeType.Description(), innerDiameter, pistonStroke);
                    else if (!double.IsNaN(innerDiameter) && !double.IsNaN(maxVolume))
                        result = new Syringe(syringeType.Description(), innerDiameter, double.NaN, maxVolume);
                    else
                        result = new Syringe(syringeType.Description(), 3.257, double.NaN, 0.5);
                    break;
                case SyringeConfig.EnumTypes.Custom:
                    // Overrides work value by value, with fallbacks of 100 for diameter and 1 for
                    // stroke.
                    result = new Syringe(syringeType.Description(), !double.IsNaN(innerDiameter) ? innerDiameter : 100d, !double.IsNaN(pistonStroke) ? pistonStroke : 1d);
                    break;
                // Any enum value without a case ends up here, so a new SyringeConfig type needs
                // its own case or it throws MissingFieldException.
                default:
                    throw new System.MissingFieldException("Syringe " + syringeType.Description() + " type not found, you need to create a case for this syringe in the factory");
            }

            // Never null at this point, because every case assigns result and the default case
            // throws.
            return result;


        }


        /// <summary>
        /// Until it is set, this holds the enum's zero value, which then selects a list in the
        /// switch below.
        /// </summary>
        private PumpConfig.EnumTypes _selectedPumpType;
        public PumpConfig.EnumTypes SelectedPumpType
        {
            get => _selectedPumpType;
            set
            {
                SetAndNotify(ref _selectedPumpType, value);
                // Called on every set, after SetAndNotify, so that bindings re-read the filtered
                // list whenever the pump type is assigned.
                OnPropertyChanged(nameof(PumpSpecificSyringeTypes));
            }
        }

        /// <summary>
        /// Returns a new dictionary on every read, keyed by the syringe enum's int with its
        /// Description as the value. The keys match the ones DeviceTypes uses.
        /// </summary>
        public IDictionary<int, string> PumpSpecificSyringeTypes
        {
            get
            {
                switch (SelectedPumpType)
                {
                    case PumpConfig.EnumTypes.ISCO:
                        // ISCO pumps are offered only the two ISCO syringes.
                        return new Dictionary<int, string>
                {
                        { (int)SyringeConfig.EnumTypes.ISCO_65, SyringeConfig.EnumTypes.ISCO_65.Description() },
                        { (int)SyringeConfig.EnumTypes.ISCO_260, SyringeConfig.EnumTypes.ISCO_260.Description() }
                };
                    // These three pump types share one list. It leaves out both ISCO syringes and
                    // every Cetoni syringe except Cetoni_LP_1ml.
                    case PumpConfig.EnumTypes.HarvardDouble:
                    case PumpConfig.EnumTypes.HarvardSingle:
                    case PumpConfig.EnumTypes.Chemyx:
                        return new Dictionary<int, string>
                        {
                            { (int)SyringeConfig.EnumTypes.Hamilton_500µL, SyringeConfig.EnumTypes.Hamilton_500µL.Description() },
                            { (int)SyringeConfig.EnumTypes.Hamilton_100µL, SyringeConfig.EnumTypes.Hamilton_100µL.Description() },
                            { (int)SyringeConfig.EnumTypes.Hamilton_1mL, SyringeConfig.EnumTypes.Hamilton_1mL.Description() },
                            { (int)SyringeConfig.EnumTypes.Chemyx_6ml, SyringeConfig.EnumTypes.Chemyx_6ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Chemyx_20ml, SyringeConfig.EnumTypes.Chemyx_20ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_LP_1ml, SyringeConfig.EnumTypes.Cetoni_LP_1ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_2_5ml, SyringeConfig.EnumTypes.SETonic_2_5ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_1ml, SyringeConfig.EnumTypes.SETonic_1ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_500µl, SyringeConfig.EnumTypes.SETonic_500µl.Description() },
                            { (int)SyringeConfig.EnumTypes.Harvard_2_5ml, SyringeConfig.EnumTypes.Harvard_2_5ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Harvard_8ml, SyringeConfig.EnumTypes.Harvard_8ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SS_8ml, SyringeConfig.EnumTypes.SS_8ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Custom, SyringeConfig.EnumTypes.Custom.Description() }
                        };
                    // Cetoni pumps get every syringe except the ISCO ones.
                    case PumpConfig.EnumTypes.Cetoni:
                        return new Dictionary<int, string>
                        {
                            { (int)SyringeConfig.EnumTypes.Cetoni_XL_10ml, SyringeConfig.EnumTypes.Cetoni_XL_10ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_HP_10ml, SyringeConfig.EnumTypes.Cetoni_HP_10ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_HP_5ml, SyringeConfig.EnumTypes.Cetoni_HP_5ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_HP_3ml, SyringeConfig.EnumTypes.Cetoni_HP_3ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_LP_1ml, SyringeConfig.EnumTypes.Cetoni_LP_1ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_UHP_10ml, SyringeConfig.EnumTypes.Cetoni_UHP_10ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Chemyx_6ml, SyringeConfig.EnumTypes.Chemyx_6ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Chemyx_20ml, SyringeConfig.EnumTypes.Chemyx_20ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Hamilton_500µL, SyringeConfig.EnumTypes.Hamilton_500µL.Description() },
                            { (int)SyringeConfig.EnumTypes.Hamilton_100µL, SyringeConfig.EnumTypes.Hamilton_100µL.Description() },
                            { (int)SyringeConfig.EnumTypes.Hamilton_1mL, SyringeConfig.EnumTypes.Hamilton_1mL.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_2_5ml, SyringeConfig.EnumTypes.SETonic_2_5ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_1ml, SyringeConfig.EnumTypes.SETonic_1ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_500µl, SyringeConfig.EnumTypes.SETonic_500µl.Description() },
                            { (int)SyringeConfig.EnumTypes.Harvard_2_5ml, SyringeConfig.EnumTypes.Harvard_2_5ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Harvard_8ml, SyringeConfig.EnumTypes.Harvard_8ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SS_8ml, SyringeConfig.EnumTypes.SS_8ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Custom, SyringeConfig.EnumTypes.Custom.Description() }


                        };
                    // Any other pump type gets the full set, including Cetoni_HP_10ml and both
                    // ISCO syringes.
                    default:
                        return new Dictionary<int, string>
                        {
                            { (int)SyringeConfig.EnumTypes.Cetoni_XL_10ml, SyringeConfig.EnumTypes.Cetoni_XL_10ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_HP_10ml, SyringeConfig.EnumTypes.Cetoni_HP_10ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_HP_5ml, SyringeConfig.EnumTypes.Cetoni_HP_5ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_HP_3ml, SyringeConfig.EnumTypes.Cetoni_HP_3ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_LP_1ml, SyringeConfig.EnumTypes.Cetoni_LP_1ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Cetoni_UHP_10ml, SyringeConfig.EnumTypes.Cetoni_UHP_10ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Chemyx_6ml, SyringeConfig.EnumTypes.Chemyx_6ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Chemyx_20ml, SyringeConfig.EnumTypes.Chemyx_20ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Hamilton_500µL, SyringeConfig.EnumTypes.Hamilton_500µL.Description() },
                            { (int)SyringeConfig.EnumTypes.Hamilton_100µL, SyringeConfig.EnumTypes.Hamilton_100µL.Description() },
                            { (int)SyringeConfig.EnumTypes.Hamilton_1mL, SyringeConfig.EnumTypes.Hamilton_1mL.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_2_5ml, SyringeConfig.EnumTypes.SETonic_2_5ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_1ml, SyringeConfig.EnumTypes.SETonic_1ml.Description() },
                            { (int)SyringeConfig.EnumTypes.SETonic_500µl, SyringeConfig.EnumTypes.SETonic_500µl.Description() },
                            { (int)SyringeConfig.EnumTypes.Harvard_2_5ml, SyringeConfig.EnumTypes.Harvard_2_5ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Harvard_8ml, SyringeConfig.EnumTypes.Harvard_8ml.Description() },
                            { (int)SyringeConfig.EnumTypes.ISCO_65, SyringeConfig.EnumTypes.ISCO_65.Description() },
                            { (int)SyringeConfig.EnumTypes.ISCO_260, SyringeConfig.EnumTypes.ISCO_260.Description() },
                            { (int)SyringeConfig.EnumTypes.SS_8ml, SyringeConfig.EnumTypes.SS_8ml.Description() },
                            { (int)SyringeConfig.EnumTypes.Custom, SyringeConfig.EnumTypes.Custom.Description() }
                        };
                }
            }
        }
    }
}
