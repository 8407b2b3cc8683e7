/*
 * Base for bindable objects: a derived setter calls setProperty, which stores the value and raises
 * PropertyChanged named after the calling property via CallerMemberName.
 */
using System.ComponentModel;


using System.Runtime.CompilerServices;

namespace Money_Calendar.Licensing
{
    public class ObservableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;


        protected void setProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = null)
        {
            // The event fires even for an unchanged value, since nothing is compared.
            property = value;
            onPropertyChnaged(propertyName);
        }

        public void onPropertyChnaged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
