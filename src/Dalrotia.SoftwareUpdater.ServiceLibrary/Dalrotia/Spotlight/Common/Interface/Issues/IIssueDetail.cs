/*
 * Describes an issue by its string Id and its State, either Detected or Resolved.
 */
namespace Dalrotia.Spotlight.Common.Interface.Issues
{
    public interface IIssueDetail
    {
        string Id { get; }

        State State { get; }
    }
}
