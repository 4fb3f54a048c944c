namespace GeneralServices
{
    /// <summary>
    /// Signature for the AlertRaised event on IAlertedObject.
    /// </summary>
    public delegate void RaisedAlertEventHandler(object sender, RaisedAlertEventArgs e);

    /// <summary>
    /// The numeric values rise with severity, from Information 0 to Critical 3.
    /// </summary>
    public enum AlertType { Information = 0, Warning = 1, Error = 2, Critical = 3 };
    public interface ISystemAlert
    {
        /// <summary>
        /// Has no setter, so an alert's identity cannot be reassigned through the interface.
        /// </summary>
        public Guid AlertId { get; }
        public AlertType AlertType { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public double HoldTime { get; set; }
        /// <summary>
        /// Has no setter. The compared property is fixed by the implementation.
        /// </summary>
        public AlertedProperty CompareProperty { get; }
        public DateTime Created { get; set; }
        public bool IsRaised { get; set; }
        public bool IsAcknowledged { get; set; }  // called shelved in IAnalytic
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Method to determine whether computed-watchdog-alarm should be displayed in a Gui Warning/Error Window.
        /// Condition that determines whether this alarm should be displayed in a Gui Warning/Error Window. 
        /// <para>For example: if alarm is designed to update on empty tube, the default might be to have 
        /// a maximum count of 1, meaning after the Warning is shown once for the related alarmed condition, it will not display again</para>
        ///</summary>
        /// <returns>bool which determines whether to display this alarm in a Gui Warning/Error Window.</returns>
        public bool CanDisplayAlert();

        /// <summary>
        /// count number of times an alert was displayed or not displayed (based on return value from method: CanDisplayAlert() 
        /// </summary>
        public void AddDisplayedAlert();

        /// <summary>
        /// Returns the non-generic interface, so callers must cast to reach Threshold.
        /// </summary>
        public ISystemAlert Clone();

        /// <summary>
        ///  returns the FlowLinx Alarm to defaults but will not clear out the description text or Display count.  Stays Enabled.
        /// </summary>
        public void Reset();
    }

    /// <summary>
    /// a GENERIC alert condition. Generic object supplies threshold values and the drive to enable .
    /// Generic Object supplies methods for determining whether the core alarm triggering condition  
    /// exists.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface ISystemAlert<T> : ISystemAlert
    {
        /// <summary>
        /// Generic Alarms must have a valid Threshold value defined
        /// </summary>
        public T Threshold { get; set; }

        /// <summary>
        /// <para>The interface method must be implemented by the class which uses this interface </para>
        /// <para>This is the condition that will decide whether an alarm should be set or not.</para>
        /// <para> For example this could be a comparison of a current pressure reading > a max flow alarm value</para>
        /// <remarks>This method was implemented as an interface even though it seemed as though a delegate would be appropriate. Interfaces are permitted to have static method signatures</remarks>
        /// </summary>
        /// <param name="value">d: some value to compare which triggers the alarm (i.e. pressure reading) </param>
        /// <returns> a boolean; when the supplied report value triggers an alarm condition this method will return true </returns>
        public bool AlertCondition(T value);
    }

    // interface IAlertedObject marks an object as having an associated alert.  For example, a sensor might have
    // a high alert
    public interface IAlertedObject
    {
        public event RaisedAlertEventHandler AlertRaised;

        public void AddAlert(ISystemAlert alarm);

        public bool RemoveAlert(ISystemAlert alarm);

        /// <summary>
        /// Checks every registered alert against the object's current state and raises AlertRaised
        /// where a condition holds.
        /// </summary>
        public void CheckAlerts();

        public void ClearAlerts();

    }

    public interface ICountable
    {
        public int Count { get; }
    }
}
