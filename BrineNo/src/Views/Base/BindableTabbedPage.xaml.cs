/*
 * A TabbedPage whose tabs come from a bindable Children property, so a view model can bind a
 * collection of pages. Setting the property clears the current tabs and adds each page of the new
 * value in order. If that value raises collection-change notifications, later adds, removes and
 * resets are copied onto the tabs as well. The constructor sets the tab bar colours from an
 * application resource.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BindableTabbedPage : TabbedPage
    {
        /// <summary>
        /// Bindings are two-way by default, and the property-changed callback is the only place
        /// that copies items into the tabs.
        /// </summary>
        public static readonly BindableProperty ChildrenProperty =
            BindableProperty.Create("Children", typeof(IEnumerable<Page>), typeof(BindableTabbedPage),
                                    defaultBindingMode: BindingMode.TwoWay,
                                    propertyChanged: (bindable, oldValue, newValue) =>
                                    {
                                        // The cast to TabbedPage makes Children below the base
                                        // list of tabs rather than the hiding property declared in
                                        // this class.
                                        var ctrl = (TabbedPage)bindable;

                                        if (newValue is INotifyCollectionChanged ncc)
                                        {
                                            // For a Replace both lists are set, so when page B
                                            // replaces page A, B is added first and then A is
                                            // removed.
                                            ncc.CollectionChanged += (sender, args) =>
                                            {
                                                if (args.NewItems != null)
                                                {
                                                    foreach (var item in args.NewItems)
                                                    {
                                                        // Every item must be a Page, or this cast throws an
                                                        // InvalidCastException.
                                                        ctrl.Children.Add((Page)item);
                                                    }
                                                }
                                                if (args.OldItems != null)
                                                {
                                                    foreach (var item in args.OldItems)
                                                    {
                                                        ctrl.Children.Remove((Page)item);
                                                    }
                                                }
                                                // Clear raises a reset, which names no old items.
                                                if (args.Action == NotifyCollectionChangedAction.Reset)
                                                {
                                                    ctrl.Children.Clear();
                                                }
                                            };
                                        }
                                        // A null value skips this block and leaves the current
                                        // tabs as they are.
                                        if (newValue != null)
                                        {
                                            ctrl.Children.Clear();
                                            foreach (var item in (IEnumerable)newValue)
                                            {
                                                ctrl.Children.Add((Page)item);
                                            }
                                        }
                                    });


        public BindableTabbedPage()
        {
            InitializeComponent();
            // The application resources must hold a Color under "BrinenoDarkBlue": a missing key
            // throws KeyNotFoundException, and another type fails the cast.
            BarBackgroundColor = (Color)Application.Current.Resources["BrinenoDarkBlue"];
            BarTextColor = Color.White;
        }

        /// <summary>
        /// Reads return the base tab list, while writes go through SetValue so that bindings and
        /// the callback above run.
        /// </summary>
        public new IEnumerable<Page> Children
        {
            get => base.Children;
            set => SetValue(ChildrenProperty, value);
        }
    }
}
