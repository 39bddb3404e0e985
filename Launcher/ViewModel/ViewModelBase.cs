/*
 * Base for view models, supplying a DisplayName and the PropertyChanged event that WPF bindings
 * listen to.
 */
using System.ComponentModel;

namespace Launcher.ViewModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        protected ViewModelBase()
        {
            
        }
        public virtual string DisplayName { get; protected set; }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no one is subscribed; the name must match the property exactly for
        /// bindings to refresh.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }
        #endregion

        
    }

}
