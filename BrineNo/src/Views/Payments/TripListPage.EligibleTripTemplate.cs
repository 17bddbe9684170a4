/*
 * Builds, entirely in code, the list cell that shows one eligible trip on the trip list page.
 * CreateEligibleItemTemplate wraps LoadEligibleTripTemplate in a DataTemplate, so the loader runs
 * for each cell the list creates, and each control binds by property name to that cell's trip.
 * Visibility, text and icons change through bindings, converters and triggers, so the cell follows
 * changes in the bound trip without any event handling here. Styles, colours and converters come
 * from FindResource, which checks the page's own resources before the application's, and all
 * visible and automation strings come from Translate.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.Models;
using BrineNo.Views.Base;
using System.Diagnostics;
using BrineNo.Utility;

namespace BrineNo.Views.Payments
{
    public partial class TripListPage : BaseContentPage
    {
        #region Templates
        /// <summary>
        /// Passing the loader method rather than a prebuilt cell gives each list row its own
        /// control tree, and the template itself holds no per-row state.
        /// </summary>
        private DataTemplate CreateEligibleItemTemplate()
        {
            return new DataTemplate(LoadEligibleTripTemplate);
        }

        private ViewCell LoadEligibleTripTemplate()
        {
            // The auto-width left column holds the trip details, and the star column takes the
            // remaining width for the cost. Rows 0 and 2 get one star each and rows 3 and 4 get
            // one and a half each. With 100 units of star height that is 20, 20, 30 and 30. Row 1
            // is auto-sized to the availability label.
            var grid = new Grid
            {
                Margin = new Thickness(10, 10, 10, 0),
                AutomationId = Translate("TripListPageEligibleItem", "Automation"),
                RowSpacing = 1.5,
                Style = (Style)FindResource("PaddedBackgroundLayout"),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) }
                }
            };

            // Trip name
            var tripNameLabel = new Label
            {
                AutomationId = "TripName",
                LineBreakMode = LineBreakMode.WordWrap,
                Style = (Style)FindResource("BaseLabelStyle"),
                VerticalTextAlignment = TextAlignment.Center
            };
            // The name spans both columns, so a long name wraps across the full cell width instead
            // of crowding the cost column.
            Grid.SetRow(tripNameLabel, 0);
            Grid.SetColumn(tripNameLabel, 0);
            Grid.SetColumnSpan(tripNameLabel, 2);
            tripNameLabel.SetBinding(Label.TextProperty, "Name");
            grid.Children.Add(tripNameLabel);

            // Availability
            var availabilityLabel = new Label
            {
                AutomationId = "TripAvailability",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                IsVisible = false,
                LineBreakMode = LineBreakMode.WordWrap,
                Style = (Style)FindResource("BaseLabelStyle"),
                TextColor = (Color)FindResource("BrinenoRed"),
                VerticalTextAlignment = TextAlignment.Center
            };
            // Hidden at construction, so it appears only when one of the two triggers below
            // matches.
            Grid.SetRow(availabilityLabel, 1);
            Grid.SetColumn(availabilityLabel, 0);
            Grid.SetColumnSpan(availabilityLabel, 2);
            // The second trigger also requires Unavailable to be False. An unavailable trip that
            // is also marked LimitedAvailability therefore shows only the unavailable text, and
            // the two setters never compete.
            availabilityLabel.Triggers.Add(new MultiTrigger(typeof(Label))
            {
                Conditions =
                {
                    new BindingCondition { Binding = new Binding("Unavailable"), Value = "True" }
                },
                Setters =
                {
                    new Setter { Property = VisualElement.IsVisibleProperty, Value = true },
                    new Setter { Property = Label.TextProperty, Value = Translate("TripListPageUnavailable") }
                }
            });
            availabilityLabel.Triggers.Add(new MultiTrigger(typeof(Label))
            {
                Conditions =
                {
                    new BindingCondition { Binding = new Binding("Unavailable"), Value = "False" },
                    new BindingCondition { Binding = new Binding("LimitedAvailability"), Value = "True" }
                },
                Setters =
                {
                    new Setter { Property = VisualElement.IsVisibleProperty, Value = true },
                    new Setter { Property = Label.TextProperty, Value = Translate("TripListPageLimitedAvailability") }
                }
            });
            grid.Children.Add(availabilityLabel);

            // Single date
            var dateConverter = (IValueConverter)FindResource("DateTimeToStringConverter");

            // The single date label and the date range layout both sit in row 2, column 0. This
            // label binds IsVisible to DatesMatch, and the range binds the same flag through
            // NegateBooleanConverter, so the two take turns in that cell.
            var singleDateLabel = new Label
            {
                Style = (Style)FindResource("TextLabelStyle")
            };
            Grid.SetRow(singleDateLabel, 2);
            Grid.SetColumn(singleDateLabel, 0);
            // Exposes the date to the accessibility tree so assistive tools can read it.
            AutomationProperties.SetIsInAccessibleTree(singleDateLabel, true);
            singleDateLabel.SetBinding(VisualElement.IsVisibleProperty, "DatesMatch");
            // The shared date converter receives "dd/MM/yyyy" as its parameter. Only StartDate is
            // shown here because this label is visible only when the dates match.
            singleDateLabel.SetBinding(Label.TextProperty, new Binding("StartDate", converter: dateConverter, converterParameter: "dd/MM/yyyy"));
            grid.Children.Add(singleDateLabel);

            // Date range
            var dateRangeLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            Grid.SetRow(dateRangeLayout, 2);
            Grid.SetColumn(dateRangeLayout, 0);
            dateRangeLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("DatesMatch", converter: (IValueConverter)FindResource("NegateBooleanConverter")));

            var startDateLabel = new Label
            {
                Style = (Style)FindResource("TextLabelStyle")
            };
            // The automation id is derived from the data. The converted start date is inserted
            // into the translated automation format string, so each row's id carries its own date.
            startDateLabel.SetBinding(AutomationIdBinding.AutomationIdProperty, new Binding("StartDate", converter: dateConverter, converterParameter: "dd/MM/yyyy", stringFormat: Translate("TripListPageStartDate", "Automation")));
            startDateLabel.SetBinding(Label.TextProperty, new Binding("StartDate", converter: dateConverter, converterParameter: "dd/MM/yyyy"));
            dateRangeLayout.Children.Add(startDateLabel);

            // Fixed translated separator placed between the start and end dates.
            var toLabel = new Label
            {
                Style = (Style)FindResource("TextLabelStyle"),
                Text = Translate("MiscTo")
            };
            dateRangeLayout.Children.Add(toLabel);

            var endDateLabel = new Label
            {
                Style = (Style)FindResource("TextLabelStyle")
            };
            // Same pattern as the start date, using EndDate and its own automation format string.
            endDateLabel.SetBinding(AutomationIdBinding.AutomationIdProperty, new Binding("EndDate", converter: dateConverter, converterParameter: "dd/MM/yyyy", stringFormat: Translate("TripListPageEndDate", "Automation")));
            endDateLabel.SetBinding(Label.TextProperty, new Binding("EndDate", converter: dateConverter, converterParameter: "dd/MM/yyyy"));
            dateRangeLayout.Children.Add(endDateLabel);
            grid.Children.Add(dateRangeLayout);

            // Place allocation
            var placeLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            // Nothing in this row is bound. Every eligible trip therefore shows the same
            // not-allocated image and text.
            Grid.SetRow(placeLayout, 3);
            Grid.SetColumn(placeLayout, 0);
            placeLayout.Children.Add(new Image
            {
                Source = ImageSource.FromFile("NotSecured.png"),
                Style = (Style)FindResource("ValidationImageStyle")
            });
            placeLayout.Children.Add(new Label
            {
                AutomationId = Translate("TripListPagePlaceNotAllocated", "Automation"),
                Style = (Style)FindResource("TextLabelStyle"),
                Text = Translate("TripListPageNotAllocated")
            });
            grid.Children.Add(placeLayout);

            // Form status
            var formLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            Grid.SetRow(formLayout, 4);
            Grid.SetColumn(formLayout, 0);
            // Visibility follows FormId passed through NullConverter. The consent layout below
            // shares this cell and tests the same converted value against False.
            formLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("FormId", converter: (IValueConverter)FindResource("NullConverter")));

            // RequiredRed is also the starting source, so the image shows it when none of the
            // triggers below match.
            var formImage = new Image
            {
                Source = ImageSource.FromFile("RequiredRed.png"),
                Style = (Style)FindResource("ValidationImageStyle")
            };
            // Three triggers pick the icon: an unsubmitted or expired form keeps RequiredRed, and
            // a submitted form shows ValidationPass.
            formImage.Triggers.Add(new DataTrigger(typeof(Image))
            {
                Binding = new Binding("FormSubmitted"),
                Value = "false",
                Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("RequiredRed.png") } }
            });
            formImage.Triggers.Add(new DataTrigger(typeof(Image))
            {
                Binding = new Binding("FormExpired"),
                Value = "true",
                Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("RequiredRed.png") } }
            });
            formImage.Triggers.Add(new DataTrigger(typeof(Image))
            {
                Binding = new Binding("FormSubmitted"),
                Value = "true",
                Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("ValidationPass.png") } }
            });
            formLayout.Children.Add(formImage);

            // No text or automation id is set here. Both come only from the triggers below, so the
            // label stays empty when none of them match.
            var formLabel = new Label
            {
                Style = (Style)FindResource("TextLabelStyle")
            };
            // Each trigger sets both the visible text and the automation id from the same
            // translation key, keeping the two in step for each form state.
            formLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("FormSubmitted"),
                Value = "false",
                Setters =
                {
                    new Setter { Property = Label.TextProperty, Value = Translate("TripListPageFormRequired") },
                    new Setter { Property = Element.AutomationIdProperty, Value = Translate("TripListPageFormRequired", "Automation") }
                }
            });
            formLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("FormExpired"),
                Value = "true",
                Setters =
                {
                    new Setter { Property = Label.TextProperty, Value = Translate("TripListPageFormExpired") },
                    new Setter { Property = Element.AutomationIdProperty, Value = Translate("TripListPageFormExpired", "Automation") }
                }
            });
            formLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("FormSubmitted"),
                Value = "true",
                Setters =
                {
                    new Setter { Property = Label.TextProperty, Value = Translate("TripListPageFormSubmitted") },
                    new Setter { Property = Element.AutomationIdProperty, Value = Translate("TripListPageFormSubmitted", "Automation") }
                }
            });
            formLayout.Children.Add(formLabel);
            grid.Children.Add(formLayout);

            // Consent status
            var consentLayout = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Horizontal
            };
            // Shares row 4, column 0 with the form status layout, and starts hidden.
            Grid.SetRow(consentLayout, 4);
            Grid.SetColumn(consentLayout, 0);
            // Both conditions must hold: the converted FormId must match False, and
            // ConsentRequired must be True.
            consentLayout.Triggers.Add(new MultiTrigger(typeof(StackLayout))
            {
                Conditions =
                {
                    new BindingCondition { Binding = new Binding("FormId", converter: (IValueConverter)FindResource("NullConverter")), Value = "False" },
                    new BindingCondition { Binding = new Binding("ConsentRequired"), Value = "True" }
                },
                Setters =
                {
                    new Setter { Property = VisualElement.IsVisibleProperty, Value = true }
                }
            });
            // The image and text are fixed. Only the layout's visibility depends on the trip.
            consentLayout.Children.Add(new Image
            {
                Source = ImageSource.FromFile("RequiredGrey.png"),
                Style = (Style)FindResource("ValidationImageStyle")
            });
            consentLayout.Children.Add(new Label
            {
                AutomationId = Translate("TripListPageConsentRequired", "Automation"),
                Style = (Style)FindResource("TextLabelStyle"),
                Text = Translate("TripListPageConsentRequired")
            });
            grid.Children.Add(consentLayout);

            // Cost heading
            var costHeadingLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.End,
                Style = (Style)FindResource("HeadingLabelStyle"),
                VerticalTextAlignment = TextAlignment.End
            };
            // Bottom and end alignment places the heading at the lower right of row 2, directly
            // above the amount that starts in row 3 of the same column.
            Grid.SetRow(costHeadingLabel, 2);
            Grid.SetColumn(costHeadingLabel, 1);
            // For a zero-priced trip the heading switches to FreeLabelStyle at medium size, and
            // these triggers give it no text. For a priced trip it keeps its base style and shows
            // the translated cost heading.
            costHeadingLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("ZeroPriced"),
                Value = "true",
                Setters =
                {
                    new Setter { Property = VisualElement.StyleProperty, Value = FindResource("FreeLabelStyle") },
                    new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) }
                }
            });
            costHeadingLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("ZeroPriced"),
                Value = "false",
                Setters =
                {
                    new Setter { Property = Label.TextProperty, Value = Translate("TripListPageCost") }
                }
            });
            grid.Children.Add(costHeadingLabel);

            // Cost amount
            var costLabel = new Label
            {
                Style = (Style)FindResource("CurrencyLabelStyle"),
                VerticalTextAlignment = TextAlignment.Start
            };
            // Spans rows 3 and 4 in the cost column and is top-aligned, so the amount sits just
            // under the heading.
            Grid.SetRow(costLabel, 3);
            Grid.SetRowSpan(costLabel, 2);
            Grid.SetColumn(costLabel, 1);
            AutomationProperties.SetIsInAccessibleTree(costLabel, true);
            // Hidden for zero-priced trips through the negated flag, so only the heading's free
            // styling shows for them.
            costLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ZeroPriced", converter: (IValueConverter)FindResource("NegateBooleanConverter")));
            // TargetBalance is shown only after formatting by the CurrencyConverter resource.
            costLabel.SetBinding(Label.TextProperty, new Binding("TargetBalance", converter: (IValueConverter)FindResource("CurrencyConverter")));
            grid.Children.Add(costLabel);

            // Wraps the grid in a ViewCell, the type the template's loader returns to the list for
            // each row.
            return new ViewCell { View = grid };
        }

        /// <summary>
        /// Looks up a resource by key and returns it untyped. Callers cast the result, so a
        /// resource of the wrong type fails at the cast.
        /// </summary>
        private object FindResource(string key)
        {
            // The page's own dictionary wins when it is present and holds the key, so page-level
            // resources override application-wide ones.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;

            // Falls back to the application dictionary through its indexer with no lookup guard,
            // so a key missing from both dictionaries fails here rather than returning null.
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Static, so it needs no page state. With no resource the extension keeps its default
        /// Resource, and "Automation" selects where automation id strings are read from.
        /// </summary>
        private static string Translate(string text, string resource = null)
        {
            var extension = new TranslateExtension { Text = text };
            if (resource != null)
                extension.Resource = resource;

            // Runs the markup extension directly, with no service provider, and casts its result
            // to string for use as plain text or setter values.
            return (string)extension.ProvideValue(null);
        }
        #endregion
    }
}
