using System.Collections;

namespace ELREVIA.Installer.Services.Sandbox;

/// <summary>
/// Parses once in the constructor into a list; the enumerator skips configuration entries, and
/// GetAllEntries still exposes them.
/// </summary>
public class IniFile : IEnumerable<IniFile.IniEntry>
{
    private readonly string _path;
    private readonly List<IniEntry> _entries = new();
    private bool _isInitialized;

    public class IniEntry
    {
        public string Section { get; }
        public string Name { get; }
        public FileSystemInfo OriginalPath { get; }
        public FileSystemInfo SandboxPath { get; set; }
        public IniEntry IncludedIn { get; set; }
        public bool OriginalEndedWithSeparator { get; }

        public IniEntry(string section, string name, string originalPath)
        {
            Section = section;
            Name = name;

            // Type is decided by what exists on disk now; a missing path, even a folder-like one,
            // becomes a FileInfo.
            if (Directory.Exists(originalPath))
            {
                string tmp = originalPath;

                // Appends a trailing separator so a folder's FullName always ends with one; the
                // flag records whether the input already had it.
                if (!originalPath.EndsWith(Path.DirectorySeparatorChar))
                {
                    tmp = $"{originalPath}{Path.DirectorySeparatorChar}";
                }
                else
                {
                    OriginalEndedWithSeparator = true;
                }

                OriginalPath = new DirectoryInfo(tmp);
            }
            else
            {
                OriginalPath = new FileInfo(originalPath);
            }
        }

    }

    public IniFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new ArgumentException(nameof(path));
        }
        _path = path;

        Init();
    }

    private void Init()
    {
        if (_isInitialized) return;

        string section = string.Empty;
        var iniDir = Path.GetDirectoryName(_path);
        // lazy load all lines as sequence
        foreach (string line in File.ReadLines(_path))
        {
            if (line.StartsWith('['))
            {
                // Keeps the whole header line, brackets included, which is why comparisons use
                // "[Configuration]".
                section = line;
            }
            else if (line.StartsWith("DummyForUTF-8") || string.IsNullOrEmpty(line))
            {
                // Until Setup files are completely self-contained, we must
                // ignore lines that are inserted by CreateSelfContainedIni
            }
            else
            {
                // Only the text between the first and second '=' is used as the path; a line
                // without '=' throws on split[1].
                var split = line.Split('=');
                var originalPath = split[1];
                if (!Path.IsPathFullyQualified(originalPath))
                {
                    // Relative paths resolve against the ini file's folder, not the working
                    // directory, and are normalised.
                    originalPath = Path.Combine(iniDir, originalPath);
                    originalPath = Path.GetFullPath(originalPath);
                }
                _entries.Add(new IniEntry(section, split[0], originalPath));
            }
        }
        _isInitialized = true;
    }

    /// <summary>
    /// This will remove any duplicate directories or files that are subdirs of a previously added directory from the output
    /// </summary>
    public List<IniEntry> GetPrunedEntries()
    {
        List<IniEntry> allUniqueEntries = new();
        foreach (IniEntry entry in this)
        {
            // if a new unique entry is the child of an entry in the collection
            // set that entry as a child of the other and don't add to queue
            IniEntry parent = allUniqueEntries.FirstOrDefault(x => IOUtils.IsSubDirOrFile(x.OriginalPath.FullName, entry.OriginalPath.FullName));
            if (parent != null)
            {
                entry.IncludedIn = parent;
                continue;
            }

            // if a new entry is a parent for an entry in the collection
            // set those entries as children
            var children = allUniqueEntries.FindAll(
                x => IOUtils.IsSubDirOrFile(entry.OriginalPath.FullName, x.OriginalPath.FullName)
            );
            if (children.Any())
            {
                // tie them to the new entry
                foreach (var child in children)
                {
                    // Moves entries that pointed at the demoted child onto the new parent, so
                    // IncludedIn always names a kept entry and never forms a chain.
                    foreach (var duplicateEntry in _entries.Where(y => y.IncludedIn == child))
                    {
                        duplicateEntry.IncludedIn = entry;
                    }
                    child.IncludedIn = entry;
                    // parent child relationship must be removed from the queue
                    allUniqueEntries.Remove(child);
                }
            }

            // no parent children relationship was found - add
            // "global unique" to the queue to gather all of its "local sub dir
            // unique" entries
            allUniqueEntries.Add(entry);
        }

        return allUniqueEntries;
    }

    public IEnumerator<IniEntry> GetEnumerator()
    {
        // An entry is kept only when both differ, so every [Configuration] entry and any
        // RepositoryRoot entry in any section are skipped.
        return _entries.Where(
            x => x.Section != "[Configuration]" && x.Name != "RepositoryRoot"
        ).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public List<IniEntry> GetAllEntries()
    {
        // Returns the live list, so callers' changes affect this instance.
        return _entries;
    }

    public bool HasRepositoryRoot()
    {
        return _entries.Any(
            x => x.Section == "[Configuration]" && x.Name == "RepositoryRoot"
        );
    }
}
