/*
 * Abstract base for a microscope controller that holds four component references (XY stage, Z
 * stage, objective turret, cube slider) and exposes their readings to the device logging system.
 * GetDetailedPropertiesList adds one entry per loggable component property to the base list, and
 * GetLogMeasurement maps the same keys to the live component value, falling back to NaN or -1 when
 * a component is null. Connection checks, command sending and moves are left to subclasses through
 * abstract members. Three configurable dictionaries of named coordinate pairs are stored with
 * change notification, and a static helper parses integer axis limits from a text reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GeneralServices;

namespace CalsaLin;
public abstract class MicroscopeBase : DeviceBase, IMicroscope
{
    #region Fields
    private bool _areAllComponentsConnected = false;
    private double _lastConnectionCheck = 0;
    /// <summary>
    /// Each of the three dictionaries maps a name to a pair of doubles; only replacing the whole
    /// dictionary goes through the setter and its SetAndNotify call, so editing entries in place
    /// raises no notification.
    /// </summary>
    private Dictionary<string, Tuple<double, double>> _xYStageLocations = new();
    private Dictionary<string, Tuple<double, double>> _zStageObjectivePositions = new();
    private Dictionary<string, Tuple<double, double>> _filterCubeLightPositions = new();
    #endregion
    #region Construtor
    public MicroscopeBase() : base()
    {
        DeviceType = HardwareDeviceType.Microscope.Description();
        Name = Type;
        // Components created with this microscope copy its DeviceId into their ControllerId, which
        // ties them to this controller.
        IsController = true;
    }
    #endregion

    #region IDeviceBase Properties

    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Microscope;
    #endregion

    #region Events

    public virtual event EventHandler ComponentsUpdated;
    #endregion

    #region Public Properties
    public virtual AutoStagingStep SelectedStagingStep { get; set; }
    public virtual XYStageBase XYStage { get; set; }
    public virtual ZStageBase ZStage { get; set; }
    
    public virtual ObjectiveTurretBase ObjectiveTurret { get; set; }

    public virtual CubeSliderBase CubeSlider { get; set; }

    [ConfigurableProperty]
    public Dictionary<string, Tuple<double, double>> XYStageLocations
    {
        get => _xYStageLocations;
        set => SetAndNotify(ref _xYStageLocations, value);
    }

    [ConfigurableProperty]
    public Dictionary<string, Tuple<double, double>> ZStageObjectivePositions
    {
        get => _zStageObjectivePositions;
        set => SetAndNotify(ref _zStageObjectivePositions, value);
    }

    [ConfigurableProperty]
    public Dictionary<string, Tuple<double, double>> FilterCubeLightPositions
    {
        get => _filterCubeLightPositions;
        set => SetAndNotify(ref _filterCubeLightPositions, value);
    }
    #endregion

    #region IDeviceBase Methods

   

    /// <summary>
    /// Each key is the bare property name produced by nameof, so XYStage.CurrentXPosition becomes
    /// "CurrentXPosition", and the display name slot holds the component name such as "XYStage".
    /// The two TypeString entries are the only ones marked inactive by default.
    /// </summary>
    public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
    {
        var baseDict = base.GetDetailedPropertiesList();
        var dict =
            baseDict.Concat(new Dictionary<string,(bool, Units.Type, string, bool)>()
        {
            //XY Stage properties
            {nameof(XYStage.CurrentXPosition), (true, Units.Type.Length, nameof(XYStage), false) },
            {nameof(XYStage.CurrentYPosition), (true, Units.Type.Length, nameof(XYStage), false) },
            {nameof(XYStage.MinX), (true, Units.Type.Length, nameof(XYStage), false) },
            {nameof(XYStage.MaxX), (true, Units.Type.Length, nameof(XYStage), false) },
            {nameof(XYStage.MinY), (true, Units.Type.Length, nameof(XYStage), false) },
            {nameof(XYStage.MaxY), (true, Units.Type.Length, nameof(XYStage), false) },

            //Z Stage properties
            {nameof(ZStage.CurrentZPosition), (true, Units.Type.Length, nameof(ZStage), false) },
            {nameof(ZStage.MinZ), (true, Units.Type.Length, nameof(ZStage), false) },
            {nameof(ZStage.MaxZ), (true, Units.Type.Length, nameof(ZStage), false) },

            //Cube Slider properties
            {nameof(CubeSlider.CurrentCubePosition), (true, Units.Type.Any, nameof(CubeSlider), false) },
            {nameof(CubeSlider.CurrentCubeType), (true, Units.Type.Any, nameof(CubeSlider), false) },
            {nameof(CubeSlider.CurrentCubeTypeString), (false, Units.Type.Any, nameof(CubeSlider), false) },
            {nameof(CubeSlider.MinSliderValue), (true, Units.Type.Any, nameof(CubeSlider), false) },
            {nameof(CubeSlider.MaxSliderValue), (true, Units.Type.Any, nameof(CubeSlider), false) },

            //Objective Turnet properties
            {nameof(ObjectiveTurret.CurrentObjectivePosition), (true, Units.Type.Any, nameof(ObjectiveTurret), false) },
            {nameof(ObjectiveTurret.CurrentObjectiveType), (true, Units.Type.Any, nameof(ObjectiveTurret), false) },
            {nameof(ObjectiveTurret.CurrentObjectiveTypeString), (false, Units.Type.Any, nameof(ObjectiveTurret), false) },
            { nameof(ObjectiveTurret.MinTurretValue), (true, Units.Type.Any, nameof(ObjectiveTurret), false) },
            { nameof(ObjectiveTurret.MaxTurretValue), (true, Units.Type.Any, nameof(ObjectiveTurret), false) },
        });
        // Concat yields a plain key/value sequence, so it is rebuilt into a dictionary here; if
        // the base list already uses one of these names, ToDictionary throws on the duplicate key.
        return dict.ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Keys match those added by GetDetailedPropertiesList. A null stage yields NaN, a null slider
    /// or turret yields -1, and the type enums fall back to Empty cast to int. The two TypeString
    /// keys have no case here and so reach base.GetLogMeasurement.
    /// </summary>
    public override double GetLogMeasurement(string key)
    {
        return key switch
        {
            nameof(XYStage.CurrentXPosition)=>XYStage?.CurrentXPosition??double.NaN,
            nameof(XYStage.CurrentYPosition) => XYStage?.CurrentYPosition ?? double.NaN,
            nameof(XYStage.MinX) => XYStage?.MinX??double.NaN,
            nameof(XYStage.MaxX) => XYStage?.MaxX ?? double.NaN,
            nameof(XYStage.MinY) => XYStage?.MinY ?? double.NaN,
            nameof(XYStage.MaxY) => XYStage?.MaxY ?? double.NaN,

            nameof(ZStage.CurrentZPosition) => ZStage?.CurrentZPosition ?? double.NaN,
            nameof(ZStage.MinZ) => ZStage?.MinZ ?? double.NaN,
            nameof(ZStage.MaxZ) => ZStage?.MaxZ ?? double.NaN,

            nameof(CubeSlider.CurrentCubePosition) => CubeSlider?.CurrentCubePosition??-1,
            nameof(CubeSlider.CurrentCubeType) => (int)(CubeSlider?.CurrentCubeType??CubeType.Empty),
            nameof(CubeSlider.MinSliderValue) => CubeSlider?.MinSliderValue ?? -1,
            nameof(CubeSlider.MaxSliderValue) => CubeSlider?.MaxSliderValue ?? -1,

            nameof(ObjectiveTurret.CurrentObjectivePosition) => ObjectiveTurret?.CurrentObjectivePosition?? -1,
            nameof(ObjectiveTurret.CurrentObjectiveType) => (int)(ObjectiveTurret?.CurrentObjectiveType ?? ObjectiveType.Empty),
            nameof(ObjectiveTurret.MinTurretValue) => ObjectiveTurret?.MinTurretValue ?? -1,
            nameof(ObjectiveTurret.MaxTurretValue) => ObjectiveTurret?.MaxTurretValue ?? -1,

            //Default
            _ => base.GetLogMeasurement(key),
        };


    }
    /// <summary>
    /// All four component properties must be non-null, since each is dereferenced directly. Only
    /// components that are both connected and set up are returned, always in the order XY, Z,
    /// turret, slider.
    /// </summary>
    public virtual ICollection<IMicroscopeComponent> GetVerifiedComponents()
    {
        var components = new List<IMicroscopeComponent>();
        if (XYStage.IsConnected && XYStage.IsSetupComplete) components.Add(XYStage);
        if (ZStage.IsConnected && ZStage.IsSetupComplete) components.Add(ZStage);
        if (ObjectiveTurret.IsConnected && ObjectiveTurret.IsSetupComplete) components.Add(ObjectiveTurret);
        if (CubeSlider.IsConnected && CubeSlider.IsSetupComplete) components.Add(CubeSlider);
        return components;
    }
    #endregion

    #region IMicroscope Methods
    public abstract void UpdateEverything(object obj);

    public abstract string SendCommand(string command);
    public abstract void EmergencyStop();

    public abstract bool IsAnythingBusy();
    #endregion
    #region Componenent Methods
    /// <summary>
    /// Nothing in this class writes AreAllComponentsConnected or LastConnectionCheck; they are
    /// plain notifying properties for subclasses to fill.
    /// </summary>
    public bool AreAllComponentsConnected
    {
        get => _areAllComponentsConnected;
        set => SetAndNotify(ref _areAllComponentsConnected, value);
    }

    public double LastConnectionCheck
    {
        get => _lastConnectionCheck;
        set => SetAndNotify(ref _lastConnectionCheck, value);
    }

    public abstract bool VerifyConnection();

    public abstract void InitializeComponents();
    public abstract bool MoveComponents(AutoStagingStep targetStagingStep);
    #endregion

    #region Static Methods
    /// <summary>
    /// Parse out the limits from a microscope query result
    /// </summary>
    /// <param name="message"></param>
    /// <param name="minLimText"></param>
    /// <param name="maxLimText"></param>
    /// <returns></returns>
    public static Tuple<int, int> ParseOutIntAxisLimits(string message, string minLimText, string maxLimText)
    {
        // The max label must appear somewhere in the reply, or null is returned at once.
        if (!message.Contains(maxLimText)) return null;
        var lines = message.Split('\r');
        // The reply is split on carriage returns, and the first line holding both labels is used.
        var line = lines.FirstOrDefault(l => l.Contains(maxLimText) && l.Contains(minLimText));
        var parts = line?.Split(':');
        // At least three colon-separated parts are needed. With labels "Max" and "Min", the line
        // "Max: 5000 Min: -200" splits into "Max", " 5000 Min" and " -200". The first token after
        // trimming gives "5000" as the max and "-200" as the min.
        if (parts is not { Length: > 2 }) return null;
        var maxLim = parts[1].Trim()?.Split(' ').FirstOrDefault();
        var minLim = parts[2].Trim()?.Split(' ').FirstOrDefault();
        if (
            int.TryParse(maxLim, out var maxLimInt)
            && int.TryParse(minLim, out var minLimInt)
        )
            return new Tuple<int, int>(minLimInt, maxLimInt);
        // Null is returned when either token is not an integer.
        return null;
    }
    #endregion
}
