/*
 * Carries the tag activities to save, new or existing, and the ids of the activities to delete.
 */
namespace Shared.Storage.Tagging
{
    public class TagServiceActivityUpdates
    {
        public TagServiceActivityUpdates(TagActivityToSave[] activitiesToSave, int[] activitiesToDelete)
        {
            ActivitiesToSave = activitiesToSave;
            ActivitiesToDelete = activitiesToDelete;
        }

        public TagActivityToSave[] ActivitiesToSave { get; }
        public int[] ActivitiesToDelete { get; }
    }
}
