namespace BrineNo.Resources
{
    /// <summary>
    /// These strings are storage keys and messaging tags. A publisher and its subscribers must use
    /// the identical value, so changing one changes every party at once. Changing a storage key
    /// value leaves anything saved under the old key unreachable. A value need not follow its
    /// constant's name, as DOWNLOAD_COMPLETED shows.
    /// </summary>
    public static class AppConstants
    {
        /// <summary>
        ///     The storage name for the logged in user's username
        /// </summary>
        public const string STORAGE_USERNAME = "Username";

        /// <summary>
        ///     The storage name for the logged in user's password
        /// </summary>
        public const string STORAGE_PASSWORD = "Password";

        /// <summary>
        ///     The storage name for the device type.
        /// </summary>
        public const string DEVICE_TYPE = "DeviceType";

        /// <summary>
        ///     The storage name for the Firebase registration (device) token.
        /// </summary>
        public const string FIREBASE_REGISTRATION_TOKEN = "FirebaseRegistrationToken";

        /// <summary>
        ///     The AWS registration token.
        /// </summary>
        public const string AWS_REGISTRATION_TOKEN = "AWSRegistrationToken";

        /// <summary>
        ///     Persisted storage for the account (and site) the user last chose.
        /// </summary>
        public const string SELECTED_ACCOUNT_PROPERTY = "SelectedAccount";

        /// <summary>
        ///     Persisted storage for the account to quick topup
        /// </summary>
        public const string LAST_PURSE_QUICKTOPUP_PROPERTY = "LastPurseQuickTopup";

        /// <summary>
        ///     Messaging tag for when the main activity is told that the users selected account has been changed.
        /// </summary>
        public const string SELECTED_ACCOUNT_CHANGED = "SelectedAccountChanged";

        /// <summary>
        ///     Used to tell a subscriber that the site info has changed.
        /// </summary>
        public const string SITEINFO_CHANGED = "SiteInfoChanged";

        /// <summary>
        ///     Messaging tag when the main activity deems a site selected for user.
        /// </summary>
        public const string SITE_SELECTED_CHANGED = "SiteSelectedChanged";

        /// <summary>
        ///     Tag used when a message is marked deleted to notify subscribers.
        /// </summary>
        public const string MESSAGE_MARKED_DELETED = "MessageMarkedDeleted";

        /// <summary>
        ///     Tag used when a message is marked read to notify subscribers.
        /// </summary>
        public const string MESSAGE_MARKED_READ = "MessageMarkedRead";

        /// <summary>
        ///     Tag used when a message is marked unread to notify subscribers.
        /// </summary>
        public const string MESSAGE_MARKED_UNREAD = "MessageMarkedUnread";

        /// <summary>
        ///     Tag used when a consent has changed to notify subscribers.
        /// </summary>
        public const string CONSENT_CHANGED = "ConsentChanged";

        /// <summary>
        ///     Tag used when a trip place has been secured to notify subscribers.
        /// </summary>
        public const string TRIP_PLACE_SECURED = "TripPlaceSecured";

        /// <summary>
        /// Persisted storage for the calendar events saved for trips.
        /// </summary>
        public const string TRIP_CALENDAR_EVENTS_PROPERTY = "TripCalendarEvents";

        /// <summary>
        ///     Tag used when a form submission has changed to notify subscribers.
        /// </summary>
        public const string FORM_SUBMISSION_CHANGED = "FormSubmissionChanged";

        /// <summary>
        ///     Notification that saving a calendar choice was successful.
        /// </summary>
        public const string CALENDAR_CHOICE_SUCCEEDED = "CalendarChoiceSucceeded";

        /// <summary>
        ///     Notification that saving a calendar choice met a conflict.
        /// </summary>
        public const string CALENDAR_CHOICE_CONFLICT = "CalendarChoiceConflict";

        /// <summary>
        ///     Notification that saving a calendar choice was forbidden.
        /// </summary>
        public const string CALENDAR_CHOICE_FORBIDDEN = "CalendarChoiceForbidden";

        /// <summary>
        /// Used to tell a subscriber that the download has completed.
        /// </summary>
        public const string DOWNLOAD_COMPLETED = "Download_has_completed";

        /// <summary>
        /// Used to tell a subscriber that a parents evening request has completed.
        /// </summary>
        public const string PARENTS_EVENING_REQUEST_COMPLETED = "ParentsEveningRequestCompleted";
    }
}
