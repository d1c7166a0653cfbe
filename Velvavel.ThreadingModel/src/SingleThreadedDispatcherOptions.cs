/*
 * Settings read when a dispatcher is built. A negative MaxQueueLength is rejected and zero means
 * unbounded, null timeouts wait without limit, and startup and dispose waits default to 10 and 5
 * seconds.
 */
using System;
using System.Threading;

namespace Velvavel.ThreadingModel
{
    public sealed class SingleThreadedDispatcherOptions
    {
        public string ThreadName { get; set; }

        /// <summary>
        /// The default value of ApartmentState is STA, so the thread is STA unless this is changed;
        /// Unknown leaves the runtime default.
        /// </summary>
        public ApartmentState ApartmentState { get; set; }

        public int MaxQueueLength { get; set; }

        public TimeSpan? InvokeTimeout { get; set; }

        public TimeSpan? HandlerTimeout { get; set; }

        public bool IgnoreUnhandledMessages { get; set; }

        public bool UseMessagePump { get; set; } = true;

        public bool ContinueOnHandlerError { get; set; } = true;

        public TimeSpan StartupTimeout { get; set; } = TimeSpan.FromSeconds(10);

        public TimeSpan DisposeTimeout { get; set; } = TimeSpan.FromSeconds(5);
    }
}
