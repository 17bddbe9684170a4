using BrineNo.Interfaces;
using BrineNo.ViewModels.Base;
using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    /// <summary>
    /// Base of the app's content pages: forwards appearing and disappearing to its
    /// BaseViewModel, shows the view model's PageTitle, reports orientation changes and cleans up
    /// its view model.
    /// </summary>
    public class BaseContentPage : ContentPage, ICleanup
    {
        public enum OrientationValue
        {
            Portrait,
            Landscape,
            Unknown
        }

        private OrientationValue _orientation = OrientationValue.Unknown;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            (BindingContext as BaseViewModel)?.SendAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            (BindingContext as BaseViewModel)?.SendDisappearing();
        }

        /// <summary>
        /// Title follows the view model's PageTitle only when one is set, so a page that sets its
        /// own Title keeps it.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is BaseViewModel viewModel && viewModel.PageTitle != null)
            {
                SetBinding(TitleProperty, new Binding(nameof(BaseViewModel.PageTitle)));
            }
        }

        /// <summary>
        /// The first real allocation always reports an orientation, since the starting value is
        /// Unknown.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var newOrientation = width > height ? OrientationValue.Landscape : OrientationValue.Portrait;
            if (newOrientation != _orientation)
            {
                _orientation = newOrientation;
                OrientationChanged(newOrientation);
            }
        }

        protected virtual void OrientationChanged(OrientationValue newOrientation)
        {
        }

        public virtual void Cleanup()
        {
            (BindingContext as ICleanup)?.Cleanup();
        }
    }
}
