namespace BrineNo.Utility
{
    using BrineNo.Views.Base;
    using System;
    using Xamarin.Forms;

    /// <summary>
    /// Represents a group heading based on certain conditions.
    /// </summary>
    public class GroupHeadingTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets or sets the empty heading template.
        /// </summary>
        /// <value>The empty heading template.</value>
        public DataTemplate EmptyHeadingTemplate { get; set; }

        /// <summary>
        /// Gets or sets the title heading template.
        /// </summary>
        /// <value>The title heading template.</value>
        public DataTemplate TitleHeadingTemplate { get; set; }

        /// <summary>
        /// Returns either an empty header or a title header based on the given conditions.
        /// </summary>
        /// <returns>The template to use.</returns>
        /// <param name="item">The item.</param>
        /// <param name="container">The container.</param>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            try
            {
                // The item's first generic argument rebuilds the matching ListViewGrouping type,
                // so ShowHeader can be read at run time.
                var type = item.GetType().GetGenericArguments()[0];
                var listViewGroupType = typeof(ListViewGrouping<>).MakeGenericType(type);
                var listViewItem = Convert.ChangeType(item, listViewGroupType);
                // The dynamic call resolves ShowHeader on the runtime type.
                return ((dynamic)listViewItem).ShowHeader ? this.TitleHeadingTemplate : this.EmptyHeadingTemplate;
            }
            catch (Exception)
            {
                // Any failure, such as a null or non-generic item, falls back to the empty
                // heading.
                return this.EmptyHeadingTemplate;
            }
        }
    }
}
