using System;

namespace SyrveSevenRooms.Attributes
{
    /// <summary>
    /// A setting without which the reservation API cannot be reached; an empty value stops the
    /// settings from loading.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredSettingAttribute : Attribute
    {
    }

    /// <summary>
    /// A setting whose value is never written to the log.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SensitiveAttribute : Attribute
    {
    }
}
