/*
 * Log entry with a settable message, a timestamp kept as a string and a viewed flag; IComparable
 * lets entries be sorted against each other.
 */
using System;

namespace ELREVIA.Installer.WPF.Services
{
    public interface ILogEntry : IComparable<ILogEntry>
    {
        string Message { get; set; }

        string Timestamp { get; set; }

        bool Viewed { get; set; }
    }
}
