using System.Reflection;

namespace GeneralServices
{
    /// <summary>
    /// A numeric property of a device that an alert can watch, found through its
    /// NumericAlertPropertyAttribute.
    /// </summary>
    public class AlertedProperty
    {
        public AlertedProperty(PropertyInfo property, string displayName = null)
        {
            Property = property;
            DisplayName = displayName ?? property.Name;
        }

        public PropertyInfo Property { get; }

        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }

    public class RaisedAlertEventArgs : EventArgs
    {
        public RaisedAlertEventArgs(ISystemAlert alert)
        {
            Alert = alert;
        }

        public ISystemAlert Alert { get; }
    }

    public static class NumericAlertPropertyExtensions
    {
        /// <summary>
        /// The properties of the object marked with NumericAlertPropertyAttribute, named by the
        /// attribute's DisplayName or else by the property name.
        /// </summary>
        public static IEnumerable<AlertedProperty> GetNumericAlertableProperties(this IAlertedObject device)
        {
            foreach (var property in device.GetType().GetProperties())
            {
                var attribute = property.GetCustomAttribute<NumericAlertPropertyAttribute>(true);
                if (attribute != null)
                {
                    yield return new AlertedProperty(property, attribute.DisplayName);
                }
            }
        }
    }

    /// <summary>
    /// A high alert on a numeric device property: the condition holds while the value is above the
    /// threshold, and the alert raises once it has held for HoldTime seconds.
    /// </summary>
    public class NumericalAlert : ISystemAlert<double>
    {
        private DateTime? conditionSince;
        private int displayedCount;

        public Guid AlertId { get; } = Guid.NewGuid();
        public AlertType AlertType { get; set; } = AlertType.Warning;
        public string Name { get; set; }
        public string Description { get; set; }
        public double HoldTime { get; set; }
        public AlertedProperty CompareProperty { get; set; }
        public DateTime Created { get; set; } = DateTime.Now;
        public bool IsRaised { get; set; }
        public bool IsAcknowledged { get; set; }
        public bool IsEnabled { get; set; } = true;
        public double Threshold { get; set; }

        /// <summary>
        /// How many times the alert may be shown in a window before it stays silent.
        /// </summary>
        public int MaximumDisplayCount { get; set; } = 1;

        public bool AlertCondition(double value)
        {
            if (!IsEnabled || value <= Threshold)
            {
                conditionSince = null;
                return false;
            }

            conditionSince ??= DateTime.Now;
            if ((DateTime.Now - conditionSince.Value).TotalSeconds < HoldTime)
            {
                return false;
            }

            IsRaised = true;
            return true;
        }

        public bool CanDisplayAlert() => !IsAcknowledged && displayedCount < MaximumDisplayCount;

        public void AddDisplayedAlert() => displayedCount++;

        public ISystemAlert Clone() => (NumericalAlert)MemberwiseClone();

        public void Reset()
        {
            IsRaised = false;
            IsAcknowledged = false;
            conditionSince = null;
        }
    }
}
