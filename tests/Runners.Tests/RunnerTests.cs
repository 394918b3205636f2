/*
 * Starts the built runner programs with dotnet, each in a new temp folder, and compares all they
 * print to standard output. Their paths come from this test assembly's output folder, so every
 * project must be built with the same configuration and target. Given a valid dll, each runner
 * prints the strategy name and then the engine's refusal, the farthest a run from outside the
 * expected runner gets.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CATSBTCSharp.Tests
{
    // The two runners, started from their built output as a user starts them.
    public class RunnerTests
    {
        /// <summary>
        /// The base folder is bin/&lt;configuration&gt;/net10.0, so its parent's name is the
        /// configuration.
        /// </summary>
        private static readonly string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        /// <summary>
        /// Five levels up from tests/Runners.Tests/bin/&lt;configuration&gt;/net10.0 is the
        /// repository root.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        private static readonly string runner = output("src/RunnerCSharp", "RunnerCSharp.dll");
        private static readonly string runner_d = output("src/backtest_d", "backtest_d.dll");
        private static readonly string example = output("example/ExampleStrategy", "ExampleStrategy.dll");
        private const string refusal = "can not run strategy from programs other than CATSBTCSharpRunner.\n";

        private static string output(string project, string file)
        {
            return Path.Combine(root, project, "bin", configuration, "net10.0", file);
        }

        private static string run(string program, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // A fresh working folder per run makes relative arguments such as log/run.log and
            // cfgfilepath=. resolve inside it.
            start.WorkingDirectory = Directory.CreateTempSubdirectory("catsbt").FullName;
            start.ArgumentList.Add(program);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a child that fills the pipe from
                // blocking while nobody reads it.
                string printed = process.StandardOutput.ReadToEnd();
                // A runner still running after 60 seconds fails the test instead of hanging it.
                Assert.True(process.WaitForExit(60000));
                return printed;
            }
        }

        [Fact]
        public void runner_csharp_creates_the_strategy_and_stops_at_the_key_check()
        {
            Assert.Equal("Back Test Strategy: ExampleStrategy\n" + refusal,
                run(runner, "dll=" + example, "instid=inst", "logfilename=log/run.log", "cfgfilepath=."));
        }

        [Fact]
        public void runner_csharp_without_dll_fails_its_args_check()
        {
            // With only instid given, two lines are expected: the missing dll, then the failed
            // args check.
            Assert.Equal("args has no dll info. Exit.\nargs check failed. Exit.\n", run(runner, "instid=inst"));
        }

        [Fact]
        public void runner_d_with_only_dll_stops_at_the_key_check()
        {
            Assert.Equal("Back Test Strategy: ExampleStrategy\n" + refusal, run(runner_d, "dll=" + example));
        }

        [Fact]
        public void both_runners_take_a_dll_path_relative_to_the_current_directory()
        {
            // run starts each runner in a new folder under the temp folder.
            string relative = "dll=../" + Path.GetRelativePath(Path.GetTempPath(), example);
            Assert.Equal("Back Test Strategy: ExampleStrategy\n" + refusal,
                run(runner, relative, "instid=inst", "logfilename=log/run.log", "cfgfilepath=."));
            Assert.Equal("Back Test Strategy: ExampleStrategy\n" + refusal, run(runner_d, relative));
        }

        [Fact]
        public void a_dll_without_a_strategy_subclass_is_reported()
        {
            // The library's own dll is given, so the runner finds no strategy to create and exits.
            Assert.Equal("No Strategy Found in selected dll, Exit!\n",
                run(runner_d, "dll=" + output("src/CATSBTCSharp", "CATSBTCSharp.dll")));
        }
    }
}
