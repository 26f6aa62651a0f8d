// Stand-in for MahApps.Metro's TimePicker (the library is not served by the package registry):
// a text box where the time is typed as hh:mm; SelectedTime is null while the text is no time.
using System;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class TimePicker : TextBox
    {
        private TimeSpan? _selectedTime;

        public event EventHandler<TimePickerBaseSelectionChangedEventArgs<TimeSpan?>> SelectedTimeChanged;

        public TimeSpan? SelectedTime
        {
            get => _selectedTime;
            set
            {
                if (_selectedTime == value)
                {
                    return;
                }

                _selectedTime = value;
                if (value != ParseTime(Text))
                {
                    Text = value?.ToString(@"hh\:mm") ?? "";
                }

                SelectedTimeChanged?.Invoke(this, new TimePickerBaseSelectionChangedEventArgs<TimeSpan?>());
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            SelectedTime = ParseTime(Text);
        }

        private static TimeSpan? ParseTime(string text)
        {
            return TimeSpan.TryParse(text, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1) ? time : null;
        }
    }
}
