/*
 * Disposable connector that provides a test case manager.
 */
using System;

namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public interface ITfsConnector : IDisposable
    {
        ITestCaseManager GetTestCaseManager();
    }
}
