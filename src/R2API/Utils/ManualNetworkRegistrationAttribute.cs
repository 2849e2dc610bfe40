/*
 * Empty marker attribute with no data, allowed only on field declarations.
 */
using System;

namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ManualNetworkRegistrationAttribute : Attribute
    {
        public ManualNetworkRegistrationAttribute()
        {
        }
    }
}
