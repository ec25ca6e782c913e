/*
 * Stand-in for the application framework's background tasks (namespaces MFiles.VAF.AppTasks and
 * MFiles.VAF.MultiserverMode): task queues, queued and scheduled tasks that the host runs when they
 * are due, cancellation, task queries and broadcasts between servers.
 */
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFiles.VAF.MultiserverMode
{
	public class BroadcastDirective : MFiles.VAF.AppTasks.TaskDirective { }
}

namespace MFiles.VAF.AppTasks
{
	public class TaskDirective { }
	/// <summary>The broadcast directive as the task-processing side names it.</summary>
	public class BroadcastDirective : MFiles.VAF.MultiserverMode.BroadcastDirective { }

	[AttributeUsage(AttributeTargets.Field)]
	public class TaskQueueAttribute : Attribute
	{
		public MFTaskQueueProcessingBehavior Behavior { get; set; }
		public int MaxConcurrency { get; set; } = 1;
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TaskProcessorAttribute : Attribute
	{
		public string QueueId { get; }
		public string TaskType { get; }
		public TaskProcessorAttribute(string queueId, string taskType) { QueueId = queueId; TaskType = taskType; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class BroadcastProcessorAttribute : TaskProcessorAttribute
	{
		public BroadcastProcessorAttribute(string queueId, string taskType) : base(queueId, taskType) { }
	}

	public interface ITaskProcessingJob<out TDirective> where TDirective : TaskDirective
	{
		string TaskId { get; }
		TDirective Directive { get; }
		event EventHandler<TaskProcessingJobResult> Completed;
	}
	public interface IBroadcastProcessingJob<out TDirective> : ITaskProcessingJob<TDirective> where TDirective : TaskDirective { }

	public class TaskProcessingJobResult : EventArgs
	{
		public Exception Error { get; set; }
	}

	public class TaskInfo<TDirective>
	{
		public string TaskId { get; set; }
		public string QueueId { get; set; }
		public string TaskType { get; set; }
		public MFTaskState State { get; set; }
		public DateTime ActivationTimeUtc { get; set; }
		public TDirective Directive { get; set; }
	}

	public class TaskProcessingJob<TDirective> : IBroadcastProcessingJob<TDirective> where TDirective : TaskDirective
	{
		public string TaskId { get; set; }
		public TDirective Directive { get; set; }
		public event EventHandler<TaskProcessingJobResult> Completed;
		public void Complete(Exception error) => Completed?.Invoke(this, new TaskProcessingJobResult { Error = error });
	}

	/// <summary>Queued tasks of this application; the host runs those that are due.</summary>
	public class TaskManager
	{
		private readonly List<TaskInfo<TaskDirective>> tasks = new List<TaskInfo<TaskDirective>>();
		private int nextId = 1;
		public Dictionary<(string QueueId, string TaskType), Action<object>> Processors { get; } = new Dictionary<(string, string), Action<object>>();
		public Dictionary<(string QueueId, string TaskType), Action<object>> BroadcastProcessors { get; } = new Dictionary<(string, string), Action<object>>();
		/// <summary>Broadcasts this server sent to the other servers.</summary>
		public List<(string QueueId, string TaskType)> SentBroadcasts { get; } = new List<(string, string)>();

		public string AddTask(Vault vault, string queueId, string taskType, TaskDirective directive = null, DateTime? activationTimestamp = null)
		{
			lock (tasks)
			{
				var task = new TaskInfo<TaskDirective> { TaskId = (nextId++).ToString(), QueueId = queueId, TaskType = taskType, Directive = directive, State = MFTaskState.MFTaskStateWaiting, ActivationTimeUtc = activationTimestamp ?? DateTime.UtcNow };
				tasks.Add(task);
				return task.TaskId;
			}
		}

		public void CancelWaitingTask(Vault vault, string taskId)
		{
			lock (tasks)
			{
				var task = tasks.Single(t => t.TaskId == taskId);
				if (task.State != MFTaskState.MFTaskStateWaiting) throw new InvalidOperationException($"Task {taskId} is not waiting.");
				task.State = MFTaskState.MFTaskStateCanceled;
			}
		}

		/// <summary>
		/// In this stub the directive is dropped and nothing reaches another server; the call only
		/// records the queue and task type and writes a log line.
		/// </summary>
		public void SendBroadcast(Vault vault, string queueId, string taskType, TaskDirective directive = null)
		{
			lock (tasks) SentBroadcasts.Add((queueId, taskType));
			MFiles.VAF.Common.SysUtils.ReportInfoToEventLog($"Broadcast {taskType} sent to the other servers on {queueId}.");
		}

		/// <summary>A broadcast that another server sent reaches this one.</summary>
		public void ReceiveBroadcast(string queueId, string taskType)
		{
			if (!BroadcastProcessors.TryGetValue((queueId, taskType), out var processor)) throw new InvalidOperationException($"No processor for broadcast {taskType} on {queueId}.");
			var job = new TaskProcessingJob<BroadcastDirective> { TaskId = "broadcast", Directive = new BroadcastDirective() };
			Run(processor, job, job.TaskId, job.Complete);
		}

		public List<TaskInfo<TaskDirective>> Tasks { get { lock (tasks) return tasks.ToList(); } }

		/// <summary>Runs the waiting tasks whose time has come by the given time, each once, in time order.</summary>
		public int RunDueTasks(DateTime nowUtc)
		{
			List<TaskInfo<TaskDirective>> due;
			lock (tasks) due = tasks.Where(t => t.State == MFTaskState.MFTaskStateWaiting && t.ActivationTimeUtc <= nowUtc).OrderBy(t => t.ActivationTimeUtc).ToList();
			foreach (var task in due)
			{
				lock (tasks)
				{
					if (task.State != MFTaskState.MFTaskStateWaiting) continue;
					task.State = MFTaskState.MFTaskStateInProgress;
				}
				if (Processors.TryGetValue((task.QueueId, task.TaskType), out var processor))
				{
					var job = new TaskProcessingJob<TaskDirective> { TaskId = task.TaskId, Directive = task.Directive };
					Run(processor, job, job.TaskId, job.Complete);
				}
				// A task ends up Completed even when its processor threw, whereas the framework
				// marks such a task as failed.
				lock (tasks) task.State = MFTaskState.MFTaskStateCompleted;
			}
			return due.Count;
		}

		private static void Run(Action<object> processor, object job, string taskId, Action<Exception> complete)
		{
			Exception error = null;
			try { processor(job); }
			catch (Exception e) { error = e; MFiles.VAF.Common.SysUtils.ReportErrorToEventLog("Task " + taskId + " failed: ", e); }
			complete(error);
		}
	}

	public class TaskQuery
	{
		private string queue, taskType;
		private MFTaskState? state;
		public void Queue(string queueId) => queue = queueId;
		public void TaskType(string type) => taskType = type;
		public void TaskState(MFTaskState taskState) => state = taskState;
		public List<TaskInfo<TDirective>> FindTasks<TDirective>(TaskManager manager) where TDirective : TaskDirective =>
			manager.Tasks.Where(t => (queue == null || t.QueueId == queue) && (taskType == null || t.TaskType == taskType) && (state == null || t.State == state))
				.Select(t => new TaskInfo<TDirective> { TaskId = t.TaskId, QueueId = t.QueueId, TaskType = t.TaskType, State = t.State, ActivationTimeUtc = t.ActivationTimeUtc, Directive = t.Directive as TDirective }).ToList();
	}
}
