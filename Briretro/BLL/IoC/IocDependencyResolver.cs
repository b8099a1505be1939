/*
 * Web API dependency resolver over an Autofac lifetime scope: BeginScope wraps a child scope in a
 * new resolver, and disposing a resolver disposes its scope and the instances that scope owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using Autofac;

namespace Briretro.BLL.IoC
{
    /// <summary>
    /// Lets Web API build controllers and filters' services from the container, one lifetime scope per request.
    /// </summary>
    public class IocDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope _scope;

        public IocDependencyResolver(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public object GetService(Type serviceType)
        {
            // An unregistered type gives null, as Web API expects, rather than an exception.
            return _scope.ResolveOptional(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            // Resolves IEnumerable<T> for all registrations of the type and copies them into a
            // list; with no registrations the list is empty.
            return ((IEnumerable<object>)_scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToList();
        }

        public IDependencyScope BeginScope()
        {
            return new IocDependencyResolver(_scope.BeginLifetimeScope());
        }

        public void Dispose()
        {
            _scope.Dispose();
        }
    }
}
