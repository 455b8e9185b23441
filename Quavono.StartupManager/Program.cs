/*
 * Enables, disables or reports a Windows startup task whose id is read from a JSON config file
 * next to the executable. Main checks the arguments, loads the id and then passes it to one async
 * handler, blocking until that handler finishes. Each handler writes key=value lines to stdout,
 * ending with an ok=true or ok=false line. The exit codes are 0 for success, 1 for an exception, 2
 * for usage, 3 for not found, 4 for disabled by user, 5 for a refused enable and 6 for no id.
 * AsTask turns each WinRT async operation into a Task that the handlers can await.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using StartupTask = Windows.ApplicationModel.StartupTask;
using StartupTaskState = Windows.ApplicationModel.StartupTaskState;

namespace Quavono.StartupManager
{
    internal static class Program
    {
        /// <summary>
        /// ReadTaskId looks for this file only in the application's base directory.
        /// </summary>
        const string ConfigFileName = "startup-config.json";

        static int Main(string[] args)
        {
            if (args == null || args.Length < 1)
            {
                Console.Error.WriteLine("Usage: StartupManager.exe enable|disable|status");
                return 2;
            }

            // The id is read before the command is checked, so an unknown command with no usable
            // config exits with 6, not 2.
            var taskId = ReadTaskId();
            if (string.IsNullOrEmpty(taskId))
            {
                Console.WriteLine("error=no-task-id");
                Console.WriteLine("ok=false");
                return 6;
            }

            // The command is trimmed and lowercased, so an argument such as " Enable " still
            // matches the enable case.
            var command = args[0].Trim().ToLowerInvariant();
            try
            {
                switch (command)
                {
                    case "enable":
                        // Main is synchronous, so it blocks on each handler's task; the handlers
                        // await with ConfigureAwait(false).
                        return Enable(taskId).GetAwaiter().GetResult();
                    case "disable":
                        return Disable(taskId).GetAwaiter().GetResult();
                    case "status":
                        return Status(taskId).GetAwaiter().GetResult();
                    default:
                        Console.Error.WriteLine("Unknown command: " + command);
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // The full exception text goes to stderr, while stdout still gets the ok=false
                // line for callers that parse it.
                Console.Error.WriteLine(ex.ToString());
                Console.WriteLine("ok=false");
                return 1;
            }
        }

        static async Task<int> Enable(string taskId)
        {
            var task = await AsTask(StartupTask.GetAsync(taskId)).ConfigureAwait(false);
            if (task == null)
            {
                Console.WriteLine("error=not-found");
                Console.WriteLine("ok=false");
                return 3;
            }

            // A task the user has disabled is reported with exit 4, and no enable request is made.
            if (task.State == StartupTaskState.DisabledByUser)
            {
                Console.WriteLine("state=disabledByUser");
                Console.WriteLine("ok=false");
                return 4;
            }

            // A task that is already enabled, including by policy, succeeds without calling
            // RequestEnableAsync.
            if (IsEnabled(task.State))
            {
                Console.WriteLine("state=" + StateName(task.State));
                Console.WriteLine("ok=true");
                return 0;
            }

            // The state returned by the request decides the outcome; for example, DisabledByPolicy
            // prints ok=false and returns 5.
            var state = await AsTask(task.RequestEnableAsync()).ConfigureAwait(false);
            Console.WriteLine("state=" + StateName(state));
            Console.WriteLine("ok=" + (IsEnabled(state) ? "true" : "false"));
            return IsEnabled(state) ? 0 : 5;
        }

        static async Task<int> Disable(string taskId)
        {
            var task = await AsTask(StartupTask.GetAsync(taskId)).ConfigureAwait(false);
            if (task == null)
            {
                Console.WriteLine("error=not-found");
                Console.WriteLine("ok=false");
                return 3;
            }

            // The state is read after Disable, and ok=true is printed whatever that state is.
            task.Disable();
            Console.WriteLine("state=" + StateName(task.State));
            Console.WriteLine("ok=true");
            return 0;
        }

        static async Task<int> Status(string taskId)
        {
            var task = await AsTask(StartupTask.GetAsync(taskId)).ConfigureAwait(false);
            if (task == null)
            {
                Console.WriteLine("error=not-found");
                Console.WriteLine("ok=false");
                return 3;
            }

            Console.WriteLine("state=" + StateName(task.State));
            Console.WriteLine("ok=true");
            return 0;
        }

        static bool IsEnabled(StartupTaskState state)
        {
            // Both Enabled and EnabledByPolicy count as enabled, so Enable treats either as
            // success.
            return state == StartupTaskState.Enabled || state == StartupTaskState.EnabledByPolicy;
        }

        static string StateName(StartupTaskState state)
        {
            switch (state)
            {
                case StartupTaskState.Disabled:
                    return "disabled";
                case StartupTaskState.DisabledByUser:
                    return "disabledByUser";
                case StartupTaskState.DisabledByPolicy:
                    return "disabledByPolicy";
                case StartupTaskState.Enabled:
                    return "enabled";
                case StartupTaskState.EnabledByPolicy:
                    return "enabledByPolicy";
                default:
                    // Any state not listed above is printed by its enum name.
                    return state.ToString();
            }
        }

        static string ReadTaskId()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
                if (!File.Exists(path))
                    return null;

                var text = File.ReadAllText(path);
                // A regex is used instead of a JSON parser: it takes the first "taskId" key,
                // matched case-insensitively, and the quoted value that follows it; for example,
                // {"taskId": "AppStartup"} yields AppStartup. An empty value is caught by Main's
                // IsNullOrEmpty check.
                var match = System.Text.RegularExpressions.Regex.Match(
                    text,
                    "\"taskId\"\\s*:\\s*\"([^\"]*)\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return match.Success ? match.Groups[1].Value : null;
            }
            catch
            {
                // Any read or match failure becomes null, which Main reports as no-task-id.
                return null;
            }
        }

        /// <summary>
        /// Waits for a WinRT async operation by wiring up its completed handler
        /// manually and returning a Task.
        /// </summary>
        static Task<T> AsTask<T>(Windows.Foundation.IAsyncOperation<T> operation)
        {
            var tcs = new TaskCompletionSource<T>();
            // The completion status decides whether the task gets a result, is cancelled or gets
            // an exception.
            operation.Completed = (info, status) =>
            {
                try
                {
                    if (status == Windows.Foundation.AsyncStatus.Completed)
                    {
                        tcs.SetResult(info.GetResults());
                    }
                    else if (status == Windows.Foundation.AsyncStatus.Canceled)
                    {
                        tcs.SetCanceled();
                    }
                    else
                    {
                        // If ErrorCode is null, a generic exception is used instead, so the task
                        // still faults.
                        tcs.SetException(info.ErrorCode ?? new Exception("WinRT async call failed"));
                    }
                }
                catch (Exception ex)
                {
                    // TrySetException records a failure from GetResults or from a task that was
                    // already completed, without throwing again from the callback.
                    tcs.TrySetException(ex);
                }
            };
            return tcs.Task;
        }
    }
}
