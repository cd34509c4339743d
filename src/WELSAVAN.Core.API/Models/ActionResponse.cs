/*
 * Pairs a success flag with an untyped result; its text form is the result's own text.
 */
namespace WELSAVAN.Core.API.Models
{
    public class ActionResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
        public override string ToString()
        {
            return Result.ToString();
        }
    }
}
