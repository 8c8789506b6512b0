/*
 * Status and reason of the domain a _Device belongs to.
 */
namespace CALDATO.Xamarin.Protocols.Model
{
    public class _DeviceDomain
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string StatusReason { get; set; }
    }
}
