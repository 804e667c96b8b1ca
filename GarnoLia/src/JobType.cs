namespace GarnoLia
{
    /// <summary>
    /// Type of Job that we're trying to run
    /// </summary>
    public enum JobType
    {
        /// <summary>
        /// Default value 0, so an unset JobType field reads as empty.
        /// </summary>
        empty,
        connect,
        setup,
        test,
        tools
    }
}
