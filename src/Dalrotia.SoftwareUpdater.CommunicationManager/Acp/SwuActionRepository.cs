/*
 * Handles posted swu-actions by raising Created with the resource's attributes, id and type, then
 * returning the resource unchanged; that event is how ActionHandler runs the matching callback.
 */
namespace Dalrotia.SoftwareUpdater.CommunicationManager.Acp
{
    using Dalrotia.Acp;
    using Dalrotia.Acp.Messages.JsonApi;

    public class SwuActionRepository : BaseResourceRepository<SwuAction>
    {
        public override Resource<SwuAction> Create(Resource<SwuAction> resource)
        {
            // Raise a "Created" event for the passed in resource.
            OnCreated(new CreatedEventArgs<SwuAction>(resource.Attributes, resource.Id, resource.Type));

            return resource;
        }
    }
}
