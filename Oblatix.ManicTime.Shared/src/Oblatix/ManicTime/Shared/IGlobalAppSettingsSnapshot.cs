namespace Oblatix.ManicTime.Shared
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>
        /// The value of a dotted key converted to T, or default(T) when no source holds it.
        /// </summary>
        T Get<T>(string key);

        /// <summary>
        /// The array under a dotted key; empty when no source holds it.
        /// </summary>
        T[] GetArray<T>(string key);
    }
}
