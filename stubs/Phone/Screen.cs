// Phone stand-in: the phone's screen as text. It walks the visible elements of the page on show
// and numbers each thing a user can use, so that commands can tap, type, pick and toggle it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BrineNo.Phone
{
    public partial class PhoneHost
    {
        private readonly ConditionalWeakTable<Cell, object> appearedCells = new ConditionalWeakTable<Cell, object>();
        private List<Target> targets = new List<Target>();
        private StringBuilder text = new StringBuilder();

        /// <summary>A command the screen can't do (the app's own exceptions are not these).</summary>
        private class CommandException : ArgumentException
        {
            public CommandException(string message) : base(message)
            {
            }
        }

        private class Target
        {
            public VisualElement Owner;
            public readonly Dictionary<string, Action<string>> Verbs = new Dictionary<string, Action<string>>();
        }

        private string Render()
        {
            text = new StringBuilder();
            targets = new List<Target>();
            var main = App?.MainPage;
            if (main == null)
            {
                return "(no page)";
            }
            var top = main.Navigation.ModalStack.LastOrDefault() ?? main;
            var chain = new List<Page>();
            for (var page = top; page != null; page = (page as FlyoutPage)?.Detail ?? (page as IPageContainer<Page>)?.CurrentPage)
            {
                chain.Add(page);
            }
            var leaf = chain.Last();
            Line(0, $"==== {TitleOf(leaf)} ==== [{leaf.GetType().Name}]" + (chain.Any(p => p.IsBusy) ? " (busy)" : string.Empty));
            foreach (var page in chain)
            {
                var tabs = (page as TabbedPage)?.Children.ToList() ?? (page as CarouselPage)?.Children.Cast<Page>().ToList();
                if (tabs != null)
                {
                    var current = ((IPageContainer<Page>)page).CurrentPage;
                    Line(1, "tabs: " + string.Join("  ", tabs.Select(child =>
                        Number(null, ("tap", _ => Select(page, child))) + TitleOf(child) + (child == current ? " *" : string.Empty))));
                }
            }
            var toolbar = chain.SelectMany(p => p.ToolbarItems).ToList();
            if (toolbar.Count > 0)
            {
                Line(1, "toolbar: " + string.Join("  ", toolbar.Select(item =>
                    Number(null, ("tap", _ => Activate(item))) + item.Text + Badge(item) + (item.IsEnabled ? string.Empty : " (disabled)"))));
            }
            WalkPage(leaf, 1);
            foreach (var flyout in chain.OfType<FlyoutPage>().Where(f => f.Flyout != null))
            {
                Line(0, "menu" + (flyout.IsPresented ? " (open)" : string.Empty) + ":");
                var menu = flyout.Flyout;
                while (menu is IPageContainer<Page> container && container.CurrentPage != null)
                {
                    menu = container.CurrentPage;
                }
                WalkPage(menu, 1);
            }
            lock (dialogs)
            {
                foreach (var dialog in dialogs)
                {
                    if (dialog is AlertArguments alert)
                    {
                        Line(0, "alert: " + string.Join(" / ", new[] { alert.Title, alert.Message }.Where(s => !string.IsNullOrEmpty(s))));
                        Line(1, "answer: " + string.Join("  ", new[] { alert.Accept, alert.Cancel }.Where(s => s != null).Select(s => "[" + s + "]")));
                    }
                    else if (dialog is ActionSheetArguments sheet)
                    {
                        Line(0, "action sheet: " + sheet.Title);
                        var choices = (sheet.Buttons ?? new string[0]).Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(s => s != null);
                        Line(1, "answer: " + string.Join("  ", choices.Select(s => "[" + s + "]")));
                    }
                }
            }
            return text.ToString().TrimEnd('\n');
        }

        private void Act(string verb, string number, string argument)
        {
            Render();
            if (!int.TryParse(number, out var n) || n < 1 || n > targets.Count)
            {
                throw new ArgumentException($"there is no item {number} on the screen");
            }
            if (dialogs.Count > 0)
            {
                throw new InvalidOperationException("a dialog is showing: answer it first");
            }
            var target = targets[n - 1];
            if (!target.Verbs.TryGetValue(verb, out var action))
            {
                throw new ArgumentException($"item {n} takes {string.Join(" or ", target.Verbs.Keys)}, not {verb}");
            }
            if (target.Owner != null && !target.Owner.IsEnabled)
            {
                throw new InvalidOperationException($"item {n} is disabled");
            }
            try
            {
                action(argument);
            }
            catch (Exception e) when (!(e is CommandException))
            {
                Crash(e);
            }
        }

        private void Line(int indent, string line)
        {
            foreach (var part in line.Replace("\r", string.Empty).Split('\n'))
            {
                text.Append(' ', indent * 2).Append(part.TrimEnd()).Append('\n');
            }
        }

        /// <summary>Gives the next number to a thing that can be used and keeps what each command does to it.</summary>
        private string Number(VisualElement owner, params (string verb, Action<string> action)[] verbs)
        {
            var target = new Target { Owner = owner };
            foreach (var (verb, action) in verbs)
            {
                target.Verbs[verb] = action;
            }
            targets.Add(target);
            return $"[{targets.Count}] ";
        }

        /// <summary>A badge toolbar item's icon (e.g. cart3.png: three in the basket), as the phone draws it.</summary>
        private static string Badge(ToolbarItem item) =>
            item is BrineNo.Views.Base.BadgeToolbarItem && item.IconImageSource is FileImageSource icon ? " (" + icon.File + ")" : string.Empty;

        private static string TitleOf(Page page) => string.IsNullOrWhiteSpace(page.Title) ? "(untitled)" : page.Title.Trim();

        private static void Select(Page multiPage, Page child)
        {
            if (multiPage is CarouselPage carousel)
            {
                carousel.CurrentPage = (ContentPage)child;
            }
            else
            {
                ((TabbedPage)multiPage).CurrentPage = child;
            }
        }

        private static void Activate(MenuItem item)
        {
            if (!item.IsEnabled)
            {
                throw new CommandException($"{item.Text} is disabled");
            }
            ((IMenuItemController)item).Activate();
        }

        private void WalkPage(Page page, int indent)
        {
            if (page is ContentPage content)
            {
                Walk(content.Content, indent, true);
            }
            else
            {
                WalkChildren(page, indent, true);
            }
        }

        private void WalkChildren(Element element, int indent, bool labels)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Walk(child, indent, labels);
            }
        }

        /// <summary>
        /// Shows one visible element. With labels false (inside a row or a tappable area, whose
        /// text is already on its line) only the things that can be used are shown.
        /// </summary>
        private void Walk(Element element, int indent, bool labels)
        {
            if (element == null || element is VisualElement hidden && !hidden.IsVisible)
            {
                return;
            }
            Enable(element);
            var taps = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps?.Count > 0)
            {
                var view = (View)element;
                var label = TextOf(view);
                // One tap fires every TapGestureRecognizer on the view, whatever its
                // NumberOfTapsRequired. On a device, a recognizer that needs two taps fires only
                // on a double tap.
                Line(indent, Number(view, ("tap", _ => taps.ForEach(tap => tap.SendTapped(view)))) + (label.Length > 0 ? label : ((view as Image)?.Source as FileImageSource)?.File ?? view.GetType().Name) + " (tap)");
                WalkChildren(view, indent + 1, false);
                return;
            }
            switch (element)
            {
                case Label label:
                    if (labels && TextOf(label).Length > 0)
                    {
                        Line(indent, TextOf(label));
                    }
                    return;
                case Button button:
                    Line(indent, Number(button, ("tap", _ => button.SendClicked())) + "button: " + button.Text + Disabled(button));
                    return;
                case Entry entry:
                    Line(indent, Number(entry, ("type", value => Type(entry, value))) + "entry" + Hint(entry.Placeholder) + ": " + Secret(entry.Text, entry.IsPassword) + Disabled(entry));
                    return;
                case Editor editor:
                    Line(indent, Number(editor, ("type", value => Type(editor, value))) + "editor" + Hint(editor.Placeholder) + ": " + editor.Text + Disabled(editor));
                    return;
                case Switch toggle:
                    Action<string> flip = _ => toggle.IsToggled = !toggle.IsToggled;
                    Line(indent, Number(toggle, ("toggle", flip), ("tap", flip)) + "switch: " + (toggle.IsToggled ? "on" : "off") + Disabled(toggle));
                    return;
                case Picker picker:
                    var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "(none)";
                    Line(indent, Number(picker, ("pick", choice => Pick(picker, choice))) + "picker" + Hint(picker.Title) + ": " + selected
                        + "  choices: " + string.Join(" | ", picker.Items) + Disabled(picker));
                    return;
                case DatePicker date:
                    Line(indent, Number(date, ("pick", choice => date.Date = DateTime.TryParse(choice, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day.Date : throw new CommandException($"\"{choice}\" is not a date"))) + "date: " + date.Date.ToString("yyyy-MM-dd") + Disabled(date));
                    return;
                case ActivityIndicator spinner:
                    if (spinner.IsRunning)
                    {
                        Line(indent, "(loading...)");
                    }
                    return;
                case WebView web:
                    RenderWeb(web, indent);
                    return;
                case ListView list:
                    RenderList(list, indent);
                    return;
                case TableView table:
                    foreach (var section in table.Root)
                    {
                        if (!string.IsNullOrEmpty(section.Title))
                        {
                            Line(indent, "-- " + section.Title + " --");
                        }
                        foreach (var cell in section)
                        {
                            RenderCell(null, cell, indent + 1, () => ((ITableViewController)table).Model.RowSelected(cell));
                        }
                    }
                    return;
            }
            WalkChildren(element, indent, labels);
        }

        private void RenderList(ListView list, int indent)
        {
            Walk(list.HeaderElement, indent, true);
            var items = (ITemplatedItemsList<Cell>)list.TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (var g = 0; g < items.Count; g++)
                {
                    var group = items.GetGroup(g);
                    RenderCell(null, group.HeaderContent, indent, null);
                    for (var i = 0; i < group.Count; i++)
                    {
                        var (groupIndex, index, cell) = (g, i, group[i]);
                        RenderCell(list, cell, indent + 1, () => list.NotifyRowTapped(groupIndex, index, cell));
                    }
                }
            }
            else
            {
                for (var i = 0; i < items.Count; i++)
                {
                    var (index, cell) = (i, items[i]);
                    RenderCell(list, cell, indent, () => list.NotifyRowTapped(index, cell));
                }
            }
            Walk(list.FooterElement, indent, true);
        }

        /// <summary>
        /// One row: its text on a numbered line (a header row is not numbered), then what can be
        /// used inside it. A row shown for the first time gets the list's ItemAppearing.
        /// </summary>
        private void RenderCell(ListView list, Cell cell, int indent, Action tapRow)
        {
            if (cell == null)
            {
                return;
            }
            string line;
            View view = null;
            var verbs = new List<(string, Action<string>)>();
            switch (cell)
            {
                case ViewCell viewCell:
                    view = viewCell.View;
                    if (view == null || !view.IsVisible)
                    {
                        return;
                    }
                    Enable(view);
                    line = TextOf(view);
                    var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                    if (taps.Count > 0)
                    {
                        tapRow = () => taps.ForEach(tap => tap.SendTapped(view));
                    }
                    break;
                case SwitchCell switchCell:
                    line = switchCell.Text + ": " + (switchCell.On ? "on" : "off");
                    verbs.Add(("toggle", _ => switchCell.On = !switchCell.On));
                    break;
                case EntryCell entryCell:
                    line = entryCell.Label + ": " + entryCell.Text;
                    verbs.Add(("type", value =>
                    {
                        entryCell.Text = value;
                        entryCell.SendCompleted();
                    }));
                    break;
                case TextCell textCell:
                    line = string.Join(" | ", new[] { textCell.Text, textCell.Detail }.Where(s => !string.IsNullOrEmpty(s)));
                    break;
                default:
                    line = cell.GetType().Name;
                    break;
            }
            if (view != null && line.Length == 0 && list == null)
            {
                WalkChildren(view, indent, true);
                return;
            }
            if (tapRow == null)
            {
                if (line.Length > 0)
                {
                    Line(indent, "-- " + line + " --");
                }
                return;
            }
            if (cell.IsEnabled)
            {
                var tap = tapRow;
                verbs.Add(("tap", _ => tap()));
            }
            if (list != null && list.IsPullToRefreshEnabled)
            {
                // Dragging the list down from this row: pull to refresh.
                verbs.Add(("pull", _ => ((IListViewController)list).SendRefreshing()));
            }
            Line(indent, Number(list, verbs.ToArray()) + (line.Length > 0 ? line : "(row)"));
            if (view != null)
            {
                WalkChildren(view, indent + 1, false);
            }
            // On a device, ItemAppearing fires only for rows scrolled into view, and again each
            // time a row comes back into view. Here every row of the list counts as shown once it
            // is rendered, however long the list is. The weak table keeps each cell from getting
            // the event more than once.
            if (list != null && !appearedCells.TryGetValue(cell, out _))
            {
                appearedCells.Add(cell, null);
                Post(() => list.SendCellAppearing(cell));
            }
        }

        /// <summary>The text a user reads on an element: its visible labels, joined.</summary>
        private static string TextOf(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return string.Empty;
            }
            if (element is Label label)
            {
                var value = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text ?? string.Empty;
                value = label.TextTransform == TextTransform.Uppercase ? value.ToUpperInvariant()
                    : label.TextTransform == TextTransform.Lowercase ? value.ToLowerInvariant() : value;
                return value.Trim();
            }
            return string.Join(" | ", ((IElementController)element).LogicalChildren.Select(TextOf).Where(s => s.Length > 0));
        }

        private static string Hint(string placeholder) => string.IsNullOrEmpty(placeholder) ? string.Empty : $" ({placeholder})";

        private static string Disabled(VisualElement element) => element.IsEnabled ? string.Empty : " (disabled)";

        private static string Secret(string value, bool secret) => secret ? new string('*', value?.Length ?? 0) : value;

        /// <summary>Typing into a field as a phone does: focus, text, the keyboard's Done, focus leaves.</summary>
        private static void Type(InputView input, string value)
        {
            if (input.IsReadOnly)
            {
                throw new CommandException("the field is read-only");
            }
            var controller = (IElementController)input;
            controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            // A device keyboard changes Text one character at a time and raises TextChanged for
            // each. Here the whole value arrives in one assignment, so TextChanged fires once,
            // going from the old text straight to the full new text.
            input.Text = value;
            (input as Entry)?.SendCompleted();
            (input as Editor)?.SendCompleted();
            controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        }

        private static void Pick(Picker picker, string choice)
        {
            var items = picker.Items.ToList();
            var index = items.FindIndex(s => string.Equals(s, choice, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                index = items.FindIndex(s => s != null && s.IndexOf(choice, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (index < 0)
            {
                throw new CommandException($"the picker has no \"{choice}\" (choices: {string.Join(" | ", items)})");
            }
            picker.SelectedIndex = index;
        }
    }
}
