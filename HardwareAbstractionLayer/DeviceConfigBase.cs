namespace CalsaLin
{
    /// <summary>
    /// One device type a factory offers: its number and label, and whether it may be picked.
    /// </summary>
    public abstract class DeviceConfigBase
    {
        private readonly bool enabled;

        protected DeviceConfigBase(bool enable)
        {
            enabled = enable;
        }

        /// <summary>The type's number, which the factory stores as NewType.</summary>
        public abstract int GetTypeInt();

        /// <summary>The type's name as the user sees it.</summary>
        public abstract string GetLabel();

        /// <summary>Disabled types are left out of the types a user can pick.</summary>
        public bool GetEnabled() => enabled;
    }
}
