/*
 * Holds the notifications shown to the user in memory and stores them as indented JSON in the
 * host's content root. Add and MarkAllViewed change the list under a lock and raise
 * OnEntriesChanged after releasing it. Load runs once from the constructor and can be called again
 * to replace the list from disk, while Save writes the whole list. Both methods report failure by
 * returning false and logging a warning instead of throwing. The newest-first order comes from
 * LogEntry.CompareTo, which compares timestamps in reverse.
 */
using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELREVIA.Installer.WPF.Services
{
    /// <summary>
    /// Keeps the notifications shown to the user, newest first, in a JSON file under the content
    /// root so the log survives a restart.
    /// </summary>
    public sealed class NotificationLogService : INotificationLogService
    {
        private const string FileName = "notification-log.json";
        private readonly string _filePath;
        private readonly ILogger<NotificationLogService> _logger;
        /// <summary>
        /// Guards Logs inside this class. The lock is private, so code using the public Logs list
        /// cannot take it.
        /// </summary>
        private readonly object _sync = new();

        public NotificationLogService(IHostEnvironment hostEnvironment, ILogger<NotificationLogService> logger)
        {
            _filePath = Path.Combine(hostEnvironment.ContentRootPath, FileName);
            _logger = logger;
            // Runs while OnEntriesChanged is still unset, so the first load raises no handler.
            Load();
        }

        public EventHandler OnEntriesChanged { get; set; }

        public List<ILogEntry> Logs { get; } = new();

        public void MarkAllViewed()
        {
            lock (_sync)
            {
                Logs.ForEach(entry => entry.Viewed = true);
            }

            OnEntriesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Add(string message) => Add(new LogEntry(message));

        public void Add(ILogEntry logEntry)
        {
            lock (_sync)
            {
                Logs.Add(logEntry);
                // Sorting after every add keeps the list newest first, even when an entry arrives
                // with an older timestamp.
                Logs.Sort();
            }

            OnEntriesChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool Save()
        {
            try
            {
                lock (_sync)
                {
                    // The list is serialised while holding the lock, so an Add cannot change it
                    // halfway through the write.
                    File.WriteAllText(_filePath, JsonConvert.SerializeObject(Logs, Formatting.Indented));
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to save the notification log to {File}", _filePath);
                return false;
            }
        }

        public bool Load()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return false;
                }

                // A file that deserialises to null becomes an empty list, which then clears the
                // current entries.
                var entries = JsonConvert.DeserializeObject<List<LogEntry>>(File.ReadAllText(_filePath)) ?? new();
                lock (_sync)
                {
                    Logs.Clear();
                    Logs.AddRange(entries);
                    Logs.Sort();
                }

                OnEntriesChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to load the notification log from {File}", _filePath);
                return false;
            }
        }
    }

    /// <summary>
    /// One notification with its local time; entries sort newest first.
    /// </summary>
    public sealed class LogEntry : ILogEntry
    {
        public const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

        public LogEntry()
        {
        }

        public LogEntry(string message)
        {
            Message = message;
            // Local time in an invariant fixed format, so the string does not depend on the user's
            // locale. Entries from the same second compare as equal.
            Timestamp = DateTime.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        }

        public string Message { get; set; }

        public string Timestamp { get; set; }

        public bool Viewed { get; set; }

        /// <summary>
        /// Ordinal order of the fixed year-first format matches chronological order. The arguments
        /// are swapped so that a later timestamp compares as smaller and sorts first.
        /// </summary>
        public int CompareTo(ILogEntry other) => string.CompareOrdinal(other?.Timestamp, Timestamp);
    }
}
