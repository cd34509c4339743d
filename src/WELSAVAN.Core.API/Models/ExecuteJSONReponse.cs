/*
 * Result object with the error text and return value of one call.
 */
namespace WELSAVAN.Core.API.Models
{
    public class ExecuteJSONReponse
    {
        public object Result { get; set; }
        public string ErrorMessage { get; set; }
        public int ReturnValue { get; set; }
    }
}
