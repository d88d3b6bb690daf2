/*
 * Lets async continuations resume on a given DispatcherQueue by turning each Post into a queue
 * item; synchronous Send is refused.
 */
using System;
using System.Threading;
using Windows.System;

namespace ArcInstaller
{
    public class DispatcherQueueSynchronizationContext : SynchronizationContext
    {
        readonly DispatcherQueue m_dispatcherQueue;

        public DispatcherQueueSynchronizationContext(DispatcherQueue dispatcherQueue)
        {
            if (dispatcherQueue == null)
            {
                throw new ArgumentNullException("dispatcherQueue");
            }
            m_dispatcherQueue = dispatcherQueue;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            if (d == null)
            {
                throw new ArgumentNullException("d");
            }

            // Returns at once, and the callback runs later on the queue's thread.
            m_dispatcherQueue.TryEnqueue(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            // Throws on every call, so code that needs a synchronous Send can't use this context.
            throw new NotSupportedException("The send method is not supported, use Post instead.");
        }

        public override SynchronizationContext CreateCopy()
        {
            // Copies share the same queue, so posts through a copy land on the same thread.
            return new DispatcherQueueSynchronizationContext(m_dispatcherQueue);
        }
    }
}
