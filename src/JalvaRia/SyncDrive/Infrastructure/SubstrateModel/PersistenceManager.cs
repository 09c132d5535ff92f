using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using JalvaRia.Common;

using Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    /// <summary>
    /// Holds the sign-in, token, proxy and cache blobs in the current user's registry. Each blob is
    /// protected with DPAPI for the current user, and its entropy is the UTF-8 bytes of its own
    /// value name, so a blob only decrypts under the name it was written with.
    /// </summary>
    public class PersistenceManager : IFeatureManager
    {
        internal RegistryProvider _rh;

        #region Constants

        /// <summary>
        /// Joins the two halves of a stored pair. The user name and the lcid must not contain a
        /// space, or the pair will not split back into exactly two parts.
        /// </summary>
        private const Char CredentialsSeparator = ' ';

        #endregion

        #region Properties

        /// <summary>
        /// Expose access to the  managed object.
        /// </summary>
        public IConfiguration Configuration
        {
            get { return _configuration; }
        }

        public RegistryProvider Registry
        {
            get { return _rh; }
        }

        #endregion

        #region Data Types

        private Configuration _configuration = null;

        // Old fields - now used only for the LCID. These are not encrypted.
        private byte[] _loginCredentials = null;

        // New fields - these hold the lcid and refresh tokens
        // and are encrypted to further protect their values.
        private byte[] _tokensLcidAndRefresh = null;

        #endregion

        #region Constructors

        public PersistenceManager()
        {
            _rh = new RegistryProvider();
        }

        #endregion

        #region Instance Methods - IFeatureManager Interface

        /// <summary>
        /// The title of the FeatureManager.
        /// </summary>
        public string Title
        {
            get { return "PersistenceManager"; }
        }

        /// <summary>
        /// Initializes the managed object, passing the event observer and observable objects.
        /// </summary>
        /// <param name="observable">The Observable object.</param>
        /// <param name="observer">The Observer object.</param>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void Dispose()
        {
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Any failure, including a missing or malformed config value, comes out as
        /// SncConfigException with the cause attached. The timeout is set only after a successful
        /// load.
        /// </summary>
        public void LoadConfig(SNCConfig sncConfig)
        {
            try
            {
                _configuration = new Configuration(sncConfig);
                if (!_configuration.IsLoaded())
                {
                    Log.LogError("Unable to load valid SNC configuration.");
                    throw new SncConfigException("Unable to load valid SNC configuration.");
                }

                _configuration.SetTimeout(_rh.DefaultServerTimeout);
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to load application configuration: " + ex.Message);
                throw new SncConfigException("Unable to load application configuration.", ex);
            }
        }

        /// <summary>
        /// Uses the current user's keystore, and some entropy to encode a blob
        /// </summary>
        /// <param name="blob"></param>
        /// <param name="regKey"></param>
        /// <returns></returns>
        internal byte[] Encode(byte[] blob, String regKey)
        {
            UTF8Encoding enc = new UTF8Encoding();
            // First encode our key to a byte array...
            // to use as entropy
            byte[] entropy = enc.GetBytes(regKey);
            return ProtectedData.Protect(blob, entropy, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Uses the current user's keystore, and some entropy to encode a string
        /// </summary>
        /// <param name="data"></param>
        /// <param name="regKey"></param>
        /// <returns></returns>
        internal byte[] Encode(String data, String regKey)
        {
            UTF8Encoding enc = new UTF8Encoding();
            // First encode our data into a byte array...
            byte[] dataBytes = enc.GetBytes(data);

            return Encode(dataBytes, regKey);
        }

        /// <summary>
        /// Returns null when the value is absent. Throws CryptographicException when the blob
        /// cannot be decrypted for this user or under this entropy.
        /// </summary>
        internal byte[] Decode(String regKey)
        {
            byte[] blob = _rh.ReadCurrentUserBinary(regKey);
            if (blob != null)
            {
                // Create the entropy bytes
                UTF8Encoding enc = new UTF8Encoding();
                byte[] entropy = enc.GetBytes(regKey);
                return ProtectedData.Unprotect(blob, entropy, DataProtectionScope.CurrentUser);
            }

            return null;
        }

        /// <summary>
        /// Returns false for null input or for a count other than 2. Splitting on every space means
        /// that a space inside either part also gives false.
        /// </summary>
        public bool Decode(byte[] value, ref String firstTarget, ref String secondTarget, String regKey)
        {
            if (value != null)
            {
                // Create the entropy bytes
                UTF8Encoding enc = new UTF8Encoding();
                byte[] entropy = enc.GetBytes(regKey);
                byte[] decoded = ProtectedData.Unprotect(value, entropy, DataProtectionScope.CurrentUser);

                if (decoded != null)
                {
                    String decodedString = enc.GetString(decoded);
                    String[] pieces = decodedString.Split(new[] { CredentialsSeparator });

                    if (pieces != null && pieces.Length == 2)
                    {
                        firstTarget = pieces[0];
                        secondTarget = pieces[1];
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Deletes every encrypted value together, so one unreadable blob resets all stored state
        /// rather than leaving a mix of readable and unreadable values.
        /// </summary>
        private void ClearAllEncryptedKeys()
        {
            _rh.DeleteKey("defaultLayout");
            _rh.DeleteKey("standardLayout");
            _rh.DeleteKey("DBSchema");
            _rh.DeleteKey("backupSchema");
            _rh.DeleteKey("componentLayout");
        }

        /// <summary>
        /// Get the user name from the previously stored & encrypted store.
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public bool GetUserName(ref String user)
        {
            bool userFound = false;

            try
            {
                // The default credentials are no longer used for authentication.
                // The LCID and refresh tokens are now used instead. This function
                // is only used to retrieve the LCID (which was previously stored
                // within the default field). The Pass is set to a dummy value.
                String unused = "";
                // Reads only the field in memory, which is loaded by RetrieveCredentials, so this
                // returns false until that has been called.
                userFound = Decode(_loginCredentials, ref user, ref unused, "defaultLayout");
            }
            catch (Exception ex)
            {
                // Only a decryption failure wipes stored state and throws. Other errors are
                // logged, and the method returns false.
                if (ex is System.Security.Cryptography.CryptographicException)
                {
                    _loginCredentials = null;
                    user = "";
                    ClearAllEncryptedKeys();
                    throw new PersistenceEncryptionException(PersistenceEncryptionException.ExceptionType.UserName,
                        "Error retrieving user name.", ex);
                }
                Log.LogError("Error retrieving user name.", ex);
            }

            return userFound;
        }

        /// <summary>
        /// Set the user name. We use DPAPI here, and entropy that is the registry key name.
        /// </summary>
        /// <param name="user"></param>
        public void SetUserName(String user)
        {
            // A trailing separator with an empty second part, so that Decode still finds two
            // pieces: "bob" is stored as "bob ".
            String toStore = user + PersistenceManager.CredentialsSeparator;
            _loginCredentials = Encode(toStore, "defaultLayout");
        }

        /// <summary>
        /// Moves a plain-text LCID into the encrypted token blob with an empty refresh token, writes
        /// that blob to the registry, then deletes the old value.
        /// </summary>
        private string TransferAndClearOldLCIDIfExists()
        {
            String oldLcid = "";

            if (_rh != null)
            {
                oldLcid = _rh.LcidString;
                if (!String.IsNullOrEmpty(oldLcid))
                {
                    String dummyRefreshToken = "";
                    SetLcidAndRefreshToken(oldLcid, dummyRefreshToken);
                    _rh.WriteCurrentUserBinary("DBSchema", _tokensLcidAndRefresh);
                    _rh.DeleteLcidStringKey();
                }
            }

            return oldLcid;
        }

        /// <summary>
        /// Get both the LCID and refresh token from the previously stored & encrypted store.
        /// </summary>
        /// <param name="lcid"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool GetLcidAndRefreshToken(ref String lcid, ref String token)
        {
            bool tokensFound = false;

            try
            {
                // Once the user logs out we don't clear the LCID & Refresh Tokens
                // so that we can successfuly return to offline mode next time round.
                tokensFound = Decode(_tokensLcidAndRefresh, ref lcid, ref token, "DBSchema");
            }
            catch (Exception ex)
            {
                if (ex is System.Security.Cryptography.CryptographicException)
                {
                    lcid = "";
                    token = "";
                    ClearAllEncryptedKeys();
                    throw new PersistenceEncryptionException(PersistenceEncryptionException.ExceptionType.AppTokens,
                        "Error retrieving lcid and token.", ex);
                }
                Log.LogError("Error retrieving lcid and token.", ex);
            }

            return tokensFound;
        }

        /// <summary>
        /// Set both the LCID and refresh token. We use DPAPI here, and entropy that is the registry key name.
        /// </summary>
        /// <param name="lcid"></param>
        /// <param name="token"></param>
        public void SetLcidAndRefreshToken(String lcid, String token)
        {
            String toStore = lcid + PersistenceManager.CredentialsSeparator + token;
            _tokensLcidAndRefresh = Encode(toStore, "DBSchema");
        }

        /// <summary>
        /// Writes both blobs from memory. SetUserName and SetLcidAndRefreshToken do not touch the
        /// registry on their own.
        /// </summary>
        public void StoreCredentials()
        {
            _rh.WriteCurrentUserBinary("defaultLayout", _loginCredentials);
            _rh.WriteCurrentUserBinary("DBSchema", _tokensLcidAndRefresh);
        }

        public bool RetrieveCredentials()
        {
            // Runs before the reads below; the migration has already written the tokens it set, so
            // the reads bring a migrated LCID back.
            TransferAndClearOldLCIDIfExists();

            _loginCredentials = _rh.ReadCurrentUserBinary("defaultLayout");
            _tokensLcidAndRefresh = _rh.ReadCurrentUserBinary("DBSchema");

            // True only when both blobs exist in the registry.
            return (this._loginCredentials != null && this._tokensLcidAndRefresh != null);
        }

        public void CacheConfigDetails(byte[] rawData)
        {
            byte[] toWrite = Encode(rawData, "backupSchema");
            _rh.WriteCurrentUserBinary("backupSchema", toWrite);
        }

        public byte[] RetrieveCachedConfigDetails()
        {
            byte[] rawData = null;
            try
            {
                // Returns null when nothing is cached. Errors other than decryption failures are
                // swallowed, and the method returns null.
                rawData = Decode("backupSchema");
            }
            catch (Exception ex)
            {
                if (ex is System.Security.Cryptography.CryptographicException)
                {
                    ClearAllEncryptedKeys();
                    throw new PersistenceEncryptionException(PersistenceEncryptionException.ExceptionType.ConfigCache,
                        "Error cached config.", ex);
                }
            }
            return rawData;
        }

        /// <summary>
        /// Store the usage using DPAPI
        /// </summary>
        /// <param name="usage"></param>
        /// <returns></returns>
        public void CacheUsage(ref Usage usage)
        {
            byte[] cachedUsage = Encode(usage.Serialize(), "componentLayout");
            _rh.WriteCurrentUserBinary("componentLayout", cachedUsage);
        }

        /// <summary>
        /// Retrieve the cached usage object. It may not be present.
        /// </summary>
        /// <returns></returns>
        public Usage RetrieveCachedUsage()
        {
            try
            {
                // Retrieve the blob from the registry and use DPAPI to decrypt
                byte[] usageData = Decode("componentLayout");

                if (usageData != null)
                {
                    // Create a Usage Object
                    return Usage.Deserialize(usageData);
                }
            }
            catch (Exception ex)
            {
                // A decryption failure clears all encrypted values. Any other failure, including a
                // deserialization error, falls through to null.
                if (ex is System.Security.Cryptography.CryptographicException)
                {
                    ClearAllEncryptedKeys();
                    throw new PersistenceEncryptionException(PersistenceEncryptionException.ExceptionType.UsageCache,
                        "Error cached usage.", ex);
                }
            }
            return null;
        }

        public void StoreProxyCredentials(String user, String pass)
        {
            String fullCred = user + PersistenceManager.CredentialsSeparator + pass;

            byte[] data = new UTF8Encoding().GetBytes(fullCred);
            byte[] entropy = new UTF8Encoding().GetBytes("standardLayout");
            byte[] enc = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
            _rh.WriteCurrentUserBinary("standardLayout", enc);
        }

        public bool GetProxyCredentials(ref String user, ref String pass)
        {
            try
            {
                byte[] enc = _rh.ReadCurrentUserBinary("standardLayout");

                if (enc != null)
                {
                    byte[] entropy = new UTF8Encoding().GetBytes("standardLayout");
                    byte[] data = ProtectedData.Unprotect(enc, entropy, DataProtectionScope.CurrentUser);
                    if (data != null)
                    {
                        String decoded = new UTF8Encoding().GetString(data);
                        // The split is limited to 2 parts, so the password may contain spaces. The
                        // user name must not contain one.
                        String[] pieces = decoded.Split(new char[] { CredentialsSeparator }, 2);

                        if (pieces != null && pieces.Length == 2)
                        {
                            user = pieces[0];
                            pass = pieces[1];
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error retrieving proxy credentials.", ex);

                if (ex is System.Security.Cryptography.CryptographicException)
                {
                    user = "";
                    pass = "";
                    ClearAllEncryptedKeys();
                    throw new PersistenceEncryptionException(PersistenceEncryptionException.ExceptionType.ProxyCredentials,
                      "Error retrieving proxy credentials.", ex);
                }
                // Unlike the other getters, errors that are not decryption failures are rethrown
                // to the caller.
                throw;
            }
            return false;
        }

        #endregion
    }
}
