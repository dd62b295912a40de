/*
 * Keeps services in a list ordered by descending priority and hands out the first one whose
 * CanProcess accepts the given arguments, so the list order decides which service wins. Register
 * records that a custom service exists, while RegisterDefault adds built-in services without doing
 * so.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Plugins
{
    public class ServiceProviderBase<TService, TServiceArgs> where TService : IService<TServiceArgs> where TServiceArgs : ServiceArgs
    {
        private readonly List<ServiceRegistration> _serviceRegistrations = new List<ServiceRegistration>();

        class ServiceRegistration
        {
            public TService Service { get; set; }
            public int Priority { get; set; }
        }

        internal bool HasCustomServices { get; private set; }


        internal void RegisterDefault(TService service, int priority = 0)
        {
            RegisterInternal(service, priority);
        }

        public void Register(TService service, int priority = 0)
        {
            RegisterInternal(service, priority);
            HasCustomServices = true;
        }

        void RegisterInternal(TService service, int priority)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            // Inserts after the last entry with the same or higher priority, which keeps equal
            // priorities in registration order. E.g. with priorities [5, 0], a new 0 goes to index
            // 2, and a new 3 goes to index 1, giving [5, 3, 0, 0]. A new 10 finds no such entry
            // and goes to index 0. A plugin at priority 0 is therefore tried after a default
            // registered earlier at 0.
            var lastIndex = _serviceRegistrations.FindLastIndex(r => r.Priority >= priority);
            var insertAt = lastIndex < 0 ? 0 : lastIndex + 1;

            _serviceRegistrations.Insert(insertAt, new ServiceRegistration
            {
                Service = service,
                Priority = priority
            });
        }

        internal IEnumerable<TService> GetServices()
        {
            return _serviceRegistrations.Select(r => r.Service);
        }

        internal TService GetService(TServiceArgs args, bool throwIfNotFound = true)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // With throwIfNotFound false, a miss returns default instead of throwing.
            TService service = GetServices().FirstOrDefault(s => s.CanProcess(args));
            if (service == null && throwIfNotFound)
            {
                throw GetServiceNotFoundException(args, GetServices());
            }

            return service;
        }

        protected virtual BelroDorServiceNotFoundException GetServiceNotFoundException(TServiceArgs args, IEnumerable<TService> services)
        {
            return new BelroDorServiceNotFoundException($"Error processing {args.GetDescription()}: No service found that can process this value. Available services: "
                         + string.Join(", ", services.Select(s => s.ServiceDescription)), (ServiceArgs)args);
        }
    }
}
