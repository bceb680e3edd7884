/*
 * Declares an internal, non-static class that has no members.
 */
using Dalrotia.SoftwareUpdater.Patch.Entities.Enums;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Assessment;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Interfaces
{
    class IScanManager
    {
    }
}
