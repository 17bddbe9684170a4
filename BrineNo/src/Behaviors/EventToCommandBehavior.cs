/*
 * Connects a view event to an ICommand without code-behind. When the behavior is attached, it uses
 * reflection to look up the event named by EventName on the view's runtime type. It binds the
 * private OnEvent method to that event's handler type and subscribes it. Detaching removes the
 * same delegate and clears both stored fields. OnEvent runs the current Command only when it
 * exists and accepts CommandParameter, so a command that is bound late or that becomes disabled is
 * respected at each raise.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrineNo.Behaviors
{
    /// <summary>
    /// Runs Command with CommandParameter whenever the attached view raises the event named by
    /// EventName (e.g. "Toggled" on a Switch). EventName must be set before the behavior is
    /// attached.
    /// </summary>
    public class EventToCommandBehavior : BindableBehavior<View>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create("EventName", typeof(string), typeof(EventToCommandBehavior), null);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create("Command", typeof(ICommand), typeof(EventToCommandBehavior), null);

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create("CommandParameter", typeof(object), typeof(EventToCommandBehavior), null);

        /// <summary>
        /// Both fields are set together in OnAttachedTo and cleared together in OnDetachingFrom,
        /// and they are valid only while the behavior is attached.
        /// </summary>
        EventInfo eventInfo;
        /// <summary>
        /// This holds the exact delegate passed to AddEventHandler, so that OnDetachingFrom can
        /// unsubscribe it.
        /// </summary>
        Delegate eventHandler;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);

            // The lookup uses the attached view's runtime type, so events declared on a subclass
            // of View (such as Switch.Toggled) are found.
            eventInfo = bindable.GetType().GetRuntimeEvent(EventName);
            // GetDeclaredMethod also returns non-public methods, which is how it finds the private
            // OnEvent.
            var handlerMethod = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent));
            // OnEvent takes (object, object), so it can be bound to any handler type whose
            // parameters are reference types, such as EventHandler<ToggledEventArgs>.
            eventHandler = handlerMethod.CreateDelegate(eventInfo.EventHandlerType, this);
            eventInfo.AddEventHandler(bindable, eventHandler);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            // Unsubscribing drops the view's reference to this behavior through the delegate.
            eventInfo.RemoveEventHandler(bindable, eventHandler);
            eventInfo = null;
            eventHandler = null;

            base.OnDetachingFrom(bindable);
        }

        void OnEvent(object sender, object eventArgs)
        {
            // CanExecute and Execute receive the same CommandParameter value, which is read at the
            // moment the event is raised. When Command is null, the event is ignored.
            if (Command != null && Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
        }
    }
}
