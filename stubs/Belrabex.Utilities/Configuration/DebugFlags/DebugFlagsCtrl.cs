// Stand-in for the maker's utility library: debug flags read from the local machine registry.
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Belrabex.Utilities.Configuration.DebugFlags
{
    /// <summary>
    /// A flag is set when HKLM\Software\Belrabex\Agent\DebugFlags has a value of that name that is
    /// a non-zero number or "true", or after <see cref="UseAllSet"/>(true).
    /// </summary>
    public static class DebugFlagsCtrl
    {
        private const string DebugFlagsKeyPath = "Software\\Belrabex\\Agent\\DebugFlags";

        private static volatile bool _allSet;

        public static void AssumeSet(string flag, Action action)
        {
            if (IsSet(flag))
            {
                action();
            }
        }

        public static bool IsSet(string flag)
        {
            if (_allSet)
            {
                return true;
            }
            if (string.IsNullOrEmpty(flag))
            {
                return false;
            }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DebugFlagsKeyPath, false))
                {
                    return key != null && IsTrue(key.GetValue(flag));
                }
            }
            catch (Exception)
            {
                // An unreadable registry leaves every flag off.
                return false;
            }
        }

        public static void UseAllSet(bool value)
        {
            _allSet = value;
        }

        public static void TimeIt(Action action, Action<Stopwatch> report)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                action();
            }
            finally
            {
                stopwatch.Stop();
                report(stopwatch);
            }
        }

        private static bool IsTrue(object value)
        {
            if (value == null)
            {
                return false;
            }
            if (value is int)
            {
                return (int)value != 0;
            }
            if (value is long)
            {
                return (long)value != 0;
            }

            string text = value.ToString().Trim();
            bool flag;
            if (bool.TryParse(text, out flag))
            {
                return flag;
            }
            long number;
            return long.TryParse(text, out number) && number != 0;
        }
    }
}
