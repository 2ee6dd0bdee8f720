/*
 * Wraps a duplex channel so that bytes already received are handed out first. Reads take from the
 * pending data until it is empty, then go straight to the real channel. Flush, shutdown and
 * dispose always pass through.
 */
using System;
using System.Threading.Tasks;

internal class BufferedChannel : global::IDuplexChannel
{
	private readonly global::IDuplexChannel realChannel;

	[global::FieldMarkerAttribute]
	private global::Segment<byte> pendingData;

	private readonly global::CleanupSwitch cleanupSwitch;

	public BufferedChannel(global::IDuplexChannel realChannel, global::Segment<byte> pendingData)
	{
		if (realChannel == null)
		{
			throw new global::System.ArgumentNullException("realChannel");
		}
		this.realChannel = realChannel;
		this.pendingData = pendingData;
		this.cleanupSwitch = new global::CleanupSwitch();
	}

	public void Dispose()
	{
		this.realChannel.Dispose();
	}

	public global::System.Threading.Tasks.Task FlushAsync()
	{
		return this.realChannel.FlushAsync();
	}

	public global::System.Threading.Tasks.Task<int> ReadAsync(global::System.ArraySegment<byte> buffer)
	{
		if (buffer.Count == 0)
		{
			return global::CompletedTasks.ZeroResult;
		}
		if (this.pendingData.IsEmpty)
		{
			return this.realChannel.ReadAsync(buffer);
		}
		// Each read copies at most the smaller of the two sizes. For example, with 10 pending
		// bytes and a 4-byte buffer, 4 bytes are copied and 6 stay pending for the next read.
		int num = global::System.Math.Min(this.pendingData.Count, buffer.Count);
		global::Segment<byte> chunk = this.pendingData.Slice(0, num);
		chunk.CopyTo((global::Segment<byte>)buffer);
		// The pending data is moved past the copied bytes so that no byte is returned twice.
		this.pendingData = this.pendingData.SliceFrom(num);
		return global::CompletedTasks.FromResult<int>(num);
	}

	public global::System.Threading.Tasks.Task<int> WriteAsync(global::System.ArraySegment<byte> buffer)
	{
		// When the switch says to suppress, the write is reported as complete for the whole buffer
		// but never reaches the real channel.
		if (!this.cleanupSwitch.ShouldSuppress())
		{
			return this.realChannel.WriteAsync(buffer);
		}
		return global::CompletedTasks.FromResult<int>(buffer.Count);
	}

	public global::System.Threading.Tasks.Task ShutdownAsync()
	{
		return this.realChannel.ShutdownAsync();
	}
}
