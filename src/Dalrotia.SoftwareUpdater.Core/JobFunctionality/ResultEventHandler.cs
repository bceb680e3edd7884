/*
 * Completion event signature; results arrive untyped as CompletedEventArgs<object>.
 */
namespace Dalrotia.SoftwareUpdater.Core.JobFunctionality
{
    public delegate void ResultEventHandler(object sender, CompletedEventArgs<object> e);
}
