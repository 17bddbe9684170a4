using System;

namespace BrineNo.Views.Home
{
    /// <summary>
    /// Plain data holder with no logic; its three auto-properties stay null until a caller sets
    /// them.
    /// </summary>
    public class RootSettingsMenuItem
    {
        public RootSettingsMenuItem()
        {
        }


        public string Title { get; set; }

        public Type TargetType { get; set; }

        public object[] Parameters { get; set; }
    }
}
