/*
 * Names the action whose cache to clear, by name, by id, or both.
 */
namespace WELSAVAN.Core.API.Models
{
    public class InvalidateCacheRequest
    {
        public string? ActionName { get; set; }

        public int? ActionId { get; set; }
    }
}
