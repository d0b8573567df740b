namespace DeviceCommunication
{
    /// <summary>
    /// Selects which agent implementation is injected.
    /// </summary>
    public enum InjectingAgentType
    {
        /// <summary>
        ///     ProcessDispatcherAgent type
        /// </summary>
        ProcessDispatcher,
        /// <summary>
        /// OnlineModeAgent type
        /// </summary>
        OnlineMode,
        /// <summary>
        /// ProjectWritingCancellationAgent type
        /// </summary>
        ProjectWritingCancellation
    }
}
