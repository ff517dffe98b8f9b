/*
 * Keeps the client's access and refresh tokens, their UTC expiry times and a remembered identifier
 * and password in static fields. While persistence is enabled, these values are mirrored to an
 * encrypted JSON file under the roaming application-data folder. Every public member takes the
 * same lock and then calls EnsureInitialized. So the first access of any kind loads that file, or
 * failing that migrates a session from legacy settings, before any value is read or written.
 * Writes go through SaveSessionFileAtomic, which serializes all six values, encrypts them through
 * DataProtectionHelper and swaps a temporary file into place. The two compare-and-set methods let
 * a refresh flow update or clear tokens only while the refresh token it started from is still
 * current.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PelsaRix.Client.Helper;
using PelsaRix.Client.State;
using PelsaRix.Client.UserServices;
using PelsaRix.Client.Shared.Helpers;
using Newtonsoft.Json;

namespace PelsaRix.Client.Services
{
    public static class TokenStore
    {
        /// <summary>
        /// Single lock guarding every static field and every read, write and delete of the session
        /// file; the private helpers take no lock themselves and rely on their callers holding this
        /// one.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly string SessionDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pelsarix");

        /// <summary>
        /// A sibling path with a ".tmp" suffix serves as the staging file for writes and is also
        /// removed by DeleteSessionFile.
        /// </summary>
        private static readonly string SessionFilePath = Path.Combine(SessionDirectory, "auth_session.dat");

        /// <summary>
        /// Set to true at the very start of the first EnsureInitialized call, before anything is
        /// loaded, so a load that fails or resets state is not retried on later accesses.
        /// </summary>
        private static bool _isInitialized;
        /// <summary>
        /// Decides whether a token save writes the file or deletes it; it turns true when a session
        /// file is loaded or a legacy session is migrated, and false on clearing or after a failed
        /// load.
        /// </summary>
        private static bool _isPersistenceEnabled;
        /// <summary>
        /// Token and credential strings hold empty rather than null; every assignment goes through
        /// Normalize or string.Empty.
        /// </summary>
        private static string _accessToken = string.Empty;
        private static string _refreshToken = string.Empty;
        private static DateTime? _accessTokenExpiresAtUtc;
        private static DateTime? _refreshTokenExpiresAtUtc;
        private static string _rememberedIdentifier = string.Empty;
        private static string _rememberedPassword = string.Empty;

        public static bool IsPersistenceEnabled
        {
            get
            {
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    return _isPersistenceEnabled;
                }
            }
            // Enabling only changes the flag, and the file is first written on the next token
            // save; disabling deletes the file at once while the in-memory values stay until
            // cleared.
            set
            {
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    _isPersistenceEnabled = value;
                    if (!value)
                    {
                        DeleteSessionFile();
                    }
                }
            }
        }

        public static string GetAccessToken()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                return _accessToken;
            }
        }

        public static string GetRefreshToken()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                return _refreshToken;
            }
        }

        public static DateTime? GetAccessTokenExpiresAtUtc()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                return _accessTokenExpiresAtUtc;
            }
        }

        public static DateTime? GetRefreshTokenExpiresAtUtc()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                return _refreshTokenExpiresAtUtc;
            }
        }

        public static string GetRememberedIdentifier()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                return _rememberedIdentifier;
            }
        }

        public static string GetRememberedPassword()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                return _rememberedPassword;
            }
        }

        /// <summary>
        /// Updates the remembered values in memory only; they reach disk with the next token save
        /// made while persistence is on, because SaveSessionFileAtomic writes all six fields
        /// together.
        /// </summary>
        public static void SetRememberedCredentials(string identifier, string password)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                _rememberedIdentifier = Normalize(identifier);
                _rememberedPassword = Normalize(password);
            }
        }

        /// <summary>
        /// Replaces both tokens and both expiries unconditionally; a null token is stored as an
        /// empty string.
        /// </summary>
        public static void SaveTokens(
            string accessToken,
            string refreshToken,
            DateTime? accessTokenExpiresAtUtc,
            DateTime? refreshTokenExpiresAtUtc)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                _accessToken = Normalize(accessToken);
                _refreshToken = Normalize(refreshToken);
                _accessTokenExpiresAtUtc = accessTokenExpiresAtUtc;
                _refreshTokenExpiresAtUtc = refreshTokenExpiresAtUtc;

                // Logs only whether each value is present, not the values themselves.
                AppLogger.Log($"[DIAGNOSTIC] TokenStore.SaveTokens -> _isPersistenceEnabled: {_isPersistenceEnabled}, _accessToken present: {!string.IsNullOrWhiteSpace(_accessToken)}, _refreshToken present: {!string.IsNullOrWhiteSpace(_refreshToken)}, _rememberedIdentifier present: {!string.IsNullOrWhiteSpace(_rememberedIdentifier)}");

                // With persistence off, any existing session file is deleted instead of being
                // updated.
                if (_isPersistenceEnabled)
                {
                    AppLogger.Log("[DIAGNOSTIC] TokenStore.SaveTokens -> Invoking SaveSessionFileAtomic()");
                    SaveSessionFileAtomic();
                }
                else
                {
                    DeleteSessionFile();
                }
            }
        }

        /// <summary>
        /// Compare-and-set: the new tokens are stored only if the current refresh token equals
        /// expectedRefreshToken by ordinal comparison, with null treated as empty. For example, two
        /// refreshes both start from token "A" and the first stores "B". The second still passes
        /// "A", finds "B", returns false and leaves the first result in place.
        /// </summary>
        public static bool SaveTokensIfRefreshTokenMatches(
            string expectedRefreshToken,
            string accessToken,
            string refreshToken,
            DateTime? accessTokenExpiresAtUtc,
            DateTime? refreshTokenExpiresAtUtc)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                if (!string.Equals(_refreshToken, Normalize(expectedRefreshToken), StringComparison.Ordinal))
                {
                    return false;
                }

                _accessToken = Normalize(accessToken);
                _refreshToken = Normalize(refreshToken);
                _accessTokenExpiresAtUtc = accessTokenExpiresAtUtc;
                _refreshTokenExpiresAtUtc = refreshTokenExpiresAtUtc;

                AppLogger.Log($"[DIAGNOSTIC] TokenStore.SaveTokensIfRefreshTokenMatches -> _isPersistenceEnabled: {_isPersistenceEnabled}, _accessToken present: {!string.IsNullOrWhiteSpace(_accessToken)}, _refreshToken present: {!string.IsNullOrWhiteSpace(_refreshToken)}");

                if (_isPersistenceEnabled)
                {
                    AppLogger.Log("[DIAGNOSTIC] TokenStore.SaveTokensIfRefreshTokenMatches -> Invoking SaveSessionFileAtomic()");
                    SaveSessionFileAtomic();
                }
                else
                {
                    DeleteSessionFile();
                }

                return true;
            }
        }

        /// <summary>
        /// Uses the same ordinal check as SaveTokensIfRefreshTokenMatches, so a session is wiped
        /// only if no other caller has replaced the refresh token in the meantime.
        /// </summary>
        public static bool ClearTokensIfRefreshTokenMatches(string expectedRefreshToken)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                if (!string.Equals(_refreshToken, Normalize(expectedRefreshToken), StringComparison.Ordinal))
                {
                    return false;
                }

                // Unlike ResetMemoryState, this keeps the remembered identifier and password in
                // memory, although the file holding them is deleted.
                _accessToken = string.Empty;
                _refreshToken = string.Empty;
                _accessTokenExpiresAtUtc = null;
                _refreshTokenExpiresAtUtc = null;
                // Persistence is switched off, so later saves delete the file rather than recreate
                // it until IsPersistenceEnabled is set again.
                _isPersistenceEnabled = false;
                SessionState.Clear();
                DeleteSessionFile();
                return true;
            }
        }

        /// <summary>
        /// Unconditional form of ClearTokensIfRefreshTokenMatches: wipes tokens and expiries,
        /// disables persistence, clears SessionState and deletes the file whatever refresh token is
        /// current.
        /// </summary>
        public static void ClearTokens()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                _accessToken = string.Empty;
                _refreshToken = string.Empty;
                _accessTokenExpiresAtUtc = null;
                _refreshTokenExpiresAtUtc = null;
                _isPersistenceEnabled = false;
                SessionState.Clear();
                DeleteSessionFile();
            }
        }

        /// <summary>
        /// Lazily loads state once and expects the caller to hold SyncRoot, since the flag check
        /// and the load are not guarded here. If the file is readable and decrypts to a non-null
        /// payload, it fills every field, turns persistence on and returns without migrating. A
        /// missing file, blank file, blank decrypted text or null deserialization result falls
        /// through to TryMigrateLegacySettings. Any exception other than the two not-found kinds
        /// resets memory and returns without migrating.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;

            try
            {
                if (File.Exists(SessionFilePath))
                {
                    string encryptedStr = null;
                    // Makes up to three read attempts 50 ms apart to ride out a file briefly held
                    // by another writer; the third IOException is rethrown and lands in the
                    // IOException handler below.
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            encryptedStr = File.ReadAllText(SessionFilePath, Encoding.UTF8);
                            break;
                        }
                        catch (IOException)
                        {
                            if (i == 2) throw;
                            System.Threading.Thread.Sleep(50);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(encryptedStr))
                    {
                        var jsonPayload = DataProtectionHelper.Decrypt(encryptedStr);
                        if (!string.IsNullOrWhiteSpace(jsonPayload))
                        {
                            var data = JsonConvert.DeserializeObject<AuthSessionData>(jsonPayload);
                            if (data != null)
                            {
                                _accessToken = Normalize(data.AccessToken);
                                _refreshToken = Normalize(data.RefreshToken);
                                _accessTokenExpiresAtUtc = data.AccessTokenExpiresAtUtc;
                                _refreshTokenExpiresAtUtc = data.RefreshTokenExpiresAtUtc;
                                _rememberedIdentifier = Normalize(data.RememberedIdentifier);
                                _rememberedPassword = Normalize(data.RememberedPassword);
                                // Finding a stored session restores persistence, matching the rule
                                // that saves write the file only while it is enabled.
                                _isPersistenceEnabled = true;

                                AppLogger.Log($"[DIAGNOSTIC] TokenStore.EnsureInitialized -> auth_session.dat exists: true, decryption success: true, AccessToken present: {!string.IsNullOrWhiteSpace(_accessToken)}, RefreshToken present: {!string.IsNullOrWhiteSpace(_refreshToken)}, RefreshToken length: {_refreshToken?.Length ?? 0}, RememberedIdentifier present: {!string.IsNullOrWhiteSpace(_rememberedIdentifier)}, RefreshToken expiry: {_refreshTokenExpiresAtUtc}");

                                return;
                            }
                        }
                    }
                    else
                    {
                        // A blank file is logged here and then falls through to legacy migration.
                        AppLogger.Log("[DIAGNOSTIC] TokenStore.EnsureInitialized -> auth_session.dat exists: true, decryption success: false");
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // Initial state, proceed to legacy migration
            }
            catch (DirectoryNotFoundException)
            {
                // Initial state, proceed to legacy migration
            }
            catch (CryptographicException ex)
            {
                // A file that cannot be decrypted or parsed is deleted, so the next start does not
                // meet the same error; the access and IO handlers below leave the file in place.
                AppLogger.LogError("TokenStore.EnsureInitialized CryptographicException", ex);
                DeleteSessionFile();
                ResetMemoryState();
                return;
            }
            catch (JsonException ex)
            {
                AppLogger.LogError("TokenStore.EnsureInitialized JsonException", ex);
                DeleteSessionFile();
                ResetMemoryState();
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                AppLogger.LogError("TokenStore.EnsureInitialized UnauthorizedAccessException", ex);
                ResetMemoryState();
                return;
            }
            catch (IOException ex)
            {
                AppLogger.LogError("TokenStore.EnsureInitialized IOException", ex);
                ResetMemoryState();
                return;
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TokenStore.EnsureInitialized Exception", ex);
                ResetMemoryState();
                // Treat it as corrupt: safe fallbacks + log. Do not rethrow.
                return;
            }

            // Reached when no file was found, or its content was blank, decrypted to blank text or
            // deserialized to null.
            TryMigrateLegacySettings();
        }

        // Resets in-memory cache to a safe empty fallback state after any file corruption
        private static void ResetMemoryState()
        {
            // _isInitialized stays true, so after a reset the store remains empty for the rest of
            // the process unless new tokens are saved.
            _accessToken = string.Empty;
            _refreshToken = string.Empty;
            _accessTokenExpiresAtUtc = null;
            _refreshTokenExpiresAtUtc = null;
            _rememberedIdentifier = string.Empty;
            _rememberedPassword = string.Empty;
            _isPersistenceEnabled = false;
        }

        // Migrate session previously stored in legacy settings metadata without compromising raw passwords
        private static void TryMigrateLegacySettings()
        {
            try
            {
                UserServices.Properties.Default.Upgrade();
                UserSettings.Default.Upgrade();

                var legacyRefreshToken = Normalize(UserServices.Properties.Default.RefreshToken);
                var legacyRefreshExpiry = ParseUtc(UserServices.Properties.Default.RefreshTokenExpiresAtUtc);

                // Migrates only a non-blank legacy refresh token whose expiry is missing or still
                // in the future; otherwise the legacy settings are left untouched and the store
                // stays empty.
                if (!string.IsNullOrWhiteSpace(legacyRefreshToken)
                    && (!legacyRefreshExpiry.HasValue || legacyRefreshExpiry.Value > DateTime.UtcNow))
                {
                    // The remembered password is not carried over. Only the identifier is
                    // recovered, from the encrypted phone number, and a failure to decrypt it
                    // leaves the identifier empty.
                    _accessToken = Normalize(UserServices.Properties.Default.JwtToken);
                    _refreshToken = legacyRefreshToken;
                    _accessTokenExpiresAtUtc = ParseUtc(UserServices.Properties.Default.AccessTokenExpiresAtUtc);
                    _refreshTokenExpiresAtUtc = legacyRefreshExpiry;

                    var encryptedId = UserSettings.Default.EncryptedPhoneNumber;
                    if (!string.IsNullOrEmpty(encryptedId))
                    {
                        try
                        {
                            _rememberedIdentifier = Normalize(DataProtectionHelper.Decrypt(encryptedId));
                        }
                        catch
                        {
                            // Ignore
                        }
                    }

                    _isPersistenceEnabled = true;

                    // The session file is written before the legacy values are blanked out.
                    SaveSessionFileAtomic();
                    CleanupLegacySettings();
                    Helper.AppLogger.Log("TokenStore: Successfully migrated in-place legacy authentication session.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TokenStore.TryMigrateLegacySettings", ex);
            }
        }

        private static void CleanupLegacySettings()
        {
            try
            {
                // Blanks the four legacy token values and the encrypted password setting, then
                // saves both settings stores; the encrypted phone number is left as is.
                UserServices.Properties.Default.JwtToken = string.Empty;
                UserServices.Properties.Default.RefreshToken = string.Empty;
                UserServices.Properties.Default.AccessTokenExpiresAtUtc = string.Empty;
                UserServices.Properties.Default.RefreshTokenExpiresAtUtc = string.Empty;
                UserServices.Properties.Default.Save();

                UserSettings.Default.EncryptedPassword = null;
                UserSettings.Default.Save();
            }
            catch
            {
                // Ignore cleanup failures
            }
        }

        // Saves the session file cleanly without any temp backup copies
        private static void SaveSessionFileAtomic()
        {
            // Writes a full snapshot of all six in-memory values to the temp file, then moves it
            // over the real file, so a failed write leaves the previous file unchanged. Exceptions
            // are logged rather than passed to the caller, and the finally block removes any
            // leftover temp file.
            var tempFilePath = SessionFilePath + ".tmp";
            try
            {
                if (!Directory.Exists(SessionDirectory))
                {
                    Directory.CreateDirectory(SessionDirectory);
                }

                var data = new AuthSessionData
                {
                    AccessToken = _accessToken,
                    RefreshToken = _refreshToken,
                    AccessTokenExpiresAtUtc = _accessTokenExpiresAtUtc,
                    RefreshTokenExpiresAtUtc = _refreshTokenExpiresAtUtc,
                    RememberedIdentifier = _rememberedIdentifier,
                    RememberedPassword = _rememberedPassword
                };

                var jsonPayload = JsonConvert.SerializeObject(data);
                var encryptedPayload = DataProtectionHelper.Encrypt(jsonPayload);

                File.WriteAllText(tempFilePath, encryptedPayload, Encoding.UTF8);

                // Makes up to three swap attempts 50 ms apart; the third IOException is rethrown
                // to the outer catch and logged.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        if (File.Exists(SessionFilePath))
                        {
                            try
                            {
                                // With a null backup path, File.Replace swaps the temp file in
                                // without keeping the old one. If the target vanished after the
                                // Exists check, the FileNotFoundException falls back to a plain
                                // move.
                                File.Replace(tempFilePath, SessionFilePath, null, true);
                            }
                            catch (FileNotFoundException)
                            {
                                File.Move(tempFilePath, SessionFilePath);
                            }
                        }
                        else
                        {
                            // File.Move fails with an IOException if the target appeared in the
                            // meantime; the retry loop then takes the Replace branch.
                            File.Move(tempFilePath, SessionFilePath);
                        }
                        break; // Success
                    }
                    catch (IOException)
                    {
                        if (i == 2) throw;
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TokenStore.SaveSessionFileAtomic", ex);
            }
            finally
            {
                try
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                catch
                {
                    // Ignore cleanup exception
                }
            }
        }

        private static void DeleteSessionFile()
        {
            // Removes both the session file and any stray temp file; errors are logged and not
            // thrown, so the in-memory clearing done by callers still completes.
            try
            {
                if (File.Exists(SessionFilePath))
                {
                    File.Delete(SessionFilePath);
                }

                var tempFilePath = SessionFilePath + ".tmp";
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError("TokenStore.DeleteSessionFile", ex);
            }
        }

        /// <summary>
        /// Maps null to an empty string, so token comparisons and presence checks never see null.
        /// </summary>
        private static string Normalize(string value) => value ?? string.Empty;

        /// <summary>
        /// Parses legacy expiry strings with the invariant culture. RoundtripKind keeps the kind
        /// given by the text: a value ending in "Z" stays UTC, and one with an offset is converted.
        /// One with no zone information is Unspecified, and ToUniversalTime treats it as local
        /// time. Blank or unparsable input gives null, which the migration treats as having no
        /// expiry.
        /// </summary>
        private static DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
            {
                return parsed.ToUniversalTime();
            }

            return null;
        }
            /// <summary>
            /// Defines the JSON shape of the session file. Under Newtonsoft's default naming, these
            /// property names are the keys, so renaming one stops existing files from restoring
            /// that value.
            /// </summary>
            private class AuthSessionData
            {
                public string AccessToken { get; set; }
                public string RefreshToken { get; set; }
                public DateTime? AccessTokenExpiresAtUtc { get; set; }
                public DateTime? RefreshTokenExpiresAtUtc { get; set; }
                public string RememberedIdentifier { get; set; }
                public string RememberedPassword { get; set; }
            }
        }
    }
