using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ConfigLib
{
    /// <summary>
    /// Process-wide settings, the counterpart of LoggerCorewrap: one "key=value" a line in a file
    /// beside the executable, named after the process (VideoUploader.cfg). The file is read on the
    /// first call and written on every change; Dispose saves and lets the next call read it again.
    /// </summary>
    public static class ConfigCorewrap
    {
        private static readonly object Lock = new object();
        private static readonly string FilePath =
            Path.Combine(AppContext.BaseDirectory, Process.GetCurrentProcess().ProcessName + ".cfg");

        private static Dictionary<string, string> _values;

        public static string _CfgGet(string key, string defaultValue = "")
        {
            lock (Lock)
            {
                return Values().TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        /// <summary>
        /// A missing key, or a value that is not a whole number, gives the default (0 when none).
        /// </summary>
        public static int _CfgGetInt(string key, int? defaultValue = null)
        {
            return int.TryParse(_CfgGet(key, null), out var value) ? value : defaultValue ?? 0;
        }

        public static void _CfgSet(string key, string value)
        {
            lock (Lock)
            {
                Values()[key] = value ?? "";
                Save();
            }
        }

        public static void _CfgSet(string key, int value)
        {
            _CfgSet(key, value.ToString());
        }

        public static void Dispose()
        {
            lock (Lock)
            {
                if (_values != null)
                {
                    Save();
                }

                _values = null;
            }
        }

        private static Dictionary<string, string> Values()
        {
            if (_values != null)
            {
                return _values;
            }

            _values = new Dictionary<string, string>();
            if (File.Exists(FilePath))
            {
                foreach (var pair in File.ReadAllLines(FilePath).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2))
                {
                    _values[pair[0]] = pair[1];
                }
            }

            return _values;
        }

        private static void Save()
        {
            File.WriteAllLines(FilePath, _values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }
}
