/*
 * Declares a microscope that owns XY stage, Z stage, objective turret and cube slider components,
 * named position tables, and calls to send commands, check busy state and connection, stop, and
 * move to an auto-staging step. Each IMicroscopeComponent holds a nullable back-reference to its
 * parent microscope, along with parsers for setup, info and query responses.
 */
namespace CalsaLin
{
    public interface IMicroscope : IDeviceBase
    {
        XYStageBase XYStage { get; set; }
        ZStageBase ZStage { get; set; }
        ObjectiveTurretBase ObjectiveTurret { get; set; }
        CubeSliderBase CubeSlider { get; set; }

        /// <summary>
        /// All three position tables are nullable and map a name to a pair of doubles.
        /// </summary>
        Dictionary<string, Tuple<double, double>>? XYStageLocations { get; set; }
        Dictionary<string, Tuple<double, double>>? ZStageObjectivePositions { get; set; }
        Dictionary<string, Tuple<double, double>>? FilterCubeLightPositions { get; set; }

        event EventHandler ComponentsUpdated;

        AutoStagingStep SelectedStagingStep { get; set; }

        /* Sends query message to either XY Stage, Z Stage, Objective Turret, or Cube Turret. */
        /* Expect Response */
        ICollection<IMicroscopeComponent> GetVerifiedComponents();
        string SendCommand(string command);

        bool IsAnythingBusy();
        bool VerifyConnection();
        void EmergencyStop();

        bool MoveComponents(AutoStagingStep targetStageStep);

        void InitializeComponents();
    }

    public interface IMicroscopeComponent : IDeviceBase
    {
        /* Parent microscope interface */
        public int MotorAddress { get; }
        IMicroscope? ParentMicroscope { get; set; }
        bool IsSetupComplete { get; set; }
        bool IsConnected { get; set; }
        double LastConnectionCheck { get; set; }
        string SerialQueryLetter { get; }

        bool ParseSetupMessage(string message);
        bool ParseInfoMessage(string message, string axis);
        bool ParseValuesFromMessage(string query, string response);

        /// <summary>
        /// TryFindIndexInQuery gives out an int, the type TryGetValueFromIndex takes, so the two
        /// can be chained. Each reports success through its bool result.
        /// </summary>
        bool TryFindIndexInQuery(string key, string message, out int index);
        bool TryGetValueFromIndex(int index, string response, out double propValue);

        void UpdateCurrentPosition();
        bool VerifyConnection();
    }
}
