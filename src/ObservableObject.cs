using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace PrireRel {
    /// <summary>
    /// ObservableObject provides the basic implementation of the 
    /// INotifyPropertyChanged interface.
    /// </summary>
    [DataContract]
    public class ObservableObject : INotifyPropertyChanged {
        /// <summary>
        /// Raised only when Set sees a different value, on the thread that called Set.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets the field to the new value and raises PropertyChanged event
        /// </summary>
        /// <typeparam name="T">The type of the field</typeparam>
        /// <param name="field">The field to set</param>
        /// <param name="value">The new value</param>
        /// <param name="propertyName">The name of the calling property. Typically you omit this parameter and let the compiler populate it.</param>
        protected virtual bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null) {
            // CallerMemberName fills propertyName with the calling property's name, so a setter
            // can call Set(ref field, value) alone.
            return Set(propertyName, ref field, value);
        }

        /// <summary>
        /// Sets the field to the new value and raises PropertyChanged event
        /// </summary>
        /// <typeparam name="T">The type of the field</typeparam>
        /// <param name="field">The field to set</param>
        /// <param name="value">The new value</param>
        /// <param name="propertyName">The name of the property which has changed</param>
        protected bool Set<T>(string propertyName, ref T field, T value) {
            // object.Equals boxes value types and treats two nulls as equal. An unchanged value
            // raises nothing and returns false.
            if (Equals(field, value))
                return false;
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        /// <param name="propertyName">The name of the property</param>
        protected void RaisePropertyChanged(string propertyName) {
            // Copied to a local so a handler removed on another thread between the test and the
            // call cannot leave a null to invoke.
            PropertyChangedEventHandler eh = PropertyChanged;
            if (eh != null) {
                eh(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
