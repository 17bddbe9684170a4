/*
 * Builds in code the row view for a list of trip requirements: each row is a horizontal stack
 * holding a switch and a word-wrapped label, both bound to the row item. Flipping the switch
 * raises the page view model's CheckboxToggled command with the row item as its parameter. The
 * switch is enabled only while the item's CanEdit and the view model's ControlsEnabled both match
 * "True". The nested loader class builds a fresh template and creates content from it on each
 * call.
 */
using System.Linq;
using BrineNo.Behaviors;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    public partial class TripDetailsPage : BaseContentPage
    {
        /// <summary>
        /// Loader of the trip requirement (checkbox) row template, called by InitializeComponent's
        /// DataTemplate for each row.
        /// </summary>
        class CheckBoxDataTemplate
        {
            internal object[] parentValues;
            internal TripDetailsPage root;

            /// <summary>
            /// Each call builds a new DataTemplate through CreateCheckBoxTemplate and returns its
            /// content, so rows share no view instances.
            /// </summary>
            internal object LoadDataTemplate() => root.CreateCheckBoxTemplate().CreateContent();
        }

        /// <summary>
        /// Builds the trip requirement row template in code.
        /// </summary>
        private DataTemplate CreateCheckBoxTemplate()
        {
            return new DataTemplate(() =>
            {
                var selectableStack = new StackLayout { Spacing = 10, Orientation = StackOrientation.Horizontal };

                var checkBoxSwitch = new Switch
                {
                    VerticalOptions = LayoutOptions.Start,
                };
                checkBoxSwitch.SetBinding(Utility.AutomationIdBinding.AutomationIdProperty, new Binding("Name"));
                checkBoxSwitch.SetValue(AutomationProperties.IsInAccessibleTreeProperty, true);

                // shouldn't enable the checkbox from here - only update this value
                checkBoxSwitch.IsEnabled = false;
                // The row item's Toggled value drives the switch state.
                checkBoxSwitch.SetBinding(Switch.IsToggledProperty, new Binding("Toggled"));

                // Bindings that use this element as their source read the page's view model
                // instead of the row item.
                var detailsPage = FindByName("DetailsPage");

                var eventToCommandBehavior = new EventToCommandBehavior();
                eventToCommandBehavior.SetBinding(EventToCommandBehavior.CommandProperty, new Binding("BindingContext.CheckboxToggled", source: detailsPage));
                // The "." path passes the whole row item as the command parameter.
                eventToCommandBehavior.SetBinding(EventToCommandBehavior.CommandParameterProperty, new Binding("."));
                eventToCommandBehavior.SetValue(EventToCommandBehavior.EventNameProperty, "Toggled");
                checkBoxSwitch.Behaviors.Add(eventToCommandBehavior);

                // The setter applies only while both conditions match; once either stops matching,
                // IsEnabled falls back to the false set above.
                var enableTrigger = new MultiTrigger(typeof(Switch));
                enableTrigger.Conditions.Add(new BindingCondition
                {
                    Binding = new Binding("CanEdit"),
                    Value = "True"
                });
                enableTrigger.Conditions.Add(new BindingCondition
                {
                    Binding = new Binding("BindingContext.ControlsEnabled", source: detailsPage),
                    Value = "True"
                });
                enableTrigger.Setters.Add(new Setter { Property = IsEnabledProperty, Value = true });
                checkBoxSwitch.Triggers.Add(enableTrigger);

                selectableStack.Children.Add(checkBoxSwitch);

                object baseLabelStyle;
                // The page resources are searched first, then the application resources; if
                // neither has the key, the label's Style is null.
                if (!Resources.TryGetValue("BaseLabelStyle", out baseLabelStyle) && Application.Current != null)
                    Application.Current.Resources.TryGetValue("BaseLabelStyle", out baseLabelStyle);

                var textLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    LineBreakMode = LineBreakMode.WordWrap,
                    Style = baseLabelStyle as Style
                };
                textLabel.SetBinding(Label.TextProperty, "Name");
                textLabel.SetValue(AutomationProperties.IsInAccessibleTreeProperty, true);
                textLabel.VerticalTextAlignment = TextAlignment.Start;

                selectableStack.Children.Add(textLabel);

                // The stack is wrapped in a ViewCell so the template yields a list cell.
                return new ViewCell() { View = selectableStack };
            });
        }
        
    }
}
