using System;

namespace CalsaLin;
/// <summary>
/// Common base for a microscope part. It links back to its parent microscope and provides
/// token-based parsing of query replies.
/// </summary>
public abstract class MicroscopeComponentBase : DeviceBase, IMicroscopeComponent
{
    #region Fields
    private int _motorAddress; 
    private bool _isSetupComplete = false;
    private bool _IsConnected = false;
    private double _lastConnectionCheck = 0;
    #endregion

    #region Constructor
    protected MicroscopeComponentBase(IMicroscope microscope)
    {
        ParentMicroscope = microscope;
        // The component takes its parent's DeviceId as its ControllerId, so the microscope passed
        // in must not be null.
        ControllerId = ParentMicroscope.DeviceId;
        
    }
    #endregion

    #region Public Properties
    public IMicroscope ParentMicroscope { get; set; }

    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.None;

    public int MotorAddress
    {
        get => _motorAddress;
        protected set => SetAndNotify(ref _motorAddress, value);
    }
    public bool IsSetupComplete
    {
        get => _isSetupComplete;
        set => SetAndNotify(ref _isSetupComplete, value);
    }

    public bool IsConnected
    {
        get => _IsConnected;
        set => SetAndNotify(ref _IsConnected, value);
    }

    public double LastConnectionCheck
    {
        get => _lastConnectionCheck;
        set => SetAndNotify(ref _lastConnectionCheck, value);
    }
   
    #endregion 

    #region Abstract Methods
    /// <summary>
    /// This method should generate the params usefull to set up the stage.
    /// For instance : Mode, acceleration, max speed...
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public abstract bool ParseSetupMessage(string message);
    public abstract string SerialQueryLetter { get; }

    /// <summary>
    /// This method should generate the params usefull to the GetInfos Methods.
    /// For instance : Limites, accleration ranges, velocity ranges...
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public abstract bool ParseInfoMessage(string message,string axis);
    /// <summary>
    /// This method should parse data from a query, as well as from the update method
    /// </summary>
    /// <param name="query"></param>
    /// <param name="response"></param>
    /// <returns></returns>
    public abstract bool ParseValuesFromMessage(string query, string response);
    


    /// <summary>
    /// This method will write the current position on the stage to the proper variable
    /// </summary>
    public abstract void UpdateCurrentPosition();


    /// <summary>
    /// Set  motion speed to max
    /// </summary>
    public abstract void SetToMaxSpeed();
    #endregion

    #region Virtual Methods

    /// <summary>
    /// Finds the position of a whole space-separated token that equals the key, ignoring case. The
    /// Contains pre-check is case-sensitive, so a key that differs only by case returns false
    /// before the loop runs.
    /// </summary>
    public virtual bool TryFindIndexInQuery(string key, string message, out int index)
    {
        if(string.IsNullOrEmpty(message) || !message.Contains(key))
        {
            index = -1;
            return false;
        }
        var parts = message.Split(' ');
        for (int i = 0; i < parts.Length; i++)
        {
            // An exact token match is required, so "X" does not match "X1".
            if (string.Equals(parts[i], key, StringComparison.InvariantCultureIgnoreCase))
            {
                index = i;
                return true;
            }
        }
        index = -1;
        return false;
    }
    /// <summary>
    /// Reads the token at the same index in the response, which pairs it with the index found in
    /// the query. On any failure the result is NaN and the method returns false.
    /// </summary>
    public virtual bool TryGetValueFromIndex(int index, string response, out double propValue)
    {
        if (string.IsNullOrEmpty(response) || index < 0)
        {
            propValue = double.NaN;
            return false;
        }
        var parts = response.Split(' ');
        if (index >= parts.Length)
        {
            propValue = double.NaN;
            return false;
        }
        // The parse uses the current culture, so the decimal separator depends on the machine's
        // locale.
        if (double.TryParse(parts[index], out propValue)) return true;
        propValue = double.NaN;
        return false;
    }

    /// <summary>
    /// Verify that the IP and Port of a given component are properly connected
    /// </summary>
    /// <returns></returns>
    public abstract bool VerifyConnection();
    #endregion

}
