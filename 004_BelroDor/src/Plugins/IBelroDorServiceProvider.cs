/*
 * Resolves a service instance by its type through a single generic lookup.
 */
namespace BelroDor.Plugins;

public interface IBelroDorServiceProvider
{
    TService GetService<TService>();
}
