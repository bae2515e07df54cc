/*
 * Contract for handlers that receive an activity entity after saving.
 */
using Terrasoft.Core.Entities;

namespace ActivityProcessing
{
	public interface ISavedActivityHandler
	{
		void OnSaved(Entity entity);
	}
}
