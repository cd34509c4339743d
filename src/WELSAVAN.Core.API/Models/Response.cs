namespace WELSAVAN.Core.API.Models
{
    /// <summary>
    /// Message body of the app release actions, shaped like the { ErrorMessage } answers.
    /// </summary>
    public class Response<T>
    {
        public Response(T errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public T ErrorMessage { get; set; }
    }
}
