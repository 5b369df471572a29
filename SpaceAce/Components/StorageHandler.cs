/*
 * A thin wrapper over the application's isolated storage settings. Set inserts a value or
 * overwrites an existing key, and Get returns the stored object or null. The static fields are the
 * key names.
 */
using System;
using System.IO.IsolatedStorage;

namespace SpaceAce.Components
{
    public static class StorageHandler
    {
        public static string MusicEnabledName = "MusicEnabled";
        public static string SfxEnabledName   = "SfxEnabled";
        public static string HelpEnabledName  = "HelpEnabled";
        public static string FirstPlay        = "FirstPlay";

        public static string InstanceIDName   = "InstanceID";

        public static void Set(string name, object value)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(name))
            {
                IsolatedStorageSettings.ApplicationSettings[name] = value;
            }
            else
            {
                IsolatedStorageSettings.ApplicationSettings.Add(name, value);
            }
        }

        public static object Get(string name)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(name))
            {
                return IsolatedStorageSettings.ApplicationSettings[name];
            }

            // A key that was never set comes back as null, so callers must check for it before
            // casting.
            return null;
        }
    }
}
