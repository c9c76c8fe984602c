/*
 * Resolves every registered consumer of an event type from the service container, runs each in
 * ascending Sort order and logs any consumer exception so the remaining consumers still run.
 * PublishAsync awaits each handler in turn, while Publish blocks the calling thread on each
 * handler's task. Consumer exceptions are not rethrown to the caller.
 */
using NewLife.Log;
using NewLife.Model;
using Cysano.Events;
using Cysano.Infrastructure;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cysano.NCube.Events
{
    /// <summary>
    ///     Represents a service to publish events
    /// </summary>
    public class EventPublisher : IEventPublisher
    {
        /// <summary>
        ///     Publish event
        /// </summary>
        /// <typeparam name="TEvent">Type of event</typeparam>
        /// <param name="event">Event object</param>
        public virtual async Task PublishAsync<TEvent>(TEvent @event)
        {
            // The consumers are read into a list before sorting, so the container is queried once
            // for each publish.
            var consumers = ObjectContainer.Provider.GetCysanoServices<IConsumer<TEvent>>().ToList();

            // OrderBy is a stable sort, so consumers with equal Sort values keep the order in
            // which the container returned them.
            foreach (var consumer in consumers.OrderBy(e => e.Sort))
            {
                try
                {
                    // ConfigureAwait(false) lets the next consumer continue without returning to
                    // the caller's synchronization context.
                    await consumer.HandleEventAsync(@event).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failure while logging is swallowed so it cannot stop the loop or escape to
                    // the publisher.
                    try
                    {
                        XTrace.WriteLine("[EventPublisher.PublishAsync]" + ex.Message);
                        XTrace.WriteException(ex);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        /// <summary>
        ///     Publish event
        /// </summary>
        /// <typeparam name="TEvent">Type of event</typeparam>
        /// <param name="event">Event object</param>
        public virtual void Publish<TEvent>(TEvent @event)
        {
            // As in PublishAsync, consumers run in ascending Sort order.
            var consumers = ObjectContainer.Provider.GetCysanoServices<IConsumer<TEvent>>().ToList();

            foreach (var consumer in consumers.OrderBy(e => e.Sort))
            {
                try
                {
                    // Wait wraps a handler failure in an AggregateException, so the message logged
                    // below is the wrapper's rather than the inner exception's.
                    consumer.HandleEventAsync(@event).Wait();
                }
                catch (Exception ex)
                {
                    try
                    {
                        XTrace.WriteLine("[EventPublisher.Publish]" + ex.Message);
                        XTrace.WriteException(ex);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }
    }
}
