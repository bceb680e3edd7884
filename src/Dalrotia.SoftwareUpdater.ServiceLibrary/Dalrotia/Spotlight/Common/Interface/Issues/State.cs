namespace Dalrotia.Spotlight.Common.Interface.Issues
{
    public enum State
    {
        /// <summary>
        /// The value for when an issue has been detected (exists which is a problem)
        /// </summary>
        Detected,

        /// <summary>
        /// The value for when an issue has been resolved or it never existed.
        /// </summary>
        Resolved,
    }
}
