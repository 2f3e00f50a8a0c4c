namespace Oblatix.ManicTime.Shared.Tags
{
    /// <summary>
    /// How saved tags treat the time of existing ones: take it over, or only fill the gaps.
    /// </summary>
    public enum TagMode
    {
        Overwrite,
        FillBlanks
    }
}
