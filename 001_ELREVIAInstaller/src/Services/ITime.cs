/*
 * Supplies the current time and an awaitable, cancellable delay behind an interface, so callers do
 * not read the clock directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services
{
    public interface ITime
    {
        DateTime Now { get; }

        Task Delay(TimeSpan delay, CancellationToken cancellationToken = default);
    }
}
