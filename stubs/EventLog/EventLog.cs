// Stand-in for the Windows event log: the System.Diagnostics.EventLog members the shipped code calls.
// Sources are folders and entries lines of a text file, under $ELREVIA_EVENTLOG (default ~/.eventlog):
// <root>/<log name>/<source>/entries.log; a source's log is found by the folder that holds it.
namespace System.Diagnostics
{
    public enum EventLogEntryType { Error = 1, Warning = 2, Information = 4, SuccessAudit = 8, FailureAudit = 16 }

    public static class EventLog
    {
        private static string Root => Environment.GetEnvironmentVariable("ELREVIA_EVENTLOG")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".eventlog");

        public static bool SourceExists(string source) => FindSource(source) != null;

        public static void CreateEventSource(string source, string logName)
        {
            if (SourceExists(source))
            {
                throw new ArgumentException($"Source {source} already exists on the local computer.");
            }
            Directory.CreateDirectory(Path.Combine(Root, logName, source));
        }

        public static string LogNameFromSourceName(string source, string machineName) =>
            FindSource(source) is string folder ? Path.GetFileName(Path.GetDirectoryName(folder)) : string.Empty;

        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            string folder = FindSource(source) ?? Directory.CreateDirectory(Path.Combine(Root, "Application", source)).FullName;
            File.AppendAllText(Path.Combine(folder, "entries.log"), $"{DateTime.Now:O}\t{type}\t{message}{Environment.NewLine}");
        }

        private static string FindSource(string source) =>
            Directory.Exists(Root)
                ? Directory.GetDirectories(Root).Select(log => Path.Combine(log, source)).FirstOrDefault(Directory.Exists)
                : null;
    }
}
