/*
 * Keeps a lock-guarded, registration-ordered list of (message type, service type, name) entries
 * for queue message handlers. Register accepts a service type only if it implements
 * IQueueMessageHandler<T> for the given message type, and it ignores a repeated identical entry.
 * GetRegistrations returns every entry whose message type is assignable from the requested type,
 * so handlers registered for a base type or interface also match, with duplicates by service type
 * and name removed.
 */
using System;
using System.Collections.Generic;

namespace Velvavel.ThreadingModel.Messaging
{
    /// <summary>
    /// Result item handed to callers; it carries no message type because GetRegistrations already
    /// filters by the requested type.
    /// </summary>
    internal sealed class QueueMessageHandlerRegistration
    {
        public QueueMessageHandlerRegistration(Type serviceType, string name)
        {
            ServiceType = serviceType;
            Name = name;
        }

        public Type ServiceType { get; }

        public string Name { get; }
    }

    internal sealed class QueueMessageHandlerRegistry
    {
        /// <summary>
        /// Stored record; the message type is kept so lookups can match by assignability instead of
        /// by equality.
        /// </summary>
        private sealed class Entry
        {
            public Entry(Type messageType, Type serviceType, string name)
            {
                MessageType = messageType;
                ServiceType = serviceType;
                Name = name;
            }

            public Type MessageType { get; }

            public Type ServiceType { get; }

            public string Name { get; }
        }

        /// <summary>
        /// Guards every read and write of _registrations.
        /// </summary>
        private readonly object _sync = new object();
        private readonly List<Entry> _registrations = new List<Entry>();

        public void Register(Type messageType, Type serviceType, string name)
        {
            if (messageType == null)
            {
                throw new ArgumentNullException(nameof(messageType));
            }

            if (serviceType == null)
            {
                throw new ArgumentNullException(nameof(serviceType));
            }

            // Closes the generic handler interface over messageType; IsAssignableFrom is true when
            // serviceType implements it, so any other type fails before anything is stored.
            Type handlerType = typeof(IQueueMessageHandler<>).MakeGenericType(messageType);
            if (!handlerType.IsAssignableFrom(serviceType))
            {
                throw new ArgumentException("Тип " + serviceType.FullName + " не реализует " + handlerType.FullName + ".", nameof(serviceType));
            }

            lock (_sync)
            {
                // Linear duplicate scan: the same triple registered twice is a silent no-op. Names
                // compare ordinally, and two null names count as equal.
                foreach (Entry item in _registrations)
                {
                    if (item.ServiceType == serviceType && item.MessageType == messageType &&
                        string.Equals(item.Name, name, StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                _registrations.Add(new Entry(messageType, serviceType, name));
            }
        }

        public IReadOnlyList<QueueMessageHandlerRegistration> GetRegistrations(Type messageType)
        {
            var results = new List<QueueMessageHandlerRegistration>();
            lock (_sync)
            {
                foreach (Entry registration in _registrations)
                {
                    // An entry registered for object also matches a request for string, because
                    // object is assignable from string.
                    if (!registration.MessageType.IsAssignableFrom(messageType))
                    {
                        continue;
                    }

                    // One service can be registered under several message types that all match;
                    // only its first occurrence per name is kept, so results follow registration
                    // order.
                    if (!Contains(results, registration.ServiceType, registration.Name))
                    {
                        results.Add(new QueueMessageHandlerRegistration(registration.ServiceType, registration.Name));
                    }
                }
            }

            // A new list built under the lock, so the caller can enumerate it without holding
            // _sync; it is empty when nothing matches.
            return results;
        }

        private static bool Contains(List<QueueMessageHandlerRegistration> registrations, Type serviceType, string name)
        {
            foreach (QueueMessageHandlerRegistration registration in registrations)
            {
                if (registration.ServiceType == serviceType && string.Equals(registration.Name, name, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
