namespace WELSAVAN.Core.API.Models
{
    /// <summary>
    /// Error body shaped like the other actions' { ErrorMessage } answers.
    /// </summary>
    public class ErrorResponse<T>
    {
        public ErrorResponse(T errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public T ErrorMessage { get; set; }
    }
}
