/*
 * Builds the tabbed payments page, binds it to a view model made from the requested initial page
 * type, and adds the basket toolbar item.
 */
using BrineNo.Resources;
using BrineNo.ViewModels.Payments;
using System;
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootPaymentsPage : Base.BindableTabbedPage
    {
        /// <summary>
        /// The page itself only passes initialPage on to RootPaymentsViewModel.
        /// </summary>
        public RootPaymentsPage(Type initialPage)
        {
            InitializeComponent();
            BindingContext = new RootPaymentsViewModel(initialPage);
            ToolbarItems.Add(GlobalResources.Instance.BasketToolbarItem);
        }
    }
}
