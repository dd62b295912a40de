/*
 * Each test starts from ProgramRun's project and points the program at its feature files in a
 * different way. It then checks what the run printed and which feature files got a @tc tag. A file
 * the input leaves out keeps no tag, and its scenarios never reach the store.
 */
using System;
using System.IO;
using Xunit;
using static BelroDor.MTM.Tests.PushJobTests;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// Input: the project file (--projectFilePath, else the single one of the current
    /// folder) or a list of feature files (--listFilePath FILE or STDIN).
    /// </summary>
    public class InputJobTests
    {
        [Fact]
        public void ProjectFilePath_names_the_project_where_the_folder_holds_several()
        {
            using var run = new ProgramRun();
            // A second .csproj in the current folder makes the project lookup ambiguous, so the
            // run without --projectFilePath exits with 100.
            File.Copy(run.ProjectFile, Path.Combine(run.Folder, "Other.csproj"));
            Assert.Equal(100, run.Run(Push()));
            Assert.Contains("Multiple project files found", run.Output);

            // The relative path resolves against the current folder, which Run sets to the project
            // folder.
            Assert.Equal(0, run.Run(Push("--projectFilePath", "Calc.csproj")));
            Assert.Contains("Loaded 2 feature files from project 'Calc.csproj'.", run.Output);
            Assert.Contains("@tc:3", run.ReadFeature("Divide.feature"));
        }

        [Fact]
        public void A_list_file_names_feature_files_relative_to_its_folder_and_turns_automation_off()
        {
            using var run = new ProgramRun();
            Directory.CreateDirectory(Path.Combine(run.Folder, "lists"));
            // The list has a comment line, a blank line and a path padded with spaces, relative to
            // the lists folder. The run only finds Add.feature if the first two are skipped and
            // the path is trimmed.
            File.WriteAllText(Path.Combine(run.Folder, "lists", "list.txt"), "# the Add feature only\n\n ../Features/Add.feature \n");

            Assert.Equal(0, run.Run(Push("--listFilePath", "lists/list.txt")));

            // Only Add.feature counts: two definitions, and the outline's two example rows make
            // three scenarios in all.
            Assert.Contains("2 scenario definitions (3 scenarios) synchronized.", run.Output);
            Assert.Contains("@tc:1", run.ReadFeature("Add.feature"));
            Assert.DoesNotContain("@tc:", run.ReadFeature("Divide.feature"));
            Assert.Null(Field(1, "Microsoft.VSTS.TCM.AutomatedTestName"));
        }

        [Fact]
        public void STDIN_lists_feature_files_relative_to_the_current_folder()
        {
            using var run = new ProgramRun();
            // Console.In is process-wide, so it is swapped for this reader and restored in
            // finally, even when the run throws.
            var oldIn = Console.In;
            Console.SetIn(new StringReader("Features/Divide.feature\n"));
            try
            {
                Assert.Equal(0, run.Run(Push("--listFilePath", "stdin")));
            }
            finally
            {
                Console.SetIn(oldIn);
            }

            // Divide.feature is the only listed file, so its test case is the first one created in
            // the fresh store.
            Assert.Contains("@tc:1", run.ReadFeature("Divide.feature"));
            Assert.DoesNotContain("@tc:", run.ReadFeature("Add.feature"));
        }
    }
}
