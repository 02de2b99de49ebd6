/*
 * Keeps a list of log entries, added as plain text or as ILogEntry objects. Entries can all be
 * marked viewed, and the list can be saved or loaded, each reporting success as a bool.
 */
using System;
using System.Collections.Generic;

namespace ELREVIA.Installer.WPF.Services
{
    public interface INotificationLogService
    {
        EventHandler OnEntriesChanged { get; set; }

        List<ILogEntry> Logs { get; }

        void MarkAllViewed();

        void Add(string message);

        void Add(ILogEntry logEntry);

        bool Save();

        bool Load();
    }
}
