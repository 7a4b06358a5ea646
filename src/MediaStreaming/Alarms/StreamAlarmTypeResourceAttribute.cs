/*
 * Names the resource string that holds a StreamAlarmType field's localized message and looks it up
 * on demand.
 */
using System;
using AcsCore.Properties;

namespace AcsCore.MediaStreaming.Alarms
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StreamAlarmTypeResourceAttribute : Attribute
    {
        public StreamAlarmTypeResourceAttribute(string resourceName)
        {
            this.ResourceName = resourceName;
        }

        public string ResourceName { get; }

        public string GetResourceString()
        {
            // Uses the culture set on Resources; ResourceManager.GetString returns null when no
            // resource has that name.
            return Resources.ResourceManager.GetString(ResourceName, Resources.Culture);
        }
    }
}
