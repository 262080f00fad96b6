/*
 * Wraps Spectre.Console calls so handlers report progress and errors the same way. Begin starts a
 * progress task and prints its description, Finish fills the bar before stopping the task, and
 * WithStandardColumns gives every progress display the same set of columns.
 */
using System;
using System.Runtime.CompilerServices;
using Spectre.Console;

namespace DalbeMex.Cli
{
    internal static class ConsoleExtensions
    {
        public static void Begin(this ProgressTask task, string description)
        {
            task.StartTask();
            AnsiConsole.WriteLine(description);
        }

        public static void Finish(this ProgressTask task, string description)
        {
            // Setting the value to MaxValue shows the task as complete even if no progress
            // callback ever reached it.
            task.Value(task.MaxValue);
            AnsiConsole.WriteLine(description);
            task.StopTask();
        }

        public static Progress WithStandardColumns(this Progress progress)
        {
            return progress.Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn(),
                new RemainingTimeColumn(), new SpinnerColumn());
        }

        public static void WriteError(string error)
        {
            AnsiConsole.MarkupLineInterpolated($"[red]{error}[/]");
        }
    }
}
