/*
 * Keeps the application's per-user settings as named values in the current user's registry hive,
 * almost all beneath the path held in the static SyncDriveRootKey. Each property maps one value
 * name to a typed read or write through the internal getstring/getBool/getInt and
 * setstring/setBool/setInt helpers. Those helpers fall back to a default when the key or value is
 * absent, and they create the key on write. Most properties go to the registry on every access;
 * only the three logging settings are read once, in the constructor, and then written back. Binary
 * helpers store and load byte arrays, and separate methods delete values and list shell overlay
 * registrations.
 */
using System;
using Microsoft.Win32;
using JalvaRia.SyncDrive.Domain.DomainModel;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    public class RegistryProvider : IRegistryProvider
    {
        /// <summary>
        /// Path under the current user's hive used by every accessor except StartWithWindows and
        /// IterateShellOverlayIds, shared by all instances; it must be assigned before the first
        /// instance is built, because the constructor already reads and writes under it.
        /// </summary>
        public static string SyncDriveRootKey { get; set; }
        #region IRegistryProvider Members

        /// <summary>
        /// Cached logging snapshot starting at 0/true/true and replaced by LoadLoggingSettings; the
        /// three getters below return these fields, so registry edits made later are not seen until
        /// that method runs again.
        /// </summary>
        private int _logLevel = 0;
        private bool _logToFile = true;
        private bool _logToPipe = true;

        public int LogLevel
        {
            get
            {
                return _logLevel;
            }
        }
        public bool LogToFile
        {
            get { return _logToFile; }
        }
        public bool LogToPipe
        {
            get { return _logToPipe; }
        }

        /// <summary>
        /// Read-only and re-read on each get, with the RegistrySettings constant used when the key
        /// or value is missing.
        /// </summary>
        public int MaxFilesPerSync
        {
            get
            {
                return this.getInt(Registry.CurrentUser, SyncDriveRootKey, "MaxFilesPerSync",
                    RegistrySettings.DEFAULT_MAX_FILES_PER_SYNC);
            }
        }

        /// <summary>
        /// Read on every get, but RegistryDefaults copies it once at type initialization, so writes
        /// through the internal setter after that do not change
        /// RegistryDefaults.DefaultServerTimeout.
        /// </summary>
        public int DefaultServerTimeout
        {
            get
            {
                return this.getInt(Registry.CurrentUser, SyncDriveRootKey, "defaultServerTimeout",
                    RegistrySettings.DEFAULT_SERVER_TIMEOUT);
            }
            internal set
            {
                this.setInt(Registry.CurrentUser, SyncDriveRootKey, "defaultServerTimeout",
                value);
            }
        }

        public string UpdateVersion
        {

            get
            {
                return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "UpdateVersion",
                    "0.0.0.0");
            }
            set
            {
                this.setstring(Registry.CurrentUser, SyncDriveRootKey, "UpdateVersion",
                    value);
            }

        }

        /// <summary>
        /// Defaults to false when absent, as do RequireReboot and iTunesRan; the other flags in
        /// this class default to true.
        /// </summary>
        public bool ShowWizard
        {

            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey,
                    "showWizard", false);
            }
            set
            {
                this.setBool(Registry.CurrentUser, SyncDriveRootKey, "showWizard", value);
            }
        }

        /// <summary>
        /// Defaults to true when absent, like FirstRun, KeepSignedIn, EnablePopupNotifications and
        /// both pause flags, so a profile without the value reads as set.
        /// </summary>
        public bool RecreateDB
        {
            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey, "RecreateDB",
                    true);
            }
            set
            {
                this.setBool(Registry.CurrentUser, SyncDriveRootKey, "RecreateDB", value);
            }
        }

        public bool RequireReboot
        {
            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey, "RequireReboot",
                    false);
            }
            set
            {
                this.setBool(Registry.CurrentUser, SyncDriveRootKey, "RequireReboot", value);
            }
        }

        public bool FirstRun
        {
            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey, "firstRun",
                    true);
            }
            set
            {
                this.setBool(Registry.CurrentUser, SyncDriveRootKey, "firstRun", value);
            }
        }

        /// <summary>
        /// Backed by the value named mediaWizardRan rather than a name matching the property;
        /// existing profiles depend on that name.
        /// </summary>
        public bool iTunesRan
        {
            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey, "mediaWizardRan",
                    false);
            }
            set
            {
                this.setBool(Registry.CurrentUser, SyncDriveRootKey, "mediaWizardRan",
                    value);
            }
        }

        public bool KeepSignedIn
        {
            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey, "keepSignedIn",
                    true);
            }
            set
            {
                this.setBool(Registry.CurrentUser,SyncDriveRootKey, "keepSignedIn", value);
            }
        }

        /// <summary>
        /// Reads and writes the value named SyncDrive under the per-user Windows Run key instead of
        /// SyncDriveRootKey; an empty result means the key or value is absent or empty, and setting
        /// an empty string stores an empty value rather than removing the entry.
        /// </summary>
        public string StartWithWindows
        {
            get
            {
                return this.getstring(Registry.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\Run\", "SyncDrive",
                    "");
            }
            set
            {
                this.setstring(Registry.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\Run\", "SyncDrive",
                    value);
            }
        }

        public bool EnablePopupNotifications
        {
            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey,
                    "enablePopupNotifications", true);
            }
            set
            {
                this.setBool(Registry.CurrentUser, SyncDriveRootKey,
                    "enablePopupNotifications", value);
            }
        }

        /// <summary>
        /// Stored as a DWORD; ProxyPort works the same way, and both fall back to RegistrySettings
        /// constants when nothing is stored.
        /// </summary>
        public int ProxyType
        {
            get
            {
                return this.getInt(Registry.CurrentUser, SyncDriveRootKey, "ProxyType", RegistrySettings.DEFAULT_PROXY_TYPE);
            }
            set
            {
                this.setInt(Registry.CurrentUser, SyncDriveRootKey, "ProxyType", value);
            }
        }

        public string ProxyHost
        {
            get
            {
                return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "ProxyHost",
                    "");
            }
            set
            {
                this.setstring(Registry.CurrentUser, SyncDriveRootKey, "ProxyHost", value);
            }
        }

        public int ProxyPort
        {
            get
            {
                return this.getInt(Registry.CurrentUser, SyncDriveRootKey, "ProxyPort", RegistrySettings.DEFAULT_PROXY_PORT);
            }
            set
            {
                this.setInt(Registry.CurrentUser, SyncDriveRootKey, "ProxyPort", value);
            }
        }

        /// <summary>
        /// Both pause flags default to true, so with no stored value they read as enabled.
        /// </summary>
        public bool PauseSyncOnUsingUSBModem
        {
            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey,
                    "PauseSyncOnUsingUSBModem", true);
            }
            set
            {
                this.setBool(Registry.CurrentUser,SyncDriveRootKey, "PauseSyncOnUsingUSBModem",
                    value);
            }
        } 

        public bool PauseSyncWhenRoaming
        {
            get
            {
                return this.getBool(Registry.CurrentUser, SyncDriveRootKey,
                    "pauseSyncWhenRoaming", true);
            }
            set
            {
                this.setBool(Registry.CurrentUser, SyncDriveRootKey,
                    "pauseSyncWhenRoaming", value);
            }
        }

        /// <summary>
        /// Returns "-" when nothing is stored, which differs from DefaultDrive's fallback of "V".
        /// </summary>
        public string AssignedVDrive
        {
            get
            {
                return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "AssignedVDrive", "-");
            }
            set
            {
                this.setstring(Registry.CurrentUser, SyncDriveRootKey, "AssignedVDrive", value);
            }
        } 

        /// <summary>
        /// Read-only here; with no stored value it falls back to "V".
        /// </summary>
        public string DefaultDrive
        {
            get
            {
                return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "DefaultDrive", "V");
            }
        }

        /// <summary>
        /// The SNC settings fall back to fixed built-in strings when no value is stored; of them
        /// only SNCConfigClientVersion has a setter.
        /// </summary>
        public string SNCConfigHost
        {
          get { return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "SNCConfigHost", "https://config.cloud.example/"); }
        }

        public string SNCConfigOpCo
        {
          get { return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "OpCo", "ie"); }
        }

        public string SNCConfigClient
        {
            get
            {
                return this.getstring(Registry.CurrentUser,
                                                          SyncDriveRootKey,
                                                          "SNCConfigClient",
                                                          "VFCloud");
            }
        }

        public string SNCConfigClientVersion
        {
            get
            {
                return this.getstring(Registry.CurrentUser,
                                                           SyncDriveRootKey,
                                                          "SNCConfigClientVersion",
                                                          "0");

            }
            set
            {
                this.setstring(Registry.CurrentUser,
                                SyncDriveRootKey,
                               "SNCConfigClientVersion",
                               value);

            }
        }
         
        public string SNCConfigLocale
        {
            get
            {
                return this.getstring(Registry.CurrentUser,
                                                          SyncDriveRootKey,
                                                          "SNCConfigLocale",
                                                          "en_US");
            }
        }

        public string SNCConfigOS
        {
            get
            {
                return this.getstring(Registry.CurrentUser,
                                                          SyncDriveRootKey,
                                                          "SNCConfigOS",
                                                          "Android");
            }
        }

        public string SNCConfigPlatform
        {
            get
            {
                return this.getstring(Registry.CurrentUser,
                                                          SyncDriveRootKey,
                                                          "SNCConfigPlatform",
                                                          "Samsung");
            }
        }

        public string SNCConfigPlatformVersion
        {
            get
            {
                return this.getstring(Registry.CurrentUser,
                                                          SyncDriveRootKey,
                                                          "SNCConfigPlatformVersion",
                                                          "SGH-T839");
            } 
        }

        /// <summary>
        /// Empty when absent; DeleteLcidStringKey removes the value so this falls back to the empty
        /// default again.
        /// </summary>
        public string LcidString
        {
            get
            {
                return this.getstring(Registry.CurrentUser,
                                                          SyncDriveRootKey,
                                                          "LcidString",
                                                          "");
            } 
        }

        public void DeleteLcidStringKey()
        {
            DeleteKey("LcidString");
        }

        /// <summary>
        /// Despite its name this deletes a named value, not a subkey, from SyncDriveRootKey opened
        /// writable; when that key does not exist nothing happens, and a missing value is tolerated
        /// by DeleteKeyIfPresent.
        /// </summary>
        public void DeleteKey(string nameKey)
        {
            RegistryKey vaultRootKey = Registry.CurrentUser.OpenSubKey(SyncDriveRootKey,true);
            if (vaultRootKey != null)
            {
                DeleteKeyIfPresent(vaultRootKey, nameKey);
            }
        }


        /// <summary>
        /// Stored under the value name tenant.
        /// </summary>
        public string TenantId
        {
            get
            {
                return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "tenant", "");
            }
            set
            {
                this.setstring(Registry.CurrentUser, SyncDriveRootKey, "tenant", value);
            }
        }

        /// <summary>
        /// Kept as the decimal text of a Windows FILETIME tick count in UTC, written by the setter
        /// through ToFileTimeUtc and turned back into a DateTime here.
        /// </summary>
        public DateTime LastVaultModified
        {
            get
            {
                // Placeholder only; every branch below overwrites it.
                DateTime lm = DateTime.Now;
                string lms = this.getstring(Registry.CurrentUser, SyncDriveRootKey,
                                            "vaultLastModified", "");
                // An empty or absent value yields ten days before now, so a profile that never
                // stored a time looks as if it was modified ten days ago.
                if (lms.Length > 0)
                {
                    long lml;
                    // A parsed count is converted from FILETIME ticks with UTC kind; a negative
                    // count is outside FromFileTimeUtc's range and throws.
                    if (Int64.TryParse(lms, out lml))
                    {
                        lm = DateTime.FromFileTimeUtc(lml);
                    }
                    else
                    {
                        // Reached when the text is not a 64-bit integer, e.g. a stored abc; it
                        // takes the same ten-day fallback as the empty case, with local kind from
                        // DateTime.Now.
                        lm = DateTime.Now - new TimeSpan(10, 0, 0, 0);
                    }
                }
                else
                {
                    lm = DateTime.Now - new TimeSpan(10, 0, 0, 0);
                }
                return lm;
            }
            set
            {
                // Writes the tick count as a string value rather than a QWORD, which is why the
                // getter has to parse it.
                this.setstring(Registry.CurrentUser, SyncDriveRootKey,
                               "vaultLastModified", value.ToFileTimeUtc().ToString());
            }
        }

        /// <summary>
        /// Read-only poll interval, re-read on each get with the RegistrySettings default when
        /// absent.
        /// </summary>
        public int VaultPollInterval
        {
            get
            {
                return this.getInt(Registry.CurrentUser, SyncDriveRootKey, "PollInterval",
                 RegistrySettings.DEFAULT_POLL_INTERVAL);
            }
        }

        /// <summary>
        /// Backed by the value name ApplicationIdentifer exactly as spelled; a different name would
        /// make existing profiles read an empty string.
        /// </summary>
        public string ApplicationGUID
        {
            get
            {
                return this.getstring(Registry.CurrentUser, SyncDriveRootKey,
                 "ApplicationIdentifer", "");
            }
            set
            {
                this.setstring(Registry.CurrentUser, SyncDriveRootKey,
                  "ApplicationIdentifer", value);
            }

        }

        #endregion

        /// <summary>
        /// Value name under SyncDriveRootKey that holds the cached configuration bytes used by
        /// CachedSncConfig.
        /// </summary>
        private const string const_CachedSncData = "LayoutRoot";

        /// <summary>
        /// Construction touches the registry: it loads the logging settings and writes them back.
        /// </summary>
        public RegistryProvider()
        {
            LoadLoggingSettings();
        }

        /// <summary>
        /// Reads the three logging values with their defaults, then writes them back so the values
        /// exist afterward even on a first run. Any exception is swallowed; fields already assigned
        /// keep their new values and the rest keep prior ones, e.g. a failure on LogLevel leaves
        /// both flags loaded and _logLevel unchanged.
        /// </summary>
        internal void LoadLoggingSettings()
        {
            try
            {
                _logToFile = this.getBool(Registry.CurrentUser, SyncDriveRootKey,
                    "LogToFile", true);
                _logToPipe = this.getBool(Registry.CurrentUser, SyncDriveRootKey,
                    "LogToPipe", true);
                _logLevel = this.getInt(Registry.CurrentUser, SyncDriveRootKey, "LogLevel",
                    RegistrySettings.DEFAULT_LOG_LEVEL);

                // Write-back step: turns a missing value into a real registry entry holding the
                // default, so it can be edited later.
                this.setBool(Registry.CurrentUser, SyncDriveRootKey, "LogToFile",
                    _logToFile);
                this.setBool(Registry.CurrentUser, SyncDriveRootKey, "LogToPipe",
                    _logToPipe);
                this.setInt(Registry.CurrentUser, SyncDriveRootKey, "LogLevel", _logLevel);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counts the subkeys under the per-user ShellIconOverlayIdentifiers key and builds a list
        /// of their names, each followed by a space; e.g. subkeys A and B give keylist "A B " and a
        /// return of 2.
        /// </summary>
        public int IterateShellOverlayIds(ref string keylist)
        {
            int num = 0;
            // Cleared first, so when the key is missing the caller gets an empty string together
            // with the 0 result.
            keylist = "";
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers", false);
            if (subKey != null)
            {
                num = subKey.SubKeyCount;
                String[] keys = subKey.GetSubKeyNames();
                for (int i = 0; i < num; i++)
                {
                    keylist = keylist + keys[i] + " ";
                }
            }
            return num;
        }

        #region Register util methods

        /// <summary>
        /// Opens the subkey read-only and returns the value through ToString, so a DWORD comes back
        /// as its decimal text; def is returned when the subkey or value is absent.
        /// </summary>
        internal String getstring(RegistryKey rootKey, String keyName, String name,
            String def)
        {
            String result = def;
            RegistryKey key = rootKey.OpenSubKey(keyName, false);
            if (key != null)
            {
                result = key.GetValue(name, def).ToString();
                key.Close();
            }
            return result;
        }

        internal void setstring(RegistryKey rootKey, String keyName, String name, String value)
        {
            // Opens writable and creates the subkey path when absent; the value is stored as
            // REG_SZ and flushed before the handle is closed.
            RegistryKey key = rootKey.OpenSubKey(keyName, true);
            if (key == null)
            {
                key = rootKey.CreateSubKey(keyName);
            }
            if (key != null)
            {
                key.SetValue(name, value, RegistryValueKind.String);
                key.Flush();
                key.Close();
            }
        }

        /// <summary>
        /// Booleans live as DWORDs: any nonzero number reads as true, e.g. a stored 2 gives true
        /// and 0 gives false. The default is mapped to 1 or 0 first so it goes through the same int
        /// cast; a stored value of another kind does not cast to int.
        /// </summary>
        internal bool getBool(RegistryKey rootKey, String keyName, String name, bool def)
        {
            bool result = def;
            RegistryKey key = rootKey.OpenSubKey(keyName, false);
            if (key != null)
            {
                int defaultValue = def ? 1 : 0;
                int value = (int)key.GetValue(name, defaultValue);
                result = (value == 0) ? false : true;
                key.Close();
            }
            return result;
        }

        internal void setBool(RegistryKey rootKey, String keyName, String name, bool value)
        {
            RegistryKey key = rootKey.OpenSubKey(keyName, true);
            if (key == null)
            {
                key = rootKey.CreateSubKey(keyName);
            }
            if (key != null)
            {
                // Written with DWORD kind so getBool's int cast can read it back.
                key.SetValue(name, value, RegistryValueKind.DWord);
                key.Flush();
                key.Close();
            }
        }

        /// <summary>
        /// Returns the stored DWORD, or def when the subkey or value is missing; the stored value
        /// must be a DWORD for the cast to int to hold.
        /// </summary>
        internal int getInt(RegistryKey rootKey, String keyName, String name, int def)
        {
            int result = def;
            RegistryKey key = rootKey.OpenSubKey(keyName, false);
            if (key != null)
            {
                result = (int)key.GetValue(name, def);
                key.Close();
            }
            return result;
        }

        internal void setInt(RegistryKey rootKey, String keyName, String name, int value)
        {
            RegistryKey key = rootKey.OpenSubKey(keyName, true);
            if (key == null)
            {
                key = rootKey.CreateSubKey(keyName);
            }
            if (key != null)
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
                key.Flush();
                key.Close();
            }
        }

        /// <summary>
        /// Writes a byte array as REG_BINARY under SyncDriveRootKey of the given root, creating
        /// that key if needed; returns false without touching the registry when value is null, and
        /// true after a write.
        /// </summary>
        public bool WriteBinary(RegistryKey rootKey, string name, byte[] value)
        {
            if (value != null)
            {
                RegistryKey key = rootKey.OpenSubKey(SyncDriveRootKey, true);
                if (key == null)
                {
                    key = rootKey.CreateSubKey(SyncDriveRootKey);
                }
                if (key != null)
                {
                    key.SetValue(name, value, RegistryValueKind.Binary);
                    key.Flush();
                    key.Close();
                    return true;
                }
            }
            return false;
        }

        public bool WriteCurrentUserBinary(string name, byte[] value)
        {
            return WriteBinary(Registry.CurrentUser, name, value);
        }

        /// <summary>
        /// Returns the stored bytes, or null when SyncDriveRootKey is missing or the value is
        /// absent, because GetValue without a default yields null then.
        /// </summary>
        public byte[] ReadBinary(RegistryKey rootKey, string name)
        {
            RegistryKey key = rootKey.OpenSubKey(SyncDriveRootKey, false);
            if (key != null)
            {
                return (byte[])key.GetValue(name);
            }
            
            return null;
        }

        /// <summary>
        /// Round-trips raw bytes through the LayoutRoot value of the current user's hive; the
        /// getter returns null when nothing is cached, and setting null writes nothing.
        /// </summary>
        public byte[] CachedSncConfig
        {
            get { return ReadCurrentUserBinary(const_CachedSncData); }
            set { WriteCurrentUserBinary(const_CachedSncData, value);}
        }
        /// <summary>
        /// An empty string means no language has been stored; Culture behaves the same way.
        /// </summary>
        public String Language
        {
            get
            {
                return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "Language", "");
            }
            set
            {
                this.setstring(Registry.CurrentUser, SyncDriveRootKey, "Language", value);
            }
        }
        public String Culture
        {
            get
            {
                return this.getstring(Registry.CurrentUser, SyncDriveRootKey, "Culture", "");
            }
            set
            {
                this.setstring(Registry.CurrentUser, SyncDriveRootKey, "Culture", value);
            }
        }

        public byte[] ReadCurrentUserBinary(string name)
        {
            return ReadBinary(Registry.CurrentUser, name);
        }

        /// <summary>
        /// Removes a value, not a subkey, from an already opened key; passing false makes a missing
        /// value a no-op instead of an error, and the key must have been opened writable.
        /// </summary>
        public void DeleteKeyIfPresent(RegistryKey rootKey, string name)
        {
            rootKey.DeleteValue(name,false);
        }
        #endregion
    }
    
}
