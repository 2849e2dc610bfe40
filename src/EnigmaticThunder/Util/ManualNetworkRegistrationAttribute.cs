/*
 * Empty marker attribute with no data, allowed only on field declarations.
 */
using System;

namespace EnigmaticThunder.Util
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ManualNetworkRegistrationAttribute : Attribute
    {
        public ManualNetworkRegistrationAttribute()
        {
        }
    }
}
