/*
 * Builds a hash over the field values that a sync would write outside the step content: values
 * from the configured field updaters, the automated test type and the empty action value. When
 * none of them applies the hash is null. The hashed values are also written to the diagnostic
 * trace so that hash differences can be traced back to individual fields.
 */
using System.Collections.Concurrent;
using BelroDor.Synchronization.Hashing;
using BelroDor.Tracing;

namespace BelroDor.Synchronization;

public class FieldUpdateHashCalculator
{
    private readonly BelroDorSettings _settings;
    private readonly IBelroDorTracer _tracer;

    public FieldUpdateHashCalculator(BelroDorSettings settings, IBelroDorTracer tracer)
    {
        _settings = settings;
        _tracer = tracer;
    }

    /// <summary>
    /// Returns null when no field contributes a value; otherwise it returns the hash of the
    /// collected field id to value pairs.
    /// </summary>
    public string CalculateHash(IArtifactSyncContext artifactSyncContext, int usedHashVersion)
    {
        string? fieldUpdateHash = null;
        var customFieldUpdates = GetCustomFieldUpdatesForHash(artifactSyncContext);

        if (customFieldUpdates != null)
        {
            // Hash versions 3 and above hash the dictionary flattened; lower versions keep the
            // older behaviour so that stored hashes still match.
            var flatten = usedHashVersion >= 3;
            fieldUpdateHash = StringHashProvider.ComputeHash(customFieldUpdates, flatten);

            _tracer.LogDiag("Hash", "---");
            _tracer.LogDiag("Hash", $"--- FieldUpdateHash: C{fieldUpdateHash} (V{usedHashVersion})");
            _tracer.LogDiag("Hash", "---");

            // Passed as a delegate, so the comma-joined key=value list is produced only when the
            // tracer invokes it.
            _tracer.LogDiag("Hash", () => StringHashProvider.DiagNewLines(string.Join(",", customFieldUpdates.Select(i => $"{i.Key}={i.Value}"))));
            _tracer.LogDiag("Hash", "---");
        }

        return fieldUpdateHash;
    }

    /// <summary>
    /// The dictionary is created only when the first value is added, which keeps the result null
    /// when nothing applies.
    /// </summary>
    private IDictionary<string, object?>? GetCustomFieldUpdatesForHash(IArtifactSyncContext artifactSyncContext)
    {
        IDictionary<string, object?>? result = null;
        var customFieldUpdaters = artifactSyncContext.FieldUpdaters;

        // Only updaters of the concrete FieldUpdater type are asked for a value; other
        // IFieldUpdater implementations do not affect the hash. If two updaters use the same field
        // id, the later one wins.
        if (customFieldUpdaters.Any())
            foreach (var customFieldUpdater in customFieldUpdaters.OfType<Integration.FieldUpdaters.FieldUpdater>())
                if (customFieldUpdater.GetUpdatedValueForHash(artifactSyncContext, out var value))
                {
                    result ??= new Dictionary<string, object?>();
                    result[customFieldUpdater.FieldId] = value;
                }

        var automatedTestType = _settings.Configuration.Synchronization.Automation.AutomatedTestType;
        if (automatedTestType != null)
        {
            result ??= new Dictionary<string, object?>();
            // Written after the updaters, so it replaces any updater value for the same field.
            result["Microsoft.VSTS.TCM.AutomatedTestType"] = automatedTestType;
        }

        var emptyActionValue = _settings.Configuration.Synchronization.Format.EmptyActionValue;
        if (!string.IsNullOrWhiteSpace(emptyActionValue))
        {
            // empty action value is only calculated when multiple outcome steps are available
            var outcomeStepCount = artifactSyncContext.LocalArtifactSyncData.TestSteps.Count(s => s.IsOutcomeStep == true);
            // For example, two outcome steps add the configured value to the hash, while one or
            // zero steps leave it out.
            if (outcomeStepCount > 1)
            {
                result ??= new Dictionary<string, object?>();
                result["BelroDor.EmptyActionValue"] = emptyActionValue;
            }
        }

        return result;
    }
}
