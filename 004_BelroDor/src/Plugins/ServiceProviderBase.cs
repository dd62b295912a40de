using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Plugins
{
    /// <summary>
    /// Keeps services in a list ordered by descending priority and returns the first one whose
    /// CanProcess accepts the arguments. Defaults and custom registrations share this list, and
    /// only Register marks that custom services exist.
    /// </summary>
    public class ServiceProviderBase<TService, TServiceArgs>
        where TService : IService<TServiceArgs>
        where TServiceArgs : ServiceArgs
    {
        internal bool HasCustomServices { get; private set; } = false;

        internal void RegisterDefault(TService service, int priority = 0)
        {
            RegisterInternal(service, priority);
        }

        public void Register(TService service, int priority = 0)
        {
            RegisterInternal(service, priority);
            HasCustomServices = true;
        }

        private void RegisterInternal(TService service, int priority)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));

            // The list stays sorted high to low, and equal priorities keep registration order.
            // With [10, 0, 0], a new 0 goes to index 3, a new 5 to index 1 and a new 20 to index
            // 0.
            int insertAfterIndex = _serviceRegistrations.FindLastIndex(r => r.Priority >= priority);
            int insertIndex = insertAfterIndex < 0 ? 0 : insertAfterIndex + 1; // insert before first element with lower priority
            _serviceRegistrations.Insert(insertIndex, new ServiceRegistration(service, priority));
        }


        internal IEnumerable<TService> GetServices()
        {
            return _serviceRegistrations.Select(r => r.Service);
        }

        internal TService? GetService(TServiceArgs? args, bool throwIfNotFound = true)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));
            // The earliest matching entry wins, so a higher priority decides which service handles
            // args; at equal priority, earlier registration decides.
            var service = GetServices().FirstOrDefault(s => s.CanProcess(args));
            // When throwIfNotFound is false, a miss returns default instead of throwing.
            if (service == null && throwIfNotFound)
            {
                throw GetServiceNotFoundException(args, GetServices());
            }
            return service;
        }

        /// <summary>
        /// Overridable so a provider can word its own message; the base version lists each
        /// service's description.
        /// </summary>
        protected virtual BelroDorServiceNotFoundException GetServiceNotFoundException(TServiceArgs args, IEnumerable<TService> services)
        {
            return new BelroDorServiceNotFoundException(BelroDor.Utils.ErrorCode.ServiceNotFound, $"Error processing {args.GetDescription()}: No service found that can process this value. Available services: " + string.Join(", ", services.Select(s => s.ServiceDescription)), args);
        }

        private readonly List<ServiceRegistration> _serviceRegistrations = new List<ServiceRegistration>();
        private class ServiceRegistration
        {
            public ServiceRegistration(TService service, int priority)
            {
                Service = service;
                Priority = priority;
            }

            public TService Service { get; }
            public int Priority { get; }
        }
    }
}
