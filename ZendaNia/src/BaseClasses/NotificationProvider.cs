namespace ZendaNia.BaseClasses
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Base of the bindable classes.
    /// </summary>
    public class NotificationProvider : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name defaults to the calling property's.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The tag log lines begin with, e.g. "MainViewModel.InitializeDevices"; the method
        /// defaults to the caller's name.
        /// </summary>
        public static string MethodName(string className, [CallerMemberName] string method = null)
        {
            return $"{className}.{method}";
        }
    }
}
