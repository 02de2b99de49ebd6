using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// IsMatch turns true as soon as any result text is added.
    /// </summary>
    public class SearchResult
    {
        public SearchResult(string filterText, bool isMatch)
        {
            FilterText = filterText;
            ResultTexts = new ConcurrentDictionary<string, List<string>>();
            
            IsMatch = isMatch;
        }

        public string FilterText { get; }
        
        // <Key, Value>
        //
        // Key: string, e.g. "Package.Key", for grouping the results.
        // 
        // Value: list of strings of each individual result details that is associated with the "Key" (i.e., Package.Key),
        //  best to show the match result with some context such as other result details.
        //  e.g. "Package.Description".
        public ConcurrentDictionary<string, List<string>> ResultTexts { get; }
        
        public bool IsMatch { get; set; }

        public void AddOrAppendResultText(string key, string text)
        {
            // Check then TryAdd can race, but TryAdd keeps the first list, and the lookup below
            // always uses the stored one.
            if (! ResultTexts.ContainsKey(key))
            {
                ResultTexts.TryAdd(key, new List<string>());
            }

            if (ResultTexts.TryGetValue(key, out var resultTextList))
            {
                // The inner List is not thread-safe, so concurrent appends to one key are not
                // synchronized.
                resultTextList.Add(text);
                IsMatch = true;
            }
        }
    }
}
