/*
 * Describes one syringe model as a device configuration. EnumTypes lists the known models, each
 * with display text in a Description attribute. An instance reports that text as its label and the
 * member's number as its type, in the same way as the other device configs.
 */
using System.ComponentModel;
using GeneralServices;

// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo

namespace CalsaLin;

public class SyringeConfig : DeviceConfigBase
{
    /// <summary>
    /// Member numbers follow declaration order, starting at 0 for Cetoni_XL_10ml.
    /// PumpFactory.GenerateSyringe reads saved integers by these numbers and matches saved text
    /// against the descriptions, so reordering or renaming members changes how stored values are
    /// read.
    /// </summary>
    public enum EnumTypes
    {
        [Description("Cetoni XL 10mL")] Cetoni_XL_10ml,
        [Description("Cetoni HP 10mL")] Cetoni_HP_10ml,
        [Description("Cetoni HP 5mL")] Cetoni_HP_5ml,
        [Description("Cetoni HP 3mL")] Cetoni_HP_3ml,
        [Description("Cetoni LP 1mL")] Cetoni_LP_1ml,
        [Description("Cetoni UHP 10mL")] Cetoni_UHP_10ml,
        [Description("SS 8mL")] SS_8ml,
        [Description("Harvard 2.5mL")] Harvard_2_5ml,
        [Description("Harvard 8mL")] Harvard_8ml,
        [Description("Chemyx 6mL")] Chemyx_6ml,
        [Description("Chemyx 20mL")] Chemyx_20ml,
        [Description("ISCO 65")] ISCO_65,
        [Description("ISCO 260")] ISCO_260,
        [Description("Hamilton 500µL")] Hamilton_500µL,
        [Description("Hamilton 100µL")] Hamilton_100µL,
        [Description("Hamilton 1mL")] Hamilton_1mL,
        [Description("SETonic 2.5mL")] SETonic_2_5ml,
        [Description("SETonic 1mL")] SETonic_1ml,
        [Description("SETonic 500µL")] SETonic_500µl,
        Custom //Should be last, used for futures requests.
    }

    private readonly EnumTypes Type;

    public SyringeConfig(EnumTypes type, bool enable = false) : base(enable)
    {
        Type = type;
    }

    public override string GetLabel()
    {
        return Type.Description();
    }

    /// <summary>
    /// Returns the member's number, for example 6 for SS_8ml.
    /// </summary>
    public override int GetTypeInt()
    {
        return (int)Type;
    }
}
