/*
 * Test generator factory that is also disposable, adding members to set up a generator folder,
 * ensure initialization, clean up and report whether it is running.
 */
using System;
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator
{
    public interface IRemoteAppDomainTestGeneratorFactory : ITestGeneratorFactory, IDisposable
    {
        bool IsRunning { get; }
        void Setup(string newGeneratorFolder);
        void EnsureInitialized();
        void Cleanup();
    }
}
