using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BrineNo.Models;
using BrineNo.ViewModels.Alerts;
using BrineNo.Views.Home;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Alerts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertCarouselPage : CarouselPage
    {

        /// <summary>
        /// Awaited when the user lands on the last page; pages it adds to Children are then part of
        /// the index math that follows.
        /// </summary>
        public Func<Task> LoadMoreFunction { get; set; }

        private bool Initialized { get; set; }

        public AlertCarouselPage(ObservableCollection<Alert> alerts, Alert.AlertMessageStatus? statusToLoad)
        {
            InitializeComponent();

            BindingContext = new AlertCarouselViewModel
            {
                RemoveCurrentAlert = RemoveCurrentPage,
                PreviousPage = PreviousPage,
                NextPage = NextPage
            };

            foreach (var alert in alerts) Children.Add(new AlertDetailsPage(alert));

            // Prevent the PageChanged logic from running until after the creation is complete
            CurrentPage = null;
            Initialized = true;
        }

        protected override async void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            // IsBusy guards against reentry: setting CurrentPage during the awaits below raises
            // this handler again, and those calls are dropped until the first one finishes, which
            // then runs again for the page shown last.
            if (!Initialized || IsBusy || CurrentPage == null)
            {
                return;
            }

            // We are about to page around, and can't do it while we are busy loading
            IsBusy = true;
            var shownPage = CurrentPage;

            // Load more data if we are on the last page
            if (LoadMoreFunction != null && Children.IndexOf(CurrentPage) == Children.Count - 1)
            {
                await LoadMoreFunction();
            }

            // Preload the content for the changed pages (previous, current, next)
            var index = Children.IndexOf(CurrentPage);
            LoadAlertView(index - 1);
            LoadAlertView(index);
            LoadAlertView(index + 1);

            ((AlertCarouselViewModel) BindingContext).SelectedPage = (AlertDetailsPage) CurrentPage;

            // Ignored alerts keep their status instead of being marked read on view.
            if (((AlertDetailsViewModel) CurrentPage.BindingContext).Alert.MessageStatus !=
                Alert.AlertMessageStatus.IGNORED)
            {
                await ((AlertCarouselViewModel) BindingContext).MarkAsReadAsync();
            }

            ((AlertCarouselViewModel) BindingContext).UpdateReadStatusActionText(((AlertDetailsViewModel)CurrentPage.BindingContext).Alert);

            // Manage status of up and down arrows on the toolbar
            ((AlertCarouselViewModel) BindingContext).HasPreviousAlert = Children.IndexOf(CurrentPage) > 0;
            ((AlertCarouselViewModel) BindingContext).HasNextAlert =
                Children.IndexOf(CurrentPage) < Children.Count - 1;

            IsBusy = false;
            if (CurrentPage != shownPage)
                OnCurrentPageChanged();
        }

        /// <summary>
        /// Call after appending pages so the next arrow becomes enabled when the current page was
        /// the last one.
        /// </summary>
        public void HandleChildrenAdded()
        {
            ((AlertCarouselViewModel) BindingContext).HasPreviousAlert = Children.IndexOf(CurrentPage) > 0;
            ((AlertCarouselViewModel) BindingContext).HasNextAlert =
                Children.IndexOf(CurrentPage) < Children.Count - 1;
        }

        protected override void OnAppearing()
        {
           // Mark as read
            base.OnAppearing();

            if (CurrentPage != null && ((AlertDetailsViewModel) CurrentPage.BindingContext).Alert.MessageStatus !=
                Alert.AlertMessageStatus.IGNORED)
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ((AlertCarouselViewModel) BindingContext).MarkAsReadAsync();
                    ((AlertCarouselViewModel) BindingContext).UpdateReadStatusActionText(((AlertDetailsViewModel)CurrentPage.BindingContext).Alert);
                });
        }

        public void LoadAlertView(int pageOffset)
        {
            // Out-of-range offsets are ignored, so callers can pass index - 1 and index + 1 at
            // either end.
            if (pageOffset > Children.Count - 1 || pageOffset < 0) return;

            ((AlertDetailsPage) Children[pageOffset]).InitializeView();
        }

        public void PreviousPage()
        {
            if (Children.IndexOf(CurrentPage) - 1 >= 0)
                CurrentPage = Children[Children.IndexOf(CurrentPage) - 1];
        }

        public void NextPage()
        {
            if (Children.IndexOf(CurrentPage) + 1 < Children.Count)
                CurrentPage = Children[Children.IndexOf(CurrentPage) + 1];
        }

        public async Task RemoveCurrentPage()
        {
            var index = Children.IndexOf(CurrentPage);
            // Stays at the same index when a later page exists, so the next alert slides into
            // place; removing the last page steps back one, and the lone page gives 0. With 3
            // pages: removing index 1 lands on 1, removing index 2 lands on 1.
            var targetIndex = Children.Count - 1 > index
                ? index
                : Math.Max(index - 1, 0);

            // Removal makes the first page current; that must not count as a page change, which
            // would mark the first alert read.
            Initialized = false;
            Children.Remove(CurrentPage);
            Initialized = true;

            // With no alerts left there is nothing to show, so the page pops itself off the detail
            // navigation stack.
            if (Children.Count == 0)
                await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopAsync();
            else
            {
                // Cleared first, so the target page runs the page change even when the removal
                // already made it current.
                CurrentPage = null;
                CurrentPage = Children[targetIndex];
            }
        }

        /// <summary>
        /// Leaves the current page unchanged when no child's alert equals the given one.
        /// </summary>
        public void SelectCurrentPage(Alert alert)
        {
            foreach (var child in Children)
                if (((AlertDetailsViewModel) child.BindingContext).Alert.Equals(alert))
                {
                    CurrentPage = child;
                    return;
                }
        }
    }
}
