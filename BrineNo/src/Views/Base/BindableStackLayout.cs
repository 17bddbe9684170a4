/*
 * Changing ItemsSource moves the CollectionChanged subscription from the old collection to the new
 * one, so only the current source can trigger rebuilds. Each rebuild discards every child and
 * creates fresh views from the template, with each view's BindingContext set to its item.
 */
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    /// <summary>
    /// StackLayout that builds one child per item of ItemsSource from ItemTemplate (a
    /// DataTemplateSelector is honoured, and a ViewCell template gives its View). The children are
    /// rebuilt when the source or template changes, or the source raises CollectionChanged.
    /// </summary>
    public class BindableStackLayout : StackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(BindableStackLayout), null,
                propertyChanged: OnItemsSourceChanged);

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(BindableStackLayout), null,
                propertyChanged: (bindable, oldValue, newValue) => ((BindableStackLayout)bindable).Rebuild());

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BindableStackLayout)bindable;
            if (oldValue is INotifyCollectionChanged oldCollection)
            {
                // Without unhooking, a replaced collection would keep rebuilding this layout from
                // the new source.
                oldCollection.CollectionChanged -= layout.OnCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged newCollection)
            {
                newCollection.CollectionChanged += layout.OnCollectionChanged;
            }
            layout.Rebuild();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every change kind, even a single add, rebuilds all children from scratch.
            Rebuild();
        }

        private void Rebuild()
        {
            // Cleared first, so a null source or template leaves the layout empty instead of
            // showing stale children.
            Children.Clear();
            if (ItemsSource == null || ItemTemplate == null)
            {
                return;
            }

            foreach (var item in ItemsSource)
            {
                // A selector picks a template per item; otherwise every item shares ItemTemplate.
                var template = ItemTemplate is DataTemplateSelector selector
                    ? selector.SelectTemplate(item, this)
                    : ItemTemplate;
                var content = template?.CreateContent();
                var view = content is ViewCell cell ? cell.View : content as View;
                // An item whose template is null or yields neither a View nor a ViewCell gets no
                // child.
                if (view == null)
                {
                    continue;
                }
                view.BindingContext = item;
                Children.Add(view);
            }
        }
    }
}
