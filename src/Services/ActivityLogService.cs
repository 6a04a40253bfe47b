/*
 * Keeps an in-memory, size-capped list of status messages for each account and mirrors it to a
 * JSON file under the user's local application data folder. Logging a message or clearing the
 * history raises an event and starts a save of the whole list. Loading reads the file once per
 * path and puts its entries ahead of any messages logged in the meantime. One lock guards the
 * list, path and loaded flag, and a one-slot semaphore keeps file reads and writes from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services
{
    public class ActivityLogService
    {
        private const string AppFolder = "PhotoOrganizerAI";
        private const string LogFile = "activity_log.json";
        /// <summary>
        /// When the list grows past this cap, the oldest entries are removed from the front; for
        /// example, 1003 messages lose their first 3.
        /// </summary>
        private const int MaxLogCount = 1000;

        private string _logPath;
        private readonly ILogger<ActivityLogService> _logger;
        /// <summary>
        /// Stays false until a load for the current path finishes, and an account switch resets it
        /// so the new file is read.
        /// </summary>
        private bool _isLoaded;
        private readonly SemaphoreSlim _saveSemaphore = new(1, 1);
        
        private readonly List<StatusMessage> _messages = new();
        private readonly object _lock = new();

        public event EventHandler<StatusMessage>? OnNewMessage;
        public event EventHandler? OnHistoryCleared;
        public event EventHandler<List<StatusMessage>>? OnHistoryLoaded;

        /// <summary>
        /// Without a path, this uses the default folder "local@local" and points the global log
        /// directory at its logs subfolder; a given path leaves the global directory as it was.
        /// </summary>
        public ActivityLogService(ILogger<ActivityLogService> logger, string? logPath = null)
        {
            _logger = logger;
            if (logPath != null)
            {
                _logPath = logPath;
            }
            else
            {
                string baseTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolder, "local@local");
                Directory.CreateDirectory(baseTemp);
                Logging.GlobalLogConfig.CurrentLogDirectory = Path.Combine(baseTemp, "logs");
                Directory.CreateDirectory(Logging.GlobalLogConfig.CurrentLogDirectory);
                _logPath = Path.Combine(baseTemp, LogFile);
            }
        }

        public async Task UpdateLogPathAsync(string email)
        {
            // Splitting on invalid file-name characters and joining with underscores turns "a/b@x"
            // into "a_b@x"; blank input falls back to the default folder.
            string safeEmail = string.IsNullOrWhiteSpace(email) ? "local@local" : string.Join("_", email.Split(Path.GetInvalidFileNameChars()));
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolder, safeEmail);
            Directory.CreateDirectory(baseDir);
            
            Logging.GlobalLogConfig.CurrentLogDirectory = Path.Combine(baseDir, "logs");
            Directory.CreateDirectory(Logging.GlobalLogConfig.CurrentLogDirectory);

            // The path, flag and list change together under the lock, so a concurrent load or save
            // sees a matching set.
            lock (_lock)
            {
                _logPath = Path.Combine(baseDir, LogFile);
                _isLoaded = false;
                _messages.Clear();
            }
            OnHistoryCleared?.Invoke(this, EventArgs.Empty);
            await LoadHistoryAsync();
        }

        public async Task LoadHistoryAsync()
        {
            // This unlocked check only skips needless work; the real decision is made again under
            // the lock below.
            if (_isLoaded) return;

            // The semaphore keeps saves from writing the file while it is read. The path is taken
            // once, so an account switch meanwhile is seen below.
            await _saveSemaphore.WaitAsync();
            string path;
            lock (_lock) { path = _logPath; }
            List<StatusMessage>? loaded = null;
            try
            {
                if (File.Exists(path))
                {
                    var json = await File.ReadAllTextAsync(path);
                    loaded = JsonSerializer.Deserialize<List<StatusMessage>>(json);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load activity log history.");
            }
            finally
            {
                List<StatusMessage> historyCopy;
                lock (_lock)
                {
                    // Only the first load of the current account's file fills the history. Messages
                    // logged while it was read stay, after the loaded ones. It is marked loaded even
                    // when reading fails, so a corrupt or unreadable file leaves an empty history
                    // and later calls do not retry.
                    if (path == _logPath && !_isLoaded)
                    {
                        if (loaded != null)
                        {
                            _messages.InsertRange(0, loaded);
                            // Trimming drops from the front, so the oldest loaded entries go
                            // first.
                            if (_messages.Count > MaxLogCount)
                            {
                                _messages.RemoveRange(0, _messages.Count - MaxLogCount);
                            }
                        }
                        _isLoaded = true;
                    }
                    historyCopy = _messages.ToList();
                }
                _saveSemaphore.Release();
                // Handlers get a copy taken under the lock, so they can read it while other
                // threads keep logging.
                OnHistoryLoaded?.Invoke(this, historyCopy);
            }
        }

        public void LogAction(string message, StatusSeverity severity = StatusSeverity.Info)
        {
            StatusMessage statusMsg = new()
            {
                Message = message,
                Severity = severity
            };

            lock (_lock)
            {
                _messages.Add(statusMsg);
                if (_messages.Count > MaxLogCount)
                {
                    _messages.RemoveRange(0, _messages.Count - MaxLogCount);
                }
            }

            OnNewMessage?.Invoke(this, statusMsg);
            
            // The save is not awaited here; the task is kept so tests can await it, and saves
            // queue on the semaphore.
            SaveTaskForTests = SaveHistoryAsync();
        }

        public Task? SaveTaskForTests { get; private set; }

        public void ClearHistory()
        {
            lock (_lock)
            {
                _messages.Clear();
            }
            OnHistoryCleared?.Invoke(this, EventArgs.Empty);

            SaveTaskForTests = SaveHistoryAsync();
        }

        /// <summary>
        /// The caller gets a copy, so changing it has no effect on the log.
        /// </summary>
        public List<StatusMessage> GetHistory()
        {
            lock (_lock)
            {
                return _messages.ToList();
            }
        }

        private async Task SaveHistoryAsync()
        {
            await _saveSemaphore.WaitAsync();
            try
            {
                List<StatusMessage> copy;
                string path;
                // The list and path are read when the write starts, not when the save was
                // requested, so the file gets the newest list, and after an account switch it goes
                // to the new path.
                lock (_lock) { copy = _messages.ToList(); path = _logPath; }
                string json = JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(path, json);
            }
            catch (Exception ex)
            {
                // A failed save is only logged; the history stays in memory, and the next save
                // rewrites the whole file.
                _logger.LogWarning(ex, "Failed to save activity log history.");
            }
            finally
            {
                _saveSemaphore.Release();
            }
        }
    }
}
