/*
 * Contract for handlers that receive an activity entity being inserted.
 */
using Terrasoft.Core.Entities;

namespace ActivityProcessing
{
	public interface IInsertingActivityHandler
	{
		void OnInserting(Entity entity);
	}
}
