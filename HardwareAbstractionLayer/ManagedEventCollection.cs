/*
 * Keeps a list of devices and ties each member's events to logging while it belongs to the list.
 * The generic class wraps an ObservableCollection and forwards every list call to it. The inner
 * list's change events reach MemberCollectionChanged, which hooks or unhooks device handlers,
 * gives added devices a grid slot, tells HardwareAbstraction and relays the change to this
 * collection's subscribers. Clear unhooks devices from a snapshot instead. The non-generic base
 * lets callers treat collections of any device type alike and removes handlers on dispose.
 */
using GeneralServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace CalsaLin
{
    /// <summary>
    /// The base defaults are placeholders until a subclass overrides them: Count is -1, there are
    /// no hosted devices, and the host list is null.
    /// </summary>
    public abstract class ManagedEventCollection : IDisposable, INotifyCollectionChanged, ICountable
    {
        private bool disposed = false;

        public abstract event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Force property change for group related properties
        /// </summary>
        public abstract void RecalculateDeviceGrid();

        public virtual int Count => -1;

        public abstract IDeviceBase GetDeviceById(int id);

        public abstract int GetMaxGridPosition();

        public virtual bool IsHostedDevices() { return false; }

        public virtual IEnumerable<IDeviceBase> GetHostsFromDevices() { return null; }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            
            // The flag makes repeat calls do nothing; handlers are removed only when disposing is
            // true.
            if (!disposed)
            {
                if (disposing)
                {
                    EventHelper.RemoveAllEventHandlers(this);
                }
                disposed = true;
            }
        }

        protected ManagedEventCollection() { }
    }

    public abstract class ManagedEventCollection<T> : ManagedEventCollection, IList<T>
        where T : IDeviceBase, INotifyPropertyChanged
    {
        private ObservableCollection<T> m_list;
        private bool disposed = false;

        public ManagedEventCollection()
        {
            m_list = new ObservableCollection<T>();
            m_list.CollectionChanged += MemberCollectionChanged;
        }

        /// <summary>
        /// How to add devices
        /// </summary>
        protected virtual void OnItemAdded(T item)
        {
            item.PropertyChanged += PropertyChange;
            item.TriggerNewLog += TriggerNewLog;
            // The item is already in the inner list at this point, so GetNewGridPosition skips it
            // by DeviceId and picks the lowest slot the other devices leave free.
            item.GridPosition = GetNewGridPosition(item);

            HardwareAbstraction.Instance.TriggerDeviceAddedEvent(item);
        }

        protected virtual void OnItemRemoved(T item)
        {
            // Removes the handlers that OnItemAdded attached, so a departed device no longer
            // triggers logging.
            item.PropertyChanged -= PropertyChange;
            item.TriggerNewLog -= TriggerNewLog;

            HardwareAbstraction.Instance.TriggerDeviceRemovedEvent(item);
        }

        /// <summary>
        /// What to do when a property has changed
        /// </summary>
        protected virtual void PropertyChange(object device, PropertyChangedEventArgs ea)
        {
            try
            {
                if (device == null) return;

                if (ea.PropertyName == nameof(IDeviceBase.Name))
                    AuditLogger.Info($"Changing name of {device.GetType().Name} to {((IDeviceBase)device).Name}", "GENERAL");
                // The task is discarded, so an exception inside LogDevice does not reach the catch
                // below, which covers only the work on this thread.
                _ = Task.Run(() => LoggingControl.LogDevice((IDeviceBase)device));
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Device Property Change Error Caught!:\n", ex, "SYSTEM", true);
            }

        }
        /// <summary>
        /// Assumes the sender is an IDeviceBase; any other sender makes the cast throw.
        /// </summary>
        protected virtual void TriggerNewLog(object device, EventArgs ea) => LoggingControl.StartNewLog((IDeviceBase)device);

        /// <summary>
        /// Returns a new collection holding the same device objects without nulls; editing it does
        /// not change this list or raise its events.
        /// </summary>
        public ObservableCollection<IDeviceBase> GetCollectionCopy()
        {
            ObservableCollection<IDeviceBase> returnList = new();
            foreach (T device in m_list)
            {
                IDeviceBase dev = device;
                if (dev != null) returnList.Add(dev);
            }
            return returnList;
        }

        public override int Count => m_list.Count;
        public bool IsReadOnly => ((ICollection<T>)m_list).IsReadOnly;
        /// <summary>
        /// Setting an index raises Replace, which unhooks the old device and hooks the new one.
        /// </summary>
        public T this[int index] { get => m_list[index]; set => m_list[index] = value; }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        private void NotifyCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
        }

        private void MemberCollectionChanged(object sender, NotifyCollectionChangedEventArgs ea)
        {
            // Add, Remove and Replace are relayed and other actions are ignored here. Clear raises its
            // own Reset.
            if (ea.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (T item in ea.OldItems)
                {
                    OnItemRemoved(item);
                }
                NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, ea.OldItems, ea.OldStartingIndex));
            }
            else if (ea.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (T item in ea.NewItems)
                {
                    OnItemAdded(item);
                }
                NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, ea.NewItems));
            }
            else if (ea.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (T item in ea.OldItems)
                {
                    OnItemRemoved(item);
                }
                foreach (T item in ea.NewItems)
                {
                    OnItemAdded(item);
                }
                // Old items are unhooked before new ones are hooked, so a device put back into its
                // own slot ends up subscribed once.
                NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, ea.NewItems, ea.OldItems, ea.OldStartingIndex));
            }
        }

        public int IndexOf(T item)
        {
            return m_list.IndexOf(item);
        }
        public void Insert(int index, T item)
        {
            m_list.Insert(index, item);
        }
        public void RemoveAt(int index)
        {
            m_list.RemoveAt(index);
        }
        public void Add(T item)
        {
            m_list.Add(item);
        }
        public void Clear()
        {
            // The inner Clear raises Reset without old items, which MemberCollectionChanged
            // ignores; this snapshot is what lets each device be unhooked and announced as
            // removed.
            List<T> cleared = m_list.ToList();
            m_list.Clear();
            foreach (T item in cleared)
            {
                OnItemRemoved(item);
            }
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
        public bool Contains(T item)
        {
            foreach (T dev in m_list)
            {
                // Two objects with the same non-null DeviceId, such as both 7, count as contained;
                // otherwise the list's own equality check decides.
                if (dev.DeviceId != null && item != null && item.DeviceId != null)
                {
                    if (dev.DeviceId == item.DeviceId) return true;
                }
            }
            return m_list.Contains(item);
        }
        public void CopyTo(T[] array, int arrayIndex)
        {
            m_list.CopyTo(array, arrayIndex);
        }
        public bool Remove(T item)
        {
            return m_list.Remove(item);
        }
        public IEnumerator<T> GetEnumerator()
        {
            return m_list.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_list.GetEnumerator();
        }

        /// <summary>
        /// Gets lowest number grid spot for a new item
        /// int existing is for if this is claiming an existing spot (negative means it doesn't)
        /// </summary>
        public int GetNewGridPosition(T item, int existing = -1)
        {
            // Example: with other devices at 1, 2 and 4 the result is 3. Existing 4 is taken, so
            // it also gives 3, while existing 5 gives 5. An existing value of 0 or less is
            // ignored.
            int gridSpot = 1;
            // Leaving out the item's own DeviceId lets an item already in the list keep or reclaim
            // its slot.
            var positions = m_list.Where(dev => dev.DeviceId != item.DeviceId).Select(dev => dev.GridPosition);
            if (existing > 0 && !positions.Any(x => x == existing)) return existing;
            while (positions.Contains(gridSpot)) { gridSpot++; }
            return gridSpot;
        }

        public override int GetMaxGridPosition()
        {
            if (m_list == null || !m_list.Any()) return Count;
            // An empty list gives 0. Otherwise the result is the larger of the highest slot and
            // the count, so slots 1 and 5 give 5, and two devices both at 1 give 2.
            return Math.Max(m_list?.Max(dev => dev.GridPosition) ?? 0, Count);
        }

        /// <summary>
        /// Gives the default, null for a reference type, when no device has that id.
        /// </summary>
        public override IDeviceBase GetDeviceById(int id) => m_list.FirstOrDefault(dev => dev.DeviceId == id);


        public override void RecalculateDeviceGrid()
        {
            foreach (T item in m_list)
            {
                // Devices not derived from NotifiableBase are skipped.
                if (item is NotifiableBase notifiable) notifiable.RefreshAllProperties();
            }
        }

        public override IEnumerable<IDeviceBase> GetHostsFromDevices()
        {
            List<IDeviceBase> returnList = new();
            foreach (IDeviceBase dev in m_list)
            {
                if (dev is IHostedDevice) returnList.Add(dev);
            }
            // Distinct uses the hosts' default equality, so a host serving several devices appears
            // once.
            return returnList.Select(x => ((IHostedDevice)x).Host).Distinct();
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Detaches from the inner list before the base removes this instance's
                    // handlers; when disposing is false, only the flag is set.
                    m_list.CollectionChanged -= MemberCollectionChanged;
                    base.Dispose(disposing);
                }
                disposed = true;
            }
        }
    }
}
