/*
 * Wraps any value under a single Data property.
 */
using Newtonsoft.Json;

namespace WELSAVAN.Core.API.Models
{
    public class JsonModel
    {
        public object Data { get; set; }
    }


}
