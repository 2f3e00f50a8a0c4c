/*
 * A single link in a resource: a relation name and a target address.
 */
namespace Oblatix.ManicTime.Server.Resources
{
    public class Link
    {
        public string Rel { get; set; }
        public string Href { get; set; }
    }
}
