using System.ComponentModel;
using System.Windows;

namespace GeneralServices;

/// <summary>
/// Abstract class to inherit from when providing models / view models with notification / binding capabilities
/// </summary>
public abstract class NotifiableBase : INotifyPropertyChanged, IDisposable
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Implements the property "setter" pattern and invokes the PropertyChanged event if a value has been changed.</summary>
    /// <param name="storage">Property field.</param>
    /// <param name="value">New value.</param>
    /// <param name="propertyName">Name of the property used to notify listeners. This
    /// value is optional and can be provided automatically when invoked from compilers
    /// that supports CallerMemberName.</param>
    /// <param name="ignoreEquals">Should check if value is same before setting at all.</param>
    /// <returns>True if value was changed, false if existing value matched
    /// desired value and was not set.</returns>
    protected bool SetAndNotify<T>
        (ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null, bool ignoreEquals = false)
    {
        if (!ignoreEquals && Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Raised with a null sender because no instance is involved.
    /// </summary>
    protected static bool SetAndNotifyStatic<T>
         (ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        if (Equals(storage, value))
        {
            return false;
        }

        storage = value;
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Raises PropertyChanged, on the UI thread when an application dispatcher exists
    /// </summary>
    /// <param name="propertyName"></param>
    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // Copying the handler keeps a concurrent unsubscribe from nulling it between the check and
        // the call.
        var handler = PropertyChanged;
        if (handler == null)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null)
        {
            if (dispatcher.CheckAccess())
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return;
            }

            // Off the UI thread the event is queued, so listeners may not have run when this
            // method returns.
            dispatcher.BeginInvoke(new Action(() =>
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }));
            return;
        }

        // Without a WPF application the event is raised on the calling thread.
        handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static event PropertyChangedEventHandler StaticPropertyChanged;

    protected static void NotifyStaticPropertyChanged(string propertyName)
    {
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Creates all command related properties in the current model
    /// </summary>
    protected virtual void CreateCommands()
    {
    }

    private bool disposed;

    public NotifiableBase()
    {
        // This virtual call runs before derived constructor bodies, so overrides must not rely on
        // fields those constructors set.
        CreateCommands();
    }

    /// <summary>
    /// Removes all event handlers attached to this instance --- with the help of reflection
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Calls NotifyPropertyChanged for all properties on anything subscribed to this class instance
    /// </summary>
    public virtual void RefreshAllProperties()
    {
        // An empty property name tells bindings that every property changed. This raises on the
        // calling thread with no dispatcher hop.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    #region IDisposable
    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls no-ops.
        if (!disposed)
        {
            if (disposing)
            {
                //Manually removing all handlers in every class is both incredibly error prone and a LOT of code which would bloat every class in this project.
                //So we accept using reflection
                EventHelper.RemoveAllEventHandlers(this);
            }

            disposed = true;
        }
    }
    #endregion
}
