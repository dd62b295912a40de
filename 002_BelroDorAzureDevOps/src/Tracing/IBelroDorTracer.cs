/*
 * Tracing contract with category-gated diagnostics, plus verbose, warning, information and hint
 * output.
 */
using System;

namespace BelroDor.AzureDevOps.Tracing;

public interface IBelroDorTracer
{
    bool IsDiagCategoryEnabled(string category);

    void LogDiag(string category, string message, Exception ex = null);

    /// <summary>
    /// Takes the message as a delegate, so its text need not be built when it goes unused.
    /// </summary>
    void LogDiag(string category, Func<string> messageProvider, Exception ex = null);

    void LogVerbose(string message, Exception ex = null);

    void TraceWarning(string message, Exception exception = null);

    void TraceInformation(string message);

    void TraceHint(string message);
}
