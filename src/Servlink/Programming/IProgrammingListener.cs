namespace Obtanix.Servlink.Programming
{
	/// <summary>
	/// Receives the device's acknowledgements during programming: first the begin, then each data
	/// write, then the end.
	/// </summary>
	public interface IProgrammingListener
	{
		// Called when the device has sent a positive acknowledge to the 
		// client's BeginProgramming message.
		void OnBeginProgramming();

		// Called when the device has sent a negative acknowledge to the 
		// connection's BeginProgramming message.
		void OnBeginProgrammingFailed(int result);

		// Called when a Write operation fails. A WriteToProgramMemory request has 
		// failed to program the specified address.
		void OnDataWriteFailed(uint address, int result);

		// Called when a Write operation is successful. 
		void OnDataWritten(uint address);

		// Called when the device has sent a positive acknowledge to the
		// IConnection's EndProgramming message.
		void OnDeviceProgrammed();

		// Called when the device has sent a negative acknowledge to the
		// IConnection's EndProgramming message.
		void OnDeviceProgrammingFailed();
	}
}
