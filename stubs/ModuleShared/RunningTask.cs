// Stand-in for the host panel's SDK (ModuleShared): background tasks that the panel shows with their
// state, status text and progress.
namespace ModuleShared
{
    public enum TaskState
    {
        Running,
        Completed,
        Failed,
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name);
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        public RunningTask CreateTask(string name) => new(name);
    }

    public class RunningTask(string name)
    {
        private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string Name { get; } = name;

        public TaskState State { get; private set; } = TaskState.Running;

        public string Status { get; private set; } = "";

        /// <summary>
        /// Progress in percent, 0 to 100.
        /// </summary>
        public double Progress { get; set; }

        /// <summary>
        /// Completes when the task has ended, as Completed or Failed.
        /// </summary>
        public Task Completion => _ended.Task;

        /// <summary>
        /// Starts the work in the background; work that throws ends the task as Failed.
        /// </summary>
        public RunningTask RunAsync(Func<RunningTask, Task> work)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await work(this);
                    End(TaskState.Completed, Status);
                }
                catch (Exception ex)
                {
                    End(TaskState.Failed, ex.Message);
                }
            });
            return this;
        }

        /// <summary>
        /// Ends the task; the first end is kept and later calls change nothing.
        /// </summary>
        public void End(TaskState state, string status)
        {
            lock (_ended)
            {
                if (State != TaskState.Running)
                {
                    return;
                }
                State = state;
                Status = status;
                _ended.SetResult();
            }
        }

        public static RunningTask FailureReason(string reason)
        {
            var task = new RunningTask(reason);
            task.End(TaskState.Failed, reason);
            return task;
        }
    }
}
