/*
 * Attaches a name to a storage provider class; AttributeUsage limits it to classes.
 */
using System;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScreenshotStorageServiceProviderAttribute : Attribute
    {
        public ScreenshotStorageServiceProviderAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
