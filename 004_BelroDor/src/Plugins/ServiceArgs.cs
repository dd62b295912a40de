namespace BelroDor.Plugins
{
    /// <summary>
    /// Base for arguments passed to services. It wraps a command context and exposes its settings,
    /// tracer, tag services, configuration and command as shortcuts, each read from the context on
    /// access.
    /// </summary>
    public abstract class ServiceArgs
    {
        /// <summary>
        /// Text used in service-not-found messages to name what was being processed.
        /// </summary>
        public abstract string GetDescription();

        protected ServiceArgs(BelroDor.Synchronization.ICommandContext commandContext)
        {
            CommandContext = commandContext;
        }

        public BelroDor.Synchronization.ICommandContext CommandContext { get; }
        public IBelroDorSettings BelroDorSettings => CommandContext.Settings;
        public Tracing.IBelroDorTracer Tracer => CommandContext.Tracer;
        public Analyzing.ITagServices TagServices => CommandContext.TagServices;
        public Configuration.BelroDorConfiguration Configuration => CommandContext.Settings.Configuration;
        public string Command => CommandContext.Command;
    }
}
