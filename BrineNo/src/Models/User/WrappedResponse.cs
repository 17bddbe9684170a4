using BrineNo.Resources.Messages;

namespace BrineNo.Models.User
{
    /// <summary>
    /// A gateway answer that carries its data together with an optional error code. ErrorMessage
    /// holds the server's code (e.g. "ErrorCustomerInvalidLinkCode"), which is also a key of the
    /// Messages resources.
    /// </summary>
    public class WrappedResponse<T>
    {
        public T Data { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The user-facing text for ErrorMessage: empty when there is no error (callers also use it
        /// after a success), the Messages text for a known code, otherwise the given fallback.
        /// </summary>
        public string GetTranslatedErrorMessage(string fallback)
        {
            if (string.IsNullOrEmpty(ErrorMessage))
            {
                return string.Empty;
            }

            return Messages.ResourceManager.GetString(ErrorMessage, Messages.Culture) ?? fallback;
        }
    }
}
