/*
 * Starts the program as a child dotnet process with --user but no --password, writes the password
 * to its standard input and checks the prompt, the sync summary and the exit code. It then parses
 * options whose password is %BELRODOR_TEST_PASSWORD% and checks that GetPassword expands it from
 * the environment.
 */
using System;
using System.Diagnostics;
using BelroDor.MTM.CLI;
using CommandLine;
using Xunit;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Credentials: --user without --password asks for the password on the console; %VAR% in it is expanded.
    /// </summary>
    public class CredentialJobTests
    {
        [Fact]
        public void A_missing_password_is_asked_for_and_a_variable_in_it_is_expanded()
        {
            // The program in its own process, since a console that is not redirected would wait for keys.
            using var run = new ProgramRun();
            // Input carries the password; output and error are both read after input is closed.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = run.Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { typeof(Program).Assembly.Location, "--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--disableStats" })
                start.ArgumentList.Add(arg);
            using (var program = Process.Start(start))
            {
                program.StandardInput.WriteLine("pw");
                // Closing input after one line means any further read sees end of input instead of
                // waiting.
                program.StandardInput.Close();
                var output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
                program.WaitForExit();
                // The prompt must be the very first text written, followed by a line break.
                Assert.StartsWith("Password for user 'me' (ESC to cancel): " + Environment.NewLine, output);
                Assert.Contains("3 scenario definitions (4 scenarios) synchronized.", output);
                Assert.Equal(0, program.ExitCode);
            }

            var options = new Parser().ParseArguments<ConsoleSyncOptions>(new[] { "--tfsUrl", ProgramRun.ProjectUrl, "--user", "me", "--password", "%BELRODOR_TEST_PASSWORD%" }).Value;
            // The variable is set only after parsing, so expansion has to happen in GetPassword,
            // not at parse time; the finally block clears it again.
            Environment.SetEnvironmentVariable("BELRODOR_TEST_PASSWORD", "s3cret");
            try
            {
                Assert.Equal("s3cret", options.GetPassword());
            }
            finally
            {
                Environment.SetEnvironmentVariable("BELRODOR_TEST_PASSWORD", null);
            }
        }
    }
}
