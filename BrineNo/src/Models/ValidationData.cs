namespace BrineNo.Models
{
    /// <summary>
    /// The gateway's verdict on a request: an error stops it, a warning lets it through with a
    /// message. The messages are shown as sent.
    /// </summary>
    public class ValidationData
    {
        public bool IsError { get; set; }

        public bool IsWarning { get; set; }

        public string ErrorMessage { get; set; }

        public string WarningMessage { get; set; }
    }
}
