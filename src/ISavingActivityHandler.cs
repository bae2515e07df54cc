/*
 * Contract for handlers that inspect an activity entity while it saves.
 */
using Terrasoft.Core.Entities;

namespace ActivityProcessing
{
	public interface ISavingActivityHandler
	{
		void OnSaving(Entity entity);
	}
}
