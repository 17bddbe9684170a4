/*
 * Builds, in code, the list cell for one week row of the payments calendar. The grid's top row
 * holds a copy/paste control in the first column and seven day-number labels, and a week view
 * fills the bottom row. Unsourced bindings resolve against the cell's week item, while PageBinding
 * paths reach the page's view model through BindingContext. Both are combined in triggers, so the
 * cell reacts to week-level flags and to page-wide copy, ordering and batch state.
 */
using BrineNo.Utility;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    public partial class PurseCalendarPage : Base.BaseContentPage
    {
        /// <summary>
        /// Looks in the page's own resources first and falls back to the application-wide
        /// dictionary, so a page-level entry overrides an app-level one with the same key.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Binds with this page as the source, so a path such as "BindingContext.OrderingEnabled"
        /// reads the page's view model instead of the cell's week item.
        /// </summary>
        private Binding PageBinding(string path, IValueConverter converter = null)
        {
            return new Binding(path, converter: converter, source: this);
        }

        private ViewCell LoadWeekTemplate()
        {
            var nullConverter = (IValueConverter)FindResource("NullConverter");

            var grid = new Grid
            {
                Padding = new Thickness(8),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            // Eight equal columns: column 0 for the copy/paste control and columns 1 to 7 for the
            // days.
            for (int column = 0; column < 8; column++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var busyIndicator = new ActivityIndicator
            {
                IsVisible = false,
                Style = (Style)FindResource("BaseActivityIndicatorStyle")
            };
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, PageBinding("BindingContext.ProcessingBatchRequest"));
            // The spinner appears only while a batch request runs, ordering is enabled, and this
            // week can be pasted into.
            busyIndicator.Triggers.Add(new MultiTrigger(typeof(ActivityIndicator))
            {
                Conditions =
                {
                    new BindingCondition { Binding = PageBinding("BindingContext.ProcessingBatchRequest"), Value = "True" },
                    new BindingCondition { Binding = new Binding("CanPasteWeek"), Value = "True" },
                    new BindingCondition { Binding = PageBinding("BindingContext.OrderingEnabled"), Value = "True" }
                },
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = true } }
            });
            grid.Children.Add(busyIndicator);

            var copyPasteImage = new Image
            {
                Margin = new Thickness(5),
                IsVisible = false,
                Source = ImageSource.FromFile("Copy.png")
            };
            Grid.SetRow(copyPasteImage, 0);
            Grid.SetColumn(copyPasteImage, 0);
            // Swaps the default copy icon for the paste icon once the converted CopiedWeek value
            // compares equal to True.
            copyPasteImage.Triggers.Add(new DataTrigger(typeof(Image))
            {
                Binding = PageBinding("BindingContext.CopiedWeek", nullConverter),
                Value = "True",
                Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("Paste.png") } }
            });
            // Together with the next trigger, the image shows copy when nothing is copied and this
            // week allows copying, or paste when a week is copied and this week allows pasting.
            // Both cases also need ordering to be enabled.
            copyPasteImage.Triggers.Add(new MultiTrigger(typeof(Image))
            {
                Conditions =
                {
                    new BindingCondition { Binding = PageBinding("BindingContext.CopiedWeek", nullConverter), Value = "False" },
                    new BindingCondition { Binding = new Binding("CanCopyWeek"), Value = "True" },
                    new BindingCondition { Binding = PageBinding("BindingContext.OrderingEnabled"), Value = "True" }
                },
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = true } }
            });
            copyPasteImage.Triggers.Add(new MultiTrigger(typeof(Image))
            {
                Conditions =
                {
                    new BindingCondition { Binding = PageBinding("BindingContext.CopiedWeek", nullConverter), Value = "True" },
                    new BindingCondition { Binding = new Binding("CanPasteWeek"), Value = "True" },
                    new BindingCondition { Binding = PageBinding("BindingContext.OrderingEnabled"), Value = "True" }
                },
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = true } }
            });
            // Hides the image during a batch request. The busy indicator shares this cell, so it
            // can take the image's place.
            copyPasteImage.Triggers.Add(new DataTrigger(typeof(Image))
            {
                Binding = PageBinding("BindingContext.ProcessingBatchRequest"),
                Value = "True",
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
            });
            var copyPasteTap = new TapGestureRecognizer();
            copyPasteTap.SetBinding(TapGestureRecognizer.CommandProperty, PageBinding("BindingContext.CopyPasteWeekCommand"));
            // The "." binding passes the week item itself, so the page command knows which week
            // was tapped.
            copyPasteTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            copyPasteImage.GestureRecognizers.Add(copyPasteTap);
            grid.Children.Add(copyPasteImage);

            for (int day = 0; day < 7; day++)
            {
                // For day 3 this gives the path "DaysOfTheMonth[3]" and places the label in column
                // 4.
                string dayPath = $"DaysOfTheMonth[{day}]";
                var dayLabel = new Label
                {
                    Margin = new Thickness(0, 20, 0, 0),
                    HorizontalTextAlignment = TextAlignment.Center
                };
                Grid.SetRow(dayLabel, 0);
                Grid.SetColumn(dayLabel, day + 1);
                // The label text is bound only while the converted day value equals True.
                // Otherwise the label keeps no text.
                dayLabel.Triggers.Add(new DataTrigger(typeof(Label))
                {
                    Binding = new Binding(dayPath, converter: nullConverter),
                    Value = "True",
                    Setters = { new Setter { Property = Label.TextProperty, Value = new Binding(dayPath) } }
                });
                grid.Children.Add(dayLabel);
            }

            // Fills the lower row across all eight columns. It gets the same week item as its
            // context and a reference back to this page.
            var weekView = new PurseCalendarWeekView();
            Grid.SetRow(weekView, 1);
            Grid.SetColumn(weekView, 0);
            Grid.SetColumnSpan(weekView, 8);
            weekView.SetBinding(BindableObject.BindingContextProperty, new Binding("."));
            weekView.ParentPage = this;
            weekView.ReadOnly = false;
            grid.Children.Add(weekView);

            return new ViewCell { View = grid };
        }
    }
}
