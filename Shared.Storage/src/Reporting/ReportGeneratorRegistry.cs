/*
 * Keeps the types of enabled report generators, each added once, and resolves them from the
 * Autofac lifetime scope whenever they are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// The report generators that are switched on; each is the container's single instance of
    /// its type.
    /// </summary>
    public class ReportGeneratorRegistry
    {
        private readonly ILifetimeScope _scope;
        private readonly List<Type> _generatorTypes = new List<Type>();

        public ReportGeneratorRegistry(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public void Register<T>() where T : IReportGenerator
        {
            // The lock keeps a registration and a listing from using the list at the same time.
            lock (_generatorTypes)
            {
                if (!_generatorTypes.Contains(typeof(T)))
                    _generatorTypes.Add(typeof(T));
            }
        }

        public IEnumerable<IReportGenerator> GetEnabledReportGenerators()
        {
            lock (_generatorTypes)
            {
                // ToArray resolves every generator while the lock is held, so the returned array
                // does not read the list later.
                return _generatorTypes.Select(t => (IReportGenerator)_scope.Resolve(t)).ToArray();
            }
        }
    }
}
