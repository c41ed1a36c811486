/*
 * Base for bindable models: subclasses call NotifyPropertyChanged with a property name to raise
 * PropertyChanged to any listeners.
 */
namespace SelteZa.Defs
{
    public abstract class BindingClass : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propname)
        {
            // With no subscribers the event is null, so the call does nothing.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propname));
        }
    }
}
