using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BRIRIREX.HealthMonitor.Settings
{
    public class UserSettingsService : IUserSettingsService
    {
        /// <summary>
        /// On Windows this is under the roaming AppData folder, in HealthMonitor\settings.json.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HealthMonitor",
            "settings.json");

        private UserAppSettings m_settings = new();
        public UserAppSettings Settings
        {
            get => m_settings;
            private set => m_settings = value;
        }
        private ILogger<UserSettingsService> _logger;
        private JsonSerializerOptions JsonOptions { get; set; }

        /// <summary>
        /// Lets only one write at a time touch the file, whether from Save or SaveDeferred.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        /// <summary>
        /// The newest serialized state. Every write takes it under the lock, so a write that runs
        /// late never puts an older state over a newer one.
        /// </summary>
        private volatile string _latestJson = string.Empty;

        public UserSettingsService(ILogger<UserSettingsService> logger) 
        {
            _logger = logger;
            JsonOptions = new JsonSerializerOptions { WriteIndented = true };
            if (File.Exists(SettingsPath))
            {
                try
                {
                    // Reads with default options. A missing file, or a file holding JSON null,
                    // keeps the built-in defaults.
                    var settings = JsonSerializer.Deserialize<UserAppSettings>(File.ReadAllText(SettingsPath));
                    if (settings is not null)
                        m_settings = settings;
                }
                catch (Exception ex)
                {
                    // On failure the defaults stay in use, and the next save overwrites the file.
                    _logger.LogError( "Unable to load user settings - {exception}", ex);
                }
            }
        }

        /// <summary>
        /// Immediate, blocking write of the current settings.
        /// </summary>
        public void Save()
        {
            // Serialized before waiting on the lock, so the file gets the state at the moment of
            // the call, or a later one.
            _latestJson = JsonSerializer.Serialize(m_settings, JsonOptions);

            _writeLock.Wait();
            try
            {
                // Unlike SaveDeferred, write errors reach the caller. The finally block still
                // releases the lock.
                WriteToDisk(_latestJson);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Fire-and-forget write on a background thread — use for UI-triggered changes
        /// where blocking the UI thread is undesirable.
        /// </summary>
        public void SaveDeferred()
        {
            // Serialize on the calling thread to capture current state.
            // Capture the JSON string so the background task doesn't
            // read a partially mutated settings object.
            _latestJson = JsonSerializer.Serialize(m_settings, JsonOptions);

            _ = Task.Run(async () =>
            {
                await _writeLock.WaitAsync();
                try
                {
                    WriteToDisk(_latestJson);
                }
                catch (Exception e)
                {
                    // Errors are only logged. The caller never learns of a failed write.
                    _logger.LogError( "Unable to save user settings - {exception}", e);
                }
                finally
                {
                    _writeLock.Release();
                }
            });
        }

        private static void WriteToDisk(string json)
        {
            // Needed on first run. It does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, json);
        }
    }
}
