namespace SmartScheduler.App.ViewModels;

/// <summary>
/// Adapter so view models in the App project can create a DI scope without
/// taking a direct dependency on IServiceProvider.CreateScope extensions.
/// </summary>
public interface IServiceScopeFactoryAdapter
{
    /// <summary>
    /// The caller disposes the returned scope.
    /// </summary>
    IScope CreateScope();
}

public interface IScope : IDisposable
{
    /// <summary>
    /// Resolves T within this scope.
    /// </summary>
    T GetRequiredService<T>() where T : notnull;
}
