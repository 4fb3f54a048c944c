/*
 * Models a syringe's geometry and fill level in change-notifying properties. Inner diameter and
 * piston stroke are stored in mm. Area and the maximum volume in mL are computed from them, and
 * setting either one fills in whichever dimension is still zero. Volume drives the pixel heights
 * of the empty and filled parts of a drawn syringe, and the dispense target properties only store
 * values.
 */
using GeneralServices;
using System;

namespace CalsaLin
{
    public class Syringe : NotifiableBase, ISyringe
    {
        private double? _targetDispenseStartingVolume;
        private double? _targetDispenseEndingVolume;
        private bool _targetDispenseCompleted = false;
        private string _modelType;
        public virtual bool IsRemovable { get; set; } = true;

        #region specified in this class
        private double innerDiameter = 0;
        private double pistonStroke = 0;
        public bool Recalculating = false;

        private double volume = 0;

        public int GraphicHeight { get; set; } = 250;

        /// <summary>
        /// NaN means an argument was not given. Diameter and stroke are set before the maximum
        /// volume so that its setter can work out the one that is missing.
        /// </summary>
        public Syringe(string modelType, double innerDiameter = Double.NaN, double pistonStroke = Double.NaN, double maxVolume = Double.NaN)
        {
            SyringeModelType = modelType;
            if (!Double.IsNaN(innerDiameter))
                InnerDiameter = innerDiameter;
            if (!Double.IsNaN(pistonStroke))
                PistonStroke = pistonStroke;
            if (!Double.IsNaN(maxVolume))
                MaxVolume = maxVolume;
        }

        public double DisplayMaxVolume => Units.VolumeConversionFromBase(MaxVolume);

        /// <summary>
        /// Stored as ml (mL or ccs)
        /// </summary>
        public double MaxVolume
        {
            // mm² × mm gives mm³, and dividing by 1000 gives mL. For example, a 10 mm bore has an
            // area of 78.54 mm², and with a 60 mm stroke that gives 4712 mm³, or 4.71 mL.
            get => (Area * PistonStroke) / 1000; // mm3 OR mm2*mm
            set
            {
                // Zero is ignored. When both dimensions are already set, neither branch changes
                // anything, and the setter only raises notifications.
                if (value == 0) return;
                if (PistonStroke == 0 && Area > 0)
                {
                    // Derives the stroke from the volume: 5 mL over 78.54 mm² gives 5000 / 78.54 =
                    // 63.66 mm.
                    PistonStroke = (1000 * value) / Area;
                    AuditLogger.Debug($"Calculating Piston Stroke as {PistonStroke}mm");
                }
                else if (InnerDiameter == 0 && PistonStroke > 0)
                {
                    // Derives the bore from the volume through the Area setter: 5 mL over a 50 mm
                    // stroke gives 100 mm², which is a diameter of about 11.28 mm.
                    Area = 1000 * value / PistonStroke;
                    AuditLogger.Debug($"Calculating Area as {Area}mm^2");
                }
                OnPropertyChanged(nameof(Area));
                OnPropertyChanged(nameof(PistonStroke));
                OnPropertyChanged(nameof(MaxVolume));
                OnPropertyChanged(nameof(DisplayMaxVolume));

            }
        }

        /// <summary>
        /// Units stored as mm
        /// </summary>
        public double InnerDiameter { get => innerDiameter; set => SetAndNotify(ref innerDiameter, value); }

        /// <summary>
        /// distance piston moves within syringe (volume/Area)
        /// </summary>
        public double PistonStroke { get => pistonStroke; set => SetAndNotify(ref pistonStroke, value); }

        public decimal DisplayVolume
        {
            get => (decimal)Units.VolumeConversionFromBase(Volume);
            set => Volume = Units.VolumeConversionToBase((double)value);
        }

        public double Volume
        {
            get => volume;
            set
            {
                // The two heights and DisplayVolume are computed from Volume and have no fields of
                // their own, so each change is announced for them by hand.
                SetAndNotify(ref volume, value);
                OnPropertyChanged(nameof(EmptyHeight));
                OnPropertyChanged(nameof(FullHeight));
                OnPropertyChanged(nameof(DisplayVolume));
            }
        }

        public int EmptyHeight
        {
            // The result is clamped to 0..GraphicHeight. For example, with a height of 250, a
            // maximum of 10 and a volume of 2.5, the empty part is 250 × 7.5 / 10 = 187.5, which
            // truncates to 187 pixels.
            get => MaxVolume == 0 ? GraphicHeight : (int)Math.Min(GraphicHeight, Math.Max(0, GraphicHeight * ((MaxVolume - Volume) / MaxVolume)));
            //- If Max volume is zero, then empty height should be GraphicHeight (full empty)
            // if Max volume is 100, and volume is zero, then empty height should also equal graphicHeight.
            // - If we have 10% (10) remaining, then height should be 10%. (10/100)
            // - which is MaxHeight*(1-Volume/Max)
        }
        public int FullHeight
        {
            // The remainder of the drawn height, so 250 − 187 = 63 pixels in the example above.
            get => Math.Min(GraphicHeight, Math.Max(0, GraphicHeight - EmptyHeight));
        }


        public double Area
        {
            get
            {
                // Computed from the diameter, so it is 0 until InnerDiameter is set.
                return Math.Pow(InnerDiameter / 2, 2) * Math.PI;
            }
            set
            {
                if (value > 0)
                {
                    // The reverse of the getter: an area of 78.54 mm² gives 2 × √25 = 10 mm. A
                    // value of zero or less leaves the diameter unchanged but still raises the
                    // notifications.
                    InnerDiameter = 2 * Math.Sqrt(value / Math.PI);
                    AuditLogger.Warning($"Calculating InnerDiameter as {InnerDiameter} mm");
                }
                OnPropertyChanged(nameof(Area));
                OnPropertyChanged(nameof(PistonStroke));
                OnPropertyChanged(nameof(DisplayMaxVolume));
            }
        }
        public double PressureRating { get; set; }


        public double? TargetDispenseStartingVolume { get => _targetDispenseStartingVolume; set => SetAndNotify(ref _targetDispenseStartingVolume, value); }
        public double? TargetDispenseEndingVolume { get => _targetDispenseEndingVolume; set => SetAndNotify(ref _targetDispenseEndingVolume, value); }
        public bool TargetDispenseCompleted { get => _targetDispenseCompleted; set => SetAndNotify(ref _targetDispenseCompleted, value); }
        public string SyringeModelType { get => _modelType; set => SetAndNotify(ref _modelType, value); }
        #endregion
    }
}
