/*
 * Name and untyped value of one call parameter; the cache code strips a leading @ from the name.
 */
namespace WELSAVAN.Core.API.Models
{
    public class Parameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
