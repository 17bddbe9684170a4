using System;
using Xamarin.Forms;

namespace BrineNo.Behaviors
{
    /// <summary>
    /// A behavior that shares the BindingContext of the element it is attached to, so bindings set
    /// on the behavior (e.g. IsValid="{Binding IsEmailAddressValid}") reach the page's view model.
    /// The element is available as AssociatedObject while attached.
    /// </summary>
    public class BindableBehavior<T> : Behavior<T> where T : BindableObject
    {
        public T AssociatedObject { get; private set; }

        protected override void OnAttachedTo(T bindable)
        {
            base.OnAttachedTo(bindable);

            AssociatedObject = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += HandleBindingContextChanged;
        }

        protected override void OnDetachingFrom(T bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.BindingContextChanged -= HandleBindingContextChanged;
            BindingContext = null;
            AssociatedObject = null;
        }

        void HandleBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = AssociatedObject.BindingContext;
        }
    }
}
