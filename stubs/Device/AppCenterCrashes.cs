// Stands in for Microsoft.AppCenter.Crashes: TrackError writes the exception to stderr instead of
// sending it to App Center.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            Console.Error.WriteLine("Crashes.TrackError: " + exception);
        }
    }

    public class ErrorAttachmentLog
    {
    }
}
