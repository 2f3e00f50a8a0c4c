namespace Oblatix.ManicTime.Shared.Tags
{
    /// <summary>
    /// The colour a tag is shown in; SkipColor leaves it out of colouring.
    /// </summary>
    public class GroupColor
    {
        public string Color { get; set; }
        public bool? SkipColor { get; set; }
    }
}
