/*
 * Holds one device's settings as a JSON token along with a nickname, and reports nickname changes
 * through the base class's SetAndNotify.
 */
using HardwareAbstractionLayer;
using Newtonsoft.Json.Linq;
using HardwareInterfaces;
using GeneralServices;
using System.Runtime.CompilerServices;
using System.Net.Mail;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Dynamic;
using System.Collections.Concurrent;
using LabJack;
using DB_Connection;
using System.Reflection.Metadata;
using System.Windows;

namespace CalsaLin
{
    public class ConfigDevice : NotifiableBase
    {
        /// <summary>
        /// A plain auto-property, so replacing the token raises no change notification, unlike
        /// DeviceNickname.
        /// </summary>
        public JToken DeviceConfigData { get; set; }

        private string _deviceNickname;
        public string DeviceNickname
        {
            get => _deviceNickname;
            set
            {
                // Writes the backing field through SetAndNotify, passing this property's name.
                SetAndNotify(ref _deviceNickname, value, nameof(DeviceNickname), false);
            }
        }
        public bool ConnectDevice()
        {
            return true;
        }
    }
}
