// Stand-in for the Windows API: the package's startup tasks. startup-tasks.txt beside the exe, one
// TaskId=State line each, takes the place of the package manifest and the user's choice in the OS
// settings; editing a line to DisabledByUser or DisabledByPolicy sets those.
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.ApplicationModel
{
    public enum StartupTaskState
    {
        Disabled,
        DisabledByUser,
        DisabledByPolicy,
        Enabled,
        EnabledByPolicy
    }

    public sealed class StartupTask
    {
        const string TasksFileName = "startup-tasks.txt";

        readonly string taskId;

        StartupTask(string taskId, StartupTaskState state)
        {
            this.taskId = taskId;
            State = state;
        }

        public StartupTaskState State { get; private set; }

        /// <summary>Finds the declared task with this id; the result is null when there is none.</summary>
        public static IAsyncOperation<StartupTask> GetAsync(string taskId)
        {
            return new AsyncOperation<StartupTask>(() =>
            {
                foreach (var line in File.ReadAllLines(TasksPath()))
                {
                    var parts = line.Split('=', 2);
                    if (parts[0].Trim() == taskId)
                        return new StartupTask(taskId, Enum.Parse<StartupTaskState>(parts[1].Trim()));
                }
                return null;
            });
        }

        /// <summary>Enables a Disabled task; the user's and the policy's choices stay as they are.</summary>
        public IAsyncOperation<StartupTaskState> RequestEnableAsync()
        {
            return new AsyncOperation<StartupTaskState>(() =>
            {
                if (State == StartupTaskState.Disabled)
                    Save(StartupTaskState.Enabled);
                return State;
            });
        }

        /// <summary>Disables an Enabled task; the other states stay as they are.</summary>
        public void Disable()
        {
            if (State == StartupTaskState.Enabled)
                Save(StartupTaskState.Disabled);
        }

        void Save(StartupTaskState state)
        {
            var lines = File.ReadAllLines(TasksPath());
            for (var i = 0; i < lines.Length; i++)
            {
                if (lines[i].Split('=', 2)[0].Trim() == taskId)
                    lines[i] = taskId + "=" + state;
            }
            File.WriteAllLines(TasksPath(), lines);
            State = state;
        }

        static string TasksPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TasksFileName);
        }
    }
}
