using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// The default <see cref="ITime"/>. 
    /// </summary>
    public sealed class Time : ITime
    {
        /// <inheritdoc cref="ITime.Now"/>
        public DateTime Now => DateTime.Now;

        /// <inheritdoc cref="ITime.Delay(TimeSpan, CancellationToken)"/>
        public Task Delay(TimeSpan delay, CancellationToken cancellationToken = default)
        {
            // Cancellation completes the task as canceled rather than returning.
            return Task.Delay(delay, cancellationToken);
        }
    }
}
