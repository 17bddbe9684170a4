using BrineNo.Resources.Messages;

namespace BrineNo.Models.User
{
    /// <summary>
    /// The body of a 400 answer. ErrorMessage is the server's error code, which is also a key of
    /// the Messages resources.
    /// </summary>
    public class ErrorData
    {
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The Messages text for the error code; the code itself when no text is known for it, and
        /// null when the answer carries no code.
        /// </summary>
        public string GetTranslatedErrorMessage()
        {
            if (string.IsNullOrEmpty(ErrorMessage))
            {
                return null;
            }

            return Messages.ResourceManager.GetString(ErrorMessage, Messages.Culture) ?? ErrorMessage;
        }
    }
}
