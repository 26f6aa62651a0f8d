// Stand-in for MahApps.Metro's selection event arguments (the library is not served by the package
// registry): the type the programs' handlers take; they read nothing from it.
using System;

namespace MahApps.Metro.Controls
{
    public class TimePickerBaseSelectionChangedEventArgs<T> : EventArgs
    {
    }
}
