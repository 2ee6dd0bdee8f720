/*
 * A shared, stateless receive buffer. It always reports zero bytes available, as an
 * already-completed task.
 */
using System.Threading.Tasks;

internal class EmptyReceiveBuffer : global::IReceiveBuffer
{
	private static readonly global::EmptyReceiveBuffer instance = new global::EmptyReceiveBuffer();

	public static global::EmptyReceiveBuffer Instance
	{
		get
		{
			return global::EmptyReceiveBuffer.instance;
		}
	}

	public global::System.Threading.Tasks.Task<int> GetDataAvailableCount()
	{
		return global::TaskHelper.FromResult<int>(0);
	}
}
