using System;

namespace NorvoRo.Cx
{
    /// <summary>
    /// Marks a command the monitor accepts only in the given sample state(s)
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RestrictSampleStateAttribute : Attribute
    {
        public MonitorSampleState State;

        /// <summary>
        /// AllowMultiple lets one command list several states by repeating the attribute.
        /// </summary>
        public RestrictSampleStateAttribute(MonitorSampleState State)
        {
            this.State = State;
        }
    }
}
