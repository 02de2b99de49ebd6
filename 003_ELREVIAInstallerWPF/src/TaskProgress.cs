/*
 * Immutable progress snapshot holding a value, optional maximum, unit and current item, whose
 * ProgressDescription turns them into display text, scaling byte counts to KB or MB.
 */
using System;
using System.Linq;

namespace ELREVIA.Installer.WPF;

/// <summary>
/// Task progress props.
/// </summary>
public sealed class TaskProgress
{
    /// <summary>
    /// Current progress value.
    /// </summary>
    public long Value { get; }

    /// <summary>
    /// Maximum progress value.
    /// </summary>
    public long? MaxValue { get; }

    /// <summary>
    /// Measuring units.
    /// </summary>
    public string? Unit { get; }

    /// <summary>
    /// Current item.
    /// </summary>
    public string? CurrentItem { get; }

    /// <summary>
    /// Human-readable progress description.
    /// </summary>
    public string? ProgressDescription
    {
        get
        {
            var unit = Unit;
            var value = Value;
            var maxValue = MaxValue;
            if (new[] { "b", "byte", "bytes" }.Contains(unit, StringComparer.OrdinalIgnoreCase))
            {
                // The scale is chosen from the maximum when known, else the value, so both numbers
                // share one unit; e.g. 20,971,520 of 52,428,800 bytes exceeds 10 MB and gives "20
                // / 50 MB" by integer division.
                var referenceSize = maxValue ?? value;
                if (referenceSize > 10 * 1024 * 1024)
                {
                    value = value / (1024 * 1024);
                    maxValue = maxValue / (1024 * 1024);
                    unit = "MB";
                }
                else if (referenceSize > 1024)
                {
                    value = value / 1024;
                    maxValue = maxValue / 1024;
                    unit = "KB";
                }
            }

            // A null or zero maximum drops the "value / max" form, and a zero value with no unit
            // yields null.
            if (maxValue is > 0)
            {
                return $"{value:N0} / {maxValue:N0} {unit}";
            }
            if (value > 0 || !string.IsNullOrEmpty(unit))
            {
                return $"{value:N0} {unit}";
            }
            return null;
        }
    }

    public TaskProgress(long value, long? maxValue = null, string? unit = null, string? currentItem = null)
    {
        Value = value;
        MaxValue = maxValue;
        Unit = unit;
        CurrentItem = currentItem;
    }
}
