namespace WELSAVAN.Core.API.Models
{
    /// <summary>
    /// A row of [SYSTEM].[QueryCacheConfiguration]: whether an action is cached at all and for
    /// how long.
    /// </summary>
    public class QueryCacheConfiguration
    {
        public int ActionId { get; set; }

        public string? ActionName { get; set; }

        /// <summary>
        /// How long a stored answer lives, in seconds.
        /// </summary>
        public int TTLSeconds { get; set; }

        public bool IsActive { get; set; }
    }
}
