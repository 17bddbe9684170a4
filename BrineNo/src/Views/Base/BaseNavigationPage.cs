using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrineNo.Interfaces;
using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    /// <summary>
    /// Navigation page of the main detail area. Pages leaving the stack are cleaned up.
    /// </summary>
    public class BaseNavigationPage : NavigationPage
    {
        public BaseNavigationPage(Page root) : base(root)
        {
            Popped += OnPagePopped;
            PoppedToRoot += OnPoppedToRoot;
        }

        public Task PopToHome()
        {
            return PopToRootAsync();
        }

        public Task PopToFirstPageOfType(Type type, bool animated = true)
        {
            return PopToFirstPageOfType(new List<Type> { type }, animated);
        }

        /// <summary>
        /// Goes back to the page nearest the top whose type is in the list; with no such page it
        /// goes back to the root.
        /// </summary>
        public async Task PopToFirstPageOfType(List<Type> types, bool animated = true)
        {
            var stack = Navigation.NavigationStack.ToList();
            int targetIndex = stack.FindLastIndex(p => types.Contains(p.GetType()));
            if (targetIndex < 0)
            {
                await PopToRootAsync(animated);
                return;
            }

            // Pages between the target and the top are removed without animation; the top page is
            // then popped.
            for (int i = stack.Count - 2; i > targetIndex; i--)
            {
                Navigation.RemovePage(stack[i]);
                CleanupPage(stack[i]);
            }

            if (targetIndex < stack.Count - 1)
            {
                await PopAsync(animated);
            }
        }

        /// <summary>
        /// A page that is not ICleanup itself (a tabbed page, say) has its view model cleaned up.
        /// </summary>
        private static void CleanupPage(Page page)
        {
            if (page is ICleanup cleanup)
            {
                cleanup.Cleanup();
            }
            else
            {
                (page?.BindingContext as ICleanup)?.Cleanup();
            }
        }

        private void OnPagePopped(object sender, NavigationEventArgs e)
        {
            CleanupPage(e.Page);
        }

        private void OnPoppedToRoot(object sender, NavigationEventArgs e)
        {
            if (e is PoppedToRootEventArgs args)
            {
                foreach (var page in args.PoppedPages)
                {
                    CleanupPage(page);
                }
            }
        }
    }
}
