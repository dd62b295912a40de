using System;
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.MTM.Synchronizer.Generator
{
    /// <summary>
    /// Interface for a TestGenerator factory that creates generators in a remote appdomain.
    /// </summary>
    public interface IRemoteAppDomainTestGeneratorFactory : ITestGeneratorFactory, IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the remote app domain is running.
        /// </summary>
        /// <value>
        /// True if generator can be used. False if generator needs to be setup.
        /// </value>
        /// <remarks>When IsRunning changes from true to false, the service should be reinitialized.</remarks>
        bool IsRunning { get; }

        /// <summary>
        /// Sets the configuration of the generator. Note: may result in re-initializing the generator when any options have changed.
        /// </summary>
        /// <param name="newGeneratorFolder">The folder of the Generator.</param>
        void Setup(string newGeneratorFolder);

        /// <summary>
        /// Checks if we are up and running. If not, will start the remote appdomain.
        /// </summary>
        void EnsureInitialized();

        /// <summary>
        /// Cleanups the remote appdomain. Is called automatically during dispose of the instance.
        /// </summary>
        void Cleanup();
    }
}
