using System.Threading;

namespace Velvavel.ThreadingModel.Core
{
    /// <summary>The dispatcher thread's context: Post queues a continuation, Send runs on the dispatcher thread and waits.</summary>
    internal sealed class StaSynchronizationContext : SynchronizationContext
    {
        private readonly SingleThreadedDispatcher _dispatcher;

        public StaSynchronizationContext(SingleThreadedDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _dispatcher.PostContinuation(d, state);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            _dispatcher.Send(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
