/*
 * Holds a fragment group's ppe, auditory and camera values plus a start date and time. The date
 * and the time each pair with a flag recording whether it has been set, and the setters raise that
 * flag. Setup copies every field, flags included, and the string methods format the group's
 * identifiers.
 */
using System;

namespace VideoConverter
{
	public class ItemConfig 
	{
		public bool date_valid;
		public DateTime _date;

		public bool time_valid;
		public TimeSpan _time;

		public string ppe;
		public string auditory;
		public int camera;

		public ItemConfig()
		{
			date_valid = false;
			time_valid = false;

			ppe = null;
			auditory = null;
			camera = 0;
		}

		public ItemConfig(ItemConfig c)
		{
			Setup(c);
		}

		public DateTime date
		{
			get => _date;
			set
			{
				date_valid = true;
				if (date_valid)
				{
					_date = value;
				}
			}
		}

		public TimeSpan time
		{
			get => _time;
			set
			{
				time_valid = true;
				if (time_valid)
				{
					_time = value;
				}
			}
		}

		public void Setup(ItemConfig c)
		{
			_date = c._date;
			date_valid = c.date_valid;

			_time = c._time;
			time_valid = c.time_valid;

			ppe = c.ppe;
			auditory = c.auditory;
			camera = c.camera;
		}

		/// <summary>
		/// Valid only when ppe and auditory are non-empty and both date and time have been set.
		/// </summary>
		public bool IsValid()
		{
			if ((ppe == null) || (ppe == ""))
			{
				return false;
			}

			if ((auditory == null) || (auditory == ""))
			{
				return false;
			}

			if (date_valid == false || time_valid == false)
			{
				return false;
			}
			return true;
		}

		public string GetId()
		{
			// Numbers are zero-padded to four digits and the camera is shown one-based, e.g. ppe
			// "12" and camera 0 give "ППЭ 0012 ... Камера 1".
			return $"ППЭ {ppe.PadLeft(4, '0')} Аудитория {auditory.PadLeft(4, '0')} Камера {camera + 1} " + $"{date.Date + time:yyyy-MM-dd HH:mm}";
		}

		public string GetGid()
		{
			if (ppe == null || auditory == null)
			{
				return "";
			}
			return $"ППЭ {ppe.PadLeft(4, '0')} Аудитория {auditory.PadLeft(4, '0')} Камера {camera + 1}";
		}

		public string GetTimeStamp()
		{
			if (IsValid())
			{
				// The leading space separates the stamp from the Id it is appended to.
				return $" {date.Date + time:yyyy-MM-dd HH:mm}";
			}

			return "";
		}
	}
}
