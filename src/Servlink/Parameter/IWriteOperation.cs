/*
 * Declares a write operation: callers set Session, check WriteAllowed, send a text value with
 * priority and lock, and receive success and written value through a callback.
 */
using Obtanix.Sid;

namespace Obtanix.Servlink.Parameter
{
	internal delegate void WriteOperationFinishedDelegate(bool didSucceed, TextValue writtenValue);

	internal interface IWriteOperation
	{
		bool WriteAllowed { get; }

		void SendWriteValue(TextValue newValue, WriteOperationFinishedDelegate finished, int priority, object writeLock);
		void SendWriteValue2(TextValue newValue, WriteOperationFinishedDelegate finished, int priority, object writeLock);

		ISession Session { set; }

		void Abort();
	}
}
