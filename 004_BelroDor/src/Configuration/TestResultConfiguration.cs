using System;
using System.Collections.Generic;

namespace BelroDor.Configuration;

public class TestResultSource
{
    /// <summary>
    /// Can be a path to a file or a wildcard
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// If not specified, then the base directory of the local integration project (if specified) and then the base directory of the configuration file is used as base folder.
    /// </summary>
    public string? BaseFolder { get; set; }
}

public class TestResultConfiguration
{
    [Obsolete("Use 'publishTestResults/testResults/sources'")]
    public string? FilePath
    {
        get;
        set;
    }

    [Obsolete("Use 'publishTestResults/testResults/sources'")]
    public List<string>? Files
    {
        get;
        set;
    }

    [Obsolete("Use 'publishTestResults/testResults/resultFormat'")]
    public string? FileFormat
    {
        get;
        set;
    }

    public bool IsResultFormat(string resultFormat)
    {
        return resultFormat.Equals(ResultFormat, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// The default value is compared as text by IsResultFormat, case-insensitively.
    /// </summary>
    public string ResultFormat { get; set; } = "Trx (default)";

    public string[] AttachedFiles { get; set; } = [];

    public List<TestResultSource> Sources { get; set; } = [];

    private void FixEmptyContainers()
    {
        if (Sources == null) Sources = [];
    }

    /// <exception cref="BelroDorConfigurationException"></exception>
    public void CheckConfiguration()
    {
        FixEmptyContainers();
    }
}
