/*
 * Each test creates one ProgramRun in a using statement. The constructor writes a temp folder
 * holding Calc.csproj and two feature files, and sets BELRODOR_ADO_STORE to ado-store.json in that
 * folder, which this class never creates. Run calls the program's Main by reflection, with the
 * console and current folder redirected, and keeps the output and exit code. Several Run calls on
 * one instance share the folder and the store file, so a later run sees the tags and test cases an
 * earlier run left. Dispose clears the variable and deletes the folder.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

// The program's tests change the console and the stand-in store's setting, which are per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// A SpecFlow project with two feature files in a new folder, an empty Azure DevOps stand-in
    /// store beside it, and a way to run the program's start on it.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// The collection URL plus project Calc; tests pass it as --tfsUrl and also build work item
        /// clients on it.
        /// </summary>
        public const string ProjectUrl = "http://localhost:8080/tfs/DefaultCollection/Calc";
        /// <summary>
        /// Format N gives 32 hex digits without hyphens, so each instance gets its own folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "belrodor-" + Guid.NewGuid().ToString("N"));
        public string ProjectFile => Path.Combine(Folder, "Calc.csproj");
        public string StoreFile => Path.Combine(Folder, "ado-store.json");
        /// <summary>
        /// Both properties hold the results of the most recent Run only.
        /// </summary>
        public string Output { get; private set; }
        public int ExitCode { get; private set; }

        public ProgramRun()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Features"));
            // The project lists both feature files as None items with backslash paths relative to
            // the project folder.
            File.WriteAllText(ProjectFile, @"<?xml version=""1.0"" encoding=""utf-8""?>
<Project ToolsVersion=""14.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <PropertyGroup><RootNamespace>Calc.Specs</RootNamespace><AssemblyName>Calc.Specs</AssemblyName></PropertyGroup>
  <ItemGroup>
    <None Include=""Features\Add.feature"" />
    <None Include=""Features\Divide.feature"" />
  </ItemGroup>
</Project>");
            // Background plus a tagged scenario plus a two-row outline: two definitions and three
            // scenarios. With Divide, the project has three definitions and four scenarios.
            WriteFeature("Add.feature", @"Feature: Add

Background:
	Given a calculator

@smoke
Scenario: Add two numbers
	Given I have entered 50 into the calculator
	When I press add
	Then the result should be 120 on the screen

Scenario Outline: Add many
	Given I have entered <a> and <b>
	Then the result should be <sum>

Examples:
	| a | b | sum |
	| 1 | 2 | 3   |
	| 2 | 3 | 5   |
");
            // The @wi:77 tag and the step's data table are used by the link and formatting tests.
            WriteFeature("Divide.feature", @"Feature: Divide

@wi:77
Scenario: Divide two numbers
	Given I have entered 10 into the calculator
	When I divide by 2
	Then the result should be
		| result |
		| 5      |
");
            // The variable is process-wide, which is one reason test parallelization is disabled
            // above.
            Environment.SetEnvironmentVariable("BELRODOR_ADO_STORE", StoreFile);
        }

        public void WriteFeature(string name, string text) => File.WriteAllText(Path.Combine(Folder, "Features", name), text);

        public string ReadFeature(string name) => File.ReadAllText(Path.Combine(Folder, "Features", name));

        /// <summary>
        /// Runs Program.Main in the project folder and keeps what it printed.
        /// </summary>
        public int Run(params string[] args)
        {
            // Main must be a static non-public method; otherwise GetMethod returns null and Invoke
            // fails.
            var main = typeof(BelroDor.MTM.CLI.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            var output = new StringWriter();
            // The old console writers and folder are saved first, and the finally block restores
            // them even when Main throws.
            var (oldOut, oldError, oldFolder) = (Console.Out, Console.Error, Directory.GetCurrentDirectory());
            Console.SetOut(output);
            // Output and error go to one writer, so Output keeps their messages in the order they
            // were written.
            Console.SetError(output);
            Directory.SetCurrentDirectory(Folder);
            try
            {
                // Invoke passes the array as Main's single argument; Main must return an int for
                // this cast to work.
                ExitCode = (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                Directory.SetCurrentDirectory(oldFolder);
            }
            // Output is only set after Main returns; if Main throws, Output and ExitCode keep the
            // previous run's values.
            Output = output.ToString();
            return ExitCode;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BELRODOR_ADO_STORE", null);
            // An IOException, such as from a file still in use, leaves the folder behind without
            // failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
