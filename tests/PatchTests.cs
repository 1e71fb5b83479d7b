/*
 * Runs the built program as a child process against a throwaway Plugins tree and checks its
 * console output and the files it leaves behind. xUnit builds a new instance for each test, so the
 * constructor gives every test its own temporary root and Dispose deletes it afterwards. Each test
 * seeds log4net.dll copies and config files with Write, calls Run once, then asserts which files
 * were replaced, patched or left untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZALLELOR.Patch.Log4net.Tests
{
    public class PatchTests : IDisposable
    {
        /// <summary>
        /// A config that already holds this marker must stay byte-for-byte unchanged.
        /// </summary>
        private const string Marker = "<!--PATCH v2018-1285-->";
        /// <summary>
        /// Matched literally, spaces around each '=' included, so the program's output must use
        /// this exact spelling.
        /// </summary>
        private const string Redirect = "<bindingRedirect oldVersion = \"0.0.0.0 - 2.0.15.0\" newVersion = \"2.0.15.0\" />";
        private const string EndMessage = "Patch appliqué. Appuyer sur une touche pour quitter!";
        private const string AdminMessage = "Veuillez essayer de lancer le programme en tant qu'administrateur.";

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own
        /// folder.
        /// </summary>
        private readonly string Root = Path.Combine(Path.GetTempPath(), "patch-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string DataHome;
        private readonly string WorkDir;
        private readonly string Plugins;

        public PatchTests()
        {
            DataHome = Path.Combine(Root, "data");
            WorkDir = Path.Combine(Root, "work");
            Plugins = Path.Combine(DataHome, "Maileva", "Plugins");
            // Only WorkDir is created here because the child process starts in it and it must
            // exist; the data folders appear through Write.
            Directory.CreateDirectory(WorkDir);
        }

        /// <summary>
        /// Recursive delete also removes files the program wrote into the tree.
        /// </summary>
        public void Dispose() => Directory.Delete(Root, true);

        private string Write(string relativePath, string content)
        {
            var path = Path.Combine(Plugins, relativePath);
            // Creates missing parent folders such as One/Nested.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>Starts the built program in a pseudo-terminal, presses a key and returns its exit code and output.</summary>
        private (int ExitCode, string Output) Run()
        {
            var program = Path.Combine(AppContext.BaseDirectory, "Program.dll");
            // script runs the command in a pseudo-terminal: -q silences its banners, -e passes on
            // the child's exit code, -c gives the command, and /dev/null discards the typescript.
            var start = new ProcessStartInfo("script", $"-qec \"dotnet {program}\" /dev/null")
            {
                WorkingDirectory = WorkDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Points the program's data directory at the temporary tree.
            start.Environment["XDG_DATA_HOME"] = DataHome;

            using var process = Process.Start(start);
            // Reading starts before any input is sent so a full output pipe cannot stall the
            // child.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write("x");
            process.StandardInput.Close();
            // After 60 seconds the whole process tree, dotnet under script, is killed.
            if (!process.WaitForExit(60000))
            {
                process.Kill(true);
                throw new TimeoutException("The program did not end after a key was pressed.");
            }
            return (process.ExitCode, output.Result);
        }

        [Fact]
        public void PatchesEveryFolderOfThePluginsTree()
        {
            // Only folder One has DLLs, so folder Two shows that no DLL is created where none
            // existed.
            var oldDll = Write(Path.Combine("One", "log4net.dll"), "old dll one");
            var nestedDll = Write(Path.Combine("One", "Nested", "log4net.dll"), "old dll nested");
            var withBinding = Write(Path.Combine("One", "app.config"),
                "<configuration><runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\"></assemblyBinding></runtime></configuration>");
            var withoutBinding = Write(Path.Combine("One", "Nested", "web.config"), "<configuration></configuration>");
            var withRuntime = Write(Path.Combine("Two", "runtime.config"),
                "<configuration><runtime><gcServer enabled=\"true\"/></runtime></configuration>");
            var patchedContent = "<configuration>" + Marker + "</configuration>";
            var patched = Write(Path.Combine("Two", "done.config"), patchedContent);
            File.WriteAllText(Path.Combine(WorkDir, "log4net.dll"), "new dll");

            var (exitCode, output) = Run();

            Assert.Equal(0, exitCode);
            foreach (var config in new[] { withBinding, withoutBinding, patched })
            {
                Assert.Contains($"Patch fichier {config}", output);
            }
            Assert.Contains(EndMessage, output);
            Assert.Equal("new dll", File.ReadAllText(oldDll));
            Assert.Equal("new dll", File.ReadAllText(nestedDll));
            Assert.False(File.Exists(Path.Combine(Plugins, "Two", "log4net.dll")));
            foreach (var config in new[] { withBinding, withoutBinding, withRuntime })
            {
                var content = File.ReadAllText(config);
                // A split count of 2 means exactly one occurrence, so the existing runtime element
                // in runtime.config is reused rather than duplicated.
                Assert.Equal(2, content.Split("<runtime>").Length);
                Assert.Equal(2, content.Split(Marker).Length);
                Assert.Equal(2, content.Split(Redirect).Length);
            }
            Assert.Equal(patchedContent, File.ReadAllText(patched));
        }

        [Fact]
        public void MissingNewDllShowsTheAdministratorMessageAndLeavesConfigsAlone()
        {
            var dll = Write(Path.Combine("One", "log4net.dll"), "old dll");
            var configContent = "<configuration></configuration>";
            var config = Write(Path.Combine("One", "app.config"), configContent);

            // No new DLL sits in WorkDir, and the exit code is not checked.
            var (_, output) = Run();

            Assert.Contains(AdminMessage, output);
            Assert.DoesNotContain(EndMessage, output);
            Assert.Equal("old dll", File.ReadAllText(dll));
            Assert.Equal(configContent, File.ReadAllText(config));
        }
    }
}
