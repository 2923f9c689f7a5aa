/*
 * Wraps the container's scope factory so each CreateScope call yields an IScope that resolves
 * services from a fresh scope, which is disposed along with the wrapper.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Lets view models open dependency-injection scopes without depending on the container directly.
/// </summary>
public class ServiceScopeFactoryAdapter : IServiceScopeFactoryAdapter
{
    private readonly IServiceScopeFactory _inner;

    public ServiceScopeFactoryAdapter(IServiceScopeFactory inner)
    {
        _inner = inner;
    }

    /// <summary>
    /// Each call opens a new scope, and disposing the returned wrapper releases its scoped
    /// services.
    /// </summary>
    public IScope CreateScope() => new ScopeWrapper(_inner.CreateScope());

    private sealed class ScopeWrapper : IScope, IDisposable
    {
        private readonly IServiceScope _scope;

        public ScopeWrapper(IServiceScope scope)
        {
            _scope = scope;
        }

        /// <summary>
        /// Throws when T has no registration instead of returning null.
        /// </summary>
        public T GetRequiredService<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

        public void Dispose() => _scope.Dispose();
    }
}
