using BelroDor.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BelroDor.Configuration;

namespace BelroDor.Tracing;

public class ConsoleTraceListener : ConsoleTraceListenerBase
{
    public ConsoleTraceListener(IFileSystem fileSystem, BelroDorConfiguration? configuration = null)
        : base(fileSystem, configuration)
    {
    }

    private string FixAzureDevOpsPipelineConsoleLinks(string message)
    {
        if (string.IsNullOrEmpty(message) || !AppEnvironment.IsAzureDevOpsBuildServer)
        {
            return message;
        }
        return Regex.Replace(
            message,
            @"(?<link>https?:\/\/[^\s]+?\/?)(?<next>[\p{P}]+)(?=$|\s)",
            match => match.Groups["link"].Value + " " + match.Groups["next"].Value,
            RegexOptions.Multiline);
    }

    protected override void WriteToConsole(string message, int indent, TraceHighlight highlight, bool newLine, bool reportToPipeline)
    {
        message = FixAzureDevOpsPipelineConsoleLinks(message);
        base.WriteToConsole(message, indent, highlight, newLine, reportToPipeline);
    }

    protected override void WriteWithColor(string message, int indent, TraceHighlight highlight, bool newLine, bool reportToPipeline)
    {
        // Messages already containing "##vso" skip this branch, so an existing command is not
        // prefixed again.
        if (AppEnvironment.IsAzureDevOpsBuildServer && !message.Contains("##vso"))
        {
            string? pipelineLogCommand = reportToPipeline
                ? highlight switch
                {
                    TraceHighlight.Warning => "##vso[task.logissue type=warning]",
                    TraceHighlight.Error => "##vso[task.logissue type=error]",
                    _ => null
                }
                : null;
            if (pipelineLogCommand != null)
            {
                // reportToPipeline is passed as false because the logging command is already in
                // the message.
                base.WriteWithColor(pipelineLogCommand + message, indent, highlight, newLine, reportToPipeline: false);
            }
            else
            {
                // On the build server, every other message is written in ANSI colour here instead
                // of going to base.WriteWithColor.
                base.WriteLineWithAnsiColor(message, GetAnsiColor(highlight), newLine, indent);
            }
            return;
        }
        base.WriteWithColor(message, indent, highlight, newLine, reportToPipeline);
    }

    protected override IEnumerable<string> GetLogFileHeaderLines()
    {
        return new [] { AppEnvironment.GetProductSummary(), AppEnvironment.ProductCopyright, string.Empty };
    }
}
