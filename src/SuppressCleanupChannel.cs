/*
 * Wraps a duplex channel. Reads and writes always pass through. Dispose, flush and shutdown are
 * skipped while the supplied cleanup switch reports suppression. The switch is given by the caller
 * and checked on each call, so its state at that moment decides whether the inner channel is
 * cleaned up.
 */
using System.Threading.Tasks;

internal class SuppressCleanupChannel : global::IDuplexChannel
{
	private readonly global::IDuplexChannel innerChannel;

	private readonly global::CleanupSwitch suppressCleanupSwitch;

	public SuppressCleanupChannel(global::IDuplexChannel innerChannel, global::CleanupSwitch suppressCleanupSwitch)
	{
		if (innerChannel == null)
		{
			throw new global::System.ArgumentNullException("innerChannel");
		}
		if (suppressCleanupSwitch == null)
		{
			throw new global::System.ArgumentNullException("suppressCleanupSwitch");
		}
		this.innerChannel = innerChannel;
		this.suppressCleanupSwitch = suppressCleanupSwitch;
	}

	public void Dispose()
	{
		// While suppression is on, the inner channel is left open so that another owner can keep
		// using it.
		if (this.suppressCleanupSwitch.IsSuppressed)
		{
			return;
		}
		this.innerChannel.Dispose();
	}

	public global::System.Threading.Tasks.Task FlushAsync()
	{
		if (this.suppressCleanupSwitch.IsSuppressed)
		{
			// A skipped flush or shutdown returns an already-completed task, so callers that await
			// it still go on normally.
			return global::CompletedTasks.Completed;
		}
		return this.innerChannel.FlushAsync();
	}

	public global::System.Threading.Tasks.Task<int> ReadAsync(global::System.ArraySegment<byte> buffer)
	{
		return this.innerChannel.ReadAsync(buffer);
	}

	public global::System.Threading.Tasks.Task<int> WriteAsync(global::System.ArraySegment<byte> buffer)
	{
		return this.innerChannel.WriteAsync(buffer);
	}

	public global::System.Threading.Tasks.Task ShutdownAsync()
	{
		if (this.suppressCleanupSwitch.IsSuppressed)
		{
			return global::CompletedTasks.Completed;
		}
		return this.innerChannel.ShutdownAsync();
	}
}
