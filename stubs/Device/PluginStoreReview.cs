// Stands in for Plugin.StoreReview (CrossStoreReview): opening the app's store listing is recorded
// and printed instead of opening a store.
using System;
using System.Collections.Generic;

namespace Plugin.StoreReview
{
    public class CrossStoreReview
    {
        public static CrossStoreReview Current { get; } = new CrossStoreReview();

        /// <summary>
        /// The app ids whose store listing was opened, in order, for a host or test to read.
        /// </summary>
        public static readonly List<string> OpenedListings = new List<string>();

        public void OpenStoreListing(string appId)
        {
            lock (OpenedListings)
            {
                OpenedListings.Add(appId);
            }
            Console.WriteLine("StoreReview: opened the store listing of " + appId);
        }
    }
}
