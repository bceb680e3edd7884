/*
 * Keeps a single AppStatus resource with id "1" for the launcher to read. Update replaces its
 * attributes and raises an updated event carrying the new status with the resource's id and type,
 * so listeners learn of each change.
 */
namespace Dalrotia.SoftwareUpdater.CommunicationManager.Acp
{
    using System.Collections.Generic;
    using Dalrotia.Acp;
    using Dalrotia.Acp.Extensions;
    using Dalrotia.Acp.Messages.JsonApi;
    using Dalrotia.Acp.Resources;

    /// <summary>
    /// Holds the one status ("1") the launcher shows for this app.
    /// </summary>
    public class AppStatusRepository : BaseResourceRepository<AppStatus>
    {
        private readonly Resource<AppStatus> status = new Resource<AppStatus>
        {
            Id = "1",
            Type = typeof(AppStatus).GetAcpTypeName(),
            Attributes = new AppStatus()
        };

        public void Update(string status, string displayText)
        {
            this.status.Attributes = new AppStatus { Status = status, DisplayText = displayText };
            OnUpdated(new UpdatedEventArgs<AppStatus>(this.status.Attributes, this.status.Id, this.status.Type));
        }

        public override Resource<AppStatus> Read(string id)
        {
            // Any id other than "1", null included, gives null. The stored resource itself is
            // returned, not a copy, so a caller holding it sees the attributes that later Update
            // calls put in.
            return id == status.Id ? status : null;
        }

        public override List<Resource<AppStatus>> ReadAll(string filter)
        {
            return new List<Resource<AppStatus>> { status };
        }
    }
}
