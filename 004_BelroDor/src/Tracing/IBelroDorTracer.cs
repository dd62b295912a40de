using System;

namespace BelroDor.Tracing;

/// <summary>
/// The main trace entry point. Diagnostic output is grouped by category.
/// </summary>
public interface IBelroDorTracer
{
    bool IsVerbose { get; }

    bool IsDiagCategoryEnabled(string category);
    void LogDiag(string category, string message, Exception ex = null);
    /// <summary>
    /// The provider is only called when the category is enabled, which avoids building messages
    /// that would be thrown away.
    /// </summary>
    void LogDiag(string category, Func<string> messageProvider, Exception ex = null);

    void LogVerbose(string message, Exception ex = null);

    /// <summary>
    /// The caller must decide if this is a fatal error.
    /// </summary>
    bool TraceWarning(TraceWarningItem warningItem);

    /// <summary>
    /// Information and hint messages do not affect the outcome of the command.
    /// </summary>
    void TraceInformation(string message);
    void TraceHint(string message);

}
