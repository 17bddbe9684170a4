/*
 * Wraps payment group data as observable, searchable collections for a grouped list view, copying
 * each group's items in and exposing the group name as the search key.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BrineNo.Interfaces;

namespace BrineNo.Views.Base
{
    public class ListViewGrouping<T> : ObservableCollection<T>, ISearchable
    {
        public string GroupName { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowLine { get; set; }

        public ListViewGrouping(string title, bool showHeader, bool showLine)
        {
            GroupName = title;
            ShowHeader = showHeader;
            ShowLine = showLine;
        }

        public ListViewGrouping(Models.Payments.Group<T> groupData)
        {
            GroupName = groupData.GroupName;
            // Header and separator line appear only for groups with at least one item; an empty
            // group gets false for both.
            ShowHeader = groupData.ItemDetails.Count > 0;
            ShowLine = groupData.ItemDetails.Count > 0;
            foreach (var item in groupData.ItemDetails)
            {
                Add(item);
            }
        }

        public static ObservableCollection<ListViewGrouping<T>> FromGroupData(List<Models.Payments.Group<T>> groupData)
        {
            var result = new ObservableCollection<ListViewGrouping<T>>();
            // A null list yields an empty collection instead of throwing.
            if (groupData != null)
            {
                foreach (var item in groupData)
                {
                    result.Add(new ListViewGrouping<T>(item));
                }
            }
            return result;
        }

        public string GetSearchableName()
        {
            return GroupName;
        }

        public IList<T> GetItems()
        {
            // Returns the inner list itself, so edits through it skip collection change
            // notifications.
            return Items;
        }
    }
}
