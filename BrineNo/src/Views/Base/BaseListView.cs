/*
 * Extends ListView with bindable commands and an indicator view, all driven by list events wired
 * up in the constructor. A tap passes the item to ItemClickCommand, the last item coming into view
 * runs LoadMoreCommand and hides ScrollIndicatorView, and the last item leaving view shows it
 * again. The end-of-list checks compare against the final element of ItemsSource, so they only act
 * when it is an IList.
 */
using System.Collections;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    public class BaseListView : ListView
    {
        public static readonly BindableProperty ItemClickCommandProperty =
            BindableProperty.Create(nameof(ItemClickCommand), typeof(ICommand), typeof(ICommand), null, BindingMode.TwoWay);

        public ICommand ItemClickCommand
        {
            get => (ICommand)GetValue(ItemClickCommandProperty);
            set => SetValue(ItemClickCommandProperty, value);
        }

        public static readonly BindableProperty LoadMoreCommandProperty =
            BindableProperty.Create(nameof(LoadMoreCommand), typeof(ICommand), typeof(ICommand), null, BindingMode.TwoWay);

        public ICommand LoadMoreCommand
        {
            get => (ICommand)GetValue(LoadMoreCommandProperty);
            set => SetValue(LoadMoreCommandProperty, value);
        }

        public static readonly BindableProperty ScrollIndicatorViewProperty =
            BindableProperty.Create(nameof(ScrollIndicatorView), typeof(View), typeof(View), null, BindingMode.TwoWay);

        public View ScrollIndicatorView
        {
            get => (View)GetValue(ScrollIndicatorViewProperty);
            set => SetValue(ScrollIndicatorViewProperty, value);
        }

        public BaseListView()
        {
            ItemTapped += OnItemTapped;
            ItemAppearing += OnItemAppearing;
            ItemDisappearing += OnItemDisappearing;
        }

        private void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null && ItemClickCommand != null && ItemClickCommand.CanExecute(e.Item))
            {
                ItemClickCommand.Execute(e.Item);
                // Selection is cleared only after the command runs, so a tap that the command
                // refuses leaves the row selected.
                SelectedItem = null;
            }
        }

        private void OnItemDisappearing(object sender, ItemVisibilityEventArgs e)
        {
            // When the final row scrolls off screen the indicator is shown; items that are not
            // last change nothing.
            if (ItemsSource is IList list && e.Item == list[list.Count - 1] && ScrollIndicatorView != null)
            {
                ScrollIndicatorView.IsVisible = true;
            }
        }

        private void OnItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (ItemsSource is IList list && e.Item == list[list.Count - 1])
            {
                if (LoadMoreCommand != null && LoadMoreCommand.CanExecute(null))
                {
                    // Both CanExecute and Execute get null, and this runs every time the final row
                    // reappears, so scrolling back and forth can request more than once.
                    LoadMoreCommand.Execute(null);
                }
                if (ScrollIndicatorView != null)
                {
                    ScrollIndicatorView.IsVisible = false;
                }
            }
        }
    }
}
