/*
 * A singleton factory that builds a virtual relative pressure sensor from two existing sensors.
 * Callers set SensorA and SensorB, directly or through the SetSensorA/SetSensorB config hooks.
 * Each assignment recomputes ConnectEnabled, which is true only while both are non-null. Connect
 * combines the pair, applies the pending grid position and nickname, and assigns a device number.
 * It then clears the nickname and both sensors, so every new build needs a fresh pair.
 */
using GeneralServices;
using PortalWebServer.Api.Data.Entities;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalsaLin
{
    public class VirtualPressureSensorFactory : FactoryBase<PressureSensorConfig, IPressureSensor>, INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy creates the single instance on the first read of Instance, and the private
        /// constructor stops other code from making more.
        /// </summary>
        static readonly Lazy<VirtualPressureSensorFactory> instance = new Lazy<VirtualPressureSensorFactory>(() => new VirtualPressureSensorFactory());
        private IPressureSensor sensorA;
        private IPressureSensor sensorB;

        public static VirtualPressureSensorFactory Instance
        {
            get => instance.Value;
        }

        public override IList<PressureSensorConfig> DeviceTypeList { get; set; } = new List<PressureSensorConfig>
        {
            new PressureSensorConfig(PressureSensorConfig.EnumTypes.VirtualRelativeSensor, true)
        };

        public override bool ConnectEnabled { get; set; }=false;
        private VirtualPressureSensorFactory()
        {
        }

        public override IDictionary<int, string> DeviceTypes
        {
            get
            {
                var lister = new Dictionary<int, string>();
                foreach (PressureSensorConfig pressureSensor in DeviceTypeList)
                {
                    // Dictionary.Add throws if two entries in DeviceTypeList report the same type
                    // int.
                    lister.Add(pressureSensor.GetTypeInt(), pressureSensor.GetLabel());
                }
                return lister;
            }
        }

        public override bool SetConfigDeviceType(string devType)
        {
            // Enum.TryParse accepts an enum name such as "VirtualRelativeSensor" and also any
            // integer string, even one that matches no defined member.
            bool parsed=Enum.TryParse(devType, out PressureSensorConfig.EnumTypes type);
            if (parsed)
            {
                NewType=(int)type;
                return true;
            }
            return false;
        }

        public override void ResetFromDeviceType(int devType)
        {
            NewType=devType;
        }

        public override bool CanConfigDeviceConnect()
        {
            switch (NewType)
            {
                case (int)PressureSensorConfig.EnumTypes.VirtualRelativeSensor:
                    return true;
                // A NewType of -1 means no type has been chosen yet, so the check refuses to
                // answer.
                case -1:
                    throw new InvalidEnumArgumentException("NewType needs to be set in Factory prior to checking connection");
                default:
                    break;
            }
            return false;
        }

        public PressureSensorManagedEventCollection Sensors { get; set; }
        /// <summary>
        /// This runs after every SensorA or SensorB assignment, so ConnectEnabled always matches
        /// the current pair.
        /// </summary>
        private void CheckEnabled()
        {
            if (SensorA is not null
                && SensorB is not null)
            {
                ConnectEnabled = true;
            }
            else
                ConnectEnabled = false;
        }
        public IPressureSensor SensorA
        {
            get { return sensorA; }
            set { sensorA = value; CheckEnabled(); }
        }

        public IPressureSensor SensorB
        {
            get { return sensorB; }
            set { sensorB = value; CheckEnabled(); }
        }
        [UseConfigProperty("SensorA")]
        public void SetSensorA(IPressureSensor sensor)
        {
            SensorA=sensor;
        }
        [UseConfigProperty("SensorB")]
        public void SetSensorB(IPressureSensor sensor)
        {
            SensorB=sensor;
        }

        public override async Task<IPressureSensor> Connect(Device device=null)
        {
            IPressureSensor pressureSensor = new VirtualRelativePressureSensor(SensorA, SensorB);
            // Both source sensors must be set before Connect is called, and ConnectEnabled reports
            // whether they are. The combined sensor counts as smart only when both sources are
            // smart.
            pressureSensor.IsSmart = SensorA.IsSmart && SensorB.IsSmart;
            pressureSensor.IsController = false;
            AuditLogger.Notice("Created Virtual Pressure Sensor","GENERAL");
            ConnectEnabled=false;
            pressureSensor.SetType(PressureSensorConfig.EnumTypes.VirtualRelativeSensor.ToString());
            pressureSensor.GridPosition=NewGridPosition;
            if (NewNickname is not null)
                pressureSensor.Nickname=NewNickname;
            NewNickname=null;
            // Setting these to null reruns CheckEnabled, which keeps ConnectEnabled false until a
            // new pair is assigned.
            SensorA=null;
            SensorB=null;
            pressureSensor.DeviceNumber=HardwareAbstraction.Instance.GetNewDeviceNumber();
            SetLoggingClass(pressureSensor);
            // All the work above runs synchronously, so the result is wrapped in a completed task.
            return await Task.FromResult(pressureSensor);
        }
    }
}
