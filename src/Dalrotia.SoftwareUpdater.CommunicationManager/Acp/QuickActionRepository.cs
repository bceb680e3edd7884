/*
 * Keeps quick-action resources in a dictionary keyed by id and raises the base class's created,
 * updated and deleted events as they change. Add and UpdateResource both go through Store, which
 * overwrites any entry under the same id; they differ only in the event raised. Every dictionary
 * access takes a lock on the dictionary itself.
 */
namespace Dalrotia.SoftwareUpdater.CommunicationManager.Acp
{
    using System.Collections.Generic;
    using System.Linq;
    using Dalrotia.Acp;
    using Dalrotia.Acp.Extensions;
    using Dalrotia.Acp.Messages.JsonApi;
    using Dalrotia.Acp.Resources;

    /// <summary>
    /// The quick actions the launcher shows for this app, by id.
    /// </summary>
    public class QuickActionRepository : BaseResourceRepository<QuickAction>
    {
        private readonly Dictionary<string, Resource<QuickAction>> actions = new Dictionary<string, Resource<QuickAction>>();

        public void Add(string id, QuickAction quickAction)
        {
            var resource = Store(id, quickAction);
            OnCreated(new CreatedEventArgs<QuickAction>(quickAction, id, resource.Type));
        }

        public void UpdateResource(string id, QuickAction quickAction)
        {
            var resource = Store(id, quickAction);
            OnUpdated(new UpdatedEventArgs<QuickAction>(quickAction, id, resource.Type));
        }

        public override Resource<QuickAction> Read(string id)
        {
            lock (actions)
            {
                Resource<QuickAction> resource;
                return actions.TryGetValue(id, out resource) ? resource : null;
            }
        }

        public override List<Resource<QuickAction>> ReadAll(string filter)
        {
            lock (actions)
            {
                // A copied list is returned, so callers can go through it after the lock is
                // released while other threads add or clear entries.
                return actions.Values.ToList();
            }
        }

        public override void DeleteAll(string filter)
        {
            List<Resource<QuickAction>> deleted;
            lock (actions)
            {
                deleted = actions.Values.ToList();
                actions.Clear();
            }
            // Deleted events are raised outside the lock, from the copy taken inside it, so event
            // handlers never run while the lock is held.
            deleted.ForEach(resource => OnDeleted(new DeletedEventArgs(resource.Id, resource.Type)));
        }

        private Resource<QuickAction> Store(string id, QuickAction quickAction)
        {
            var resource = new Resource<QuickAction> { Id = id, Type = typeof(QuickAction).GetAcpTypeName(), Attributes = quickAction };
            lock (actions)
            {
                actions[id] = resource;
            }
            return resource;
        }
    }
}
