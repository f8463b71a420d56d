namespace CallaVia.Studio.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    using CallaVia.Studio.Engine.Diagnostics;

    /// <summary>
    /// Base class for view models
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Event raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raise the PropertyChanged event
        /// </summary>
        /// <param name="propertyName">Name of the changed property</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // A throwing handler stops later handlers; use OnPropertyChangedSafely when that
            // matters.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raise PropertyChanged for a single property, isolating
        /// handler exceptions per subscriber so a misbehaving
        /// observer cannot tear down sibling observers.
        /// </summary>
        protected void OnPropertyChangedSafely(string propertyName)
        {
            // Copied to a local so a concurrent unsubscribe cannot null the delegate between the
            // check and the loop.
            var handlers = PropertyChanged;
            if (handlers == null) return;
            var args = new PropertyChangedEventArgs(propertyName);
            // Each subscriber is called separately so one failure is logged and the rest still
            // run.
            foreach (PropertyChangedEventHandler handler in handlers.GetInvocationList())
            {
                try { handler(this, args); }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Error(GetType().Name + "." + propertyName, ex);
                }
            }
        }

        /// <summary>
        /// Set a property value and raise PropertyChanged if it changed
        /// </summary>
        /// <typeparam name="T">Type of the property</typeparam>
        /// <param name="storage">Reference to the storage field</param>
        /// <param name="value">New value to set</param>
        /// <param name="propertyName">Name of the property (auto-filled by CallerMemberName)</param>
        /// <returns>True if the property value changed</returns>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = "")
        {
            // Equal values return false without raising, so callers can use the result to skip
            // side effects.
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
