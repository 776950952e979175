// Stand-in for the phone's screen: what it shows, as text, one line per visible element, top to bottom.
//   page: TYPE "TITLE"         the page shown: the top modal page, else the window's page (for a Shell, its current page)
//   popup: TYPE                an open popup (shown as a modal page) instead of a page line
//   alert: TITLE | sheet: TITLE | prompt: TITLE
//                              a pending dialog, shown alone (above the page): its message as "label: ", its buttons as "button: "
//   label: TEXT                a label ("tap TEXT" works when it, or a parent, has a TapGestureRecognizer or is a selectable item)
//   button: TEXT               a button (an image button: its description or image file); "button: TEXT (disabled)" when it can't be tapped
//   entry N [PLACEHOLDER]: TEXT, editor N [..]: TEXT, search N [..]: TEXT
//                              text fields, numbered together for "type N TEXT" ([..] only when there is a placeholder)
//   picker N [TITLE]: CHOICE   numbered for "pick N CHOICE"
//   check N: [x] | [ ]         a check box or switch; "check N: (x) TEXT" | "( ) TEXT" a radio button; numbered for "check N"
//   tab: TITLE                 the sections of the shell's current item, when it has more than one ("tab: TITLE *" = current)
//   --- flyout                 a Shell's flyout follows: its header's lines, then "flyout: TITLE" per item ("*" = current)
// A Shell's title view (Shell.TitleView) comes right after the page line. Each item of a CollectionView or CarouselView
// (a carousel shows its current item only) is drawn from its template, its lines indented two more spaces, the first
// of them marked "- "; a group header's first line is marked "# ". An empty collection shows its EmptyView.
// "tap N TEXT" taps the Nth element showing TEXT; "swipe left|right" moves a CarouselView; "swipe down" pulls a RefreshView.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Maui.Views;

namespace LarderApp.Host;

sealed class ScreenWriter(Phone phone)
{
    static readonly ConditionalWeakTable<ItemsView, ConditionalWeakTable<object, View>> s_items = new();
    static readonly MethodInfo s_sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    readonly StringBuilder _text = new();
    string _indent = "";
    string? _mark;
    int _fields, _pickers, _checks;

    public List<Phone.Target> Targets { get; } = [];

    public string Dialog(Phone.Dialog dialog)
    {
        Line($"{dialog.Kind}: {dialog.Title}");
        if (!string.IsNullOrEmpty(dialog.Message)) Line($"label: {dialog.Message}");
        if (dialog.Kind == "prompt") Field("entry", null, dialog.Text, v => dialog.Text = v);
        foreach (var button in dialog.Buttons.Where(b => b is not null)) Tap($"button: {button}", button!, () => dialog.Close(button));
        return _text.ToString();
    }

    public string Window(Window window)
    {
        var root = window.Page!;
        var page = root.Navigation.ModalStack.LastOrDefault() ?? root;
        phone.Attach(page);
        if (page is Shell shell) Shell(shell);
        else Page(page);
        return _text.ToString();
    }

    void Shell(Shell shell)
    {
        var item = shell.CurrentItem;
        var page = shell.CurrentPage;
        if (page is not null)
        {
            Line($"page: {Name(page)}");
            Element[] chain = [page, item?.CurrentItem?.CurrentItem!, item?.CurrentItem!, item!, shell];
            View(chain.Where(e => e is not null).Select(e => Microsoft.Maui.Controls.Shell.GetTitleView(e)).FirstOrDefault(v => v is not null));
            Body(page);
        }
        if (item?.Items.Count > 1)
        {
            foreach (var section in item.Items)
                Tap($"tab: {section.Title}{(section == item.CurrentItem ? " *" : "")}", section.Title, () => item.CurrentItem = section);
        }
        Line("--- flyout");
        var flyout = (IShellController)shell;
        View(flyout.FlyoutHeader);
        foreach (var entry in flyout.GenerateFlyoutGrouping().SelectMany(group => group))
        {
            var title = entry is MenuItem menuItem ? menuItem.Text : ((BaseShellItem)entry).Title;
            var current = entry == item || entry == item?.CurrentItem || entry == item?.CurrentItem?.CurrentItem;
            Tap($"flyout: {title}{(current ? " *" : "")}", title, () => flyout.OnFlyoutItemSelected(entry));
        }
    }

    void Page(Page page)
    {
        if (page is ContentPage { Content: Popup popup })
        {
            Line($"popup: {popup.GetType().Name}");
            View(popup.Content);
            return;
        }
        Line($"page: {Name(page)}");
        Body(page);
    }

    static string Name(Page page) => page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"");

    void Body(Page page)
    {
        switch (page)
        {
            case ContentPage content:
                View(content.Content);
                break;
            case NavigationPage navigation:
                phone.Attach(navigation.CurrentPage);
                Page(navigation.CurrentPage);
                break;
        }
    }

    void View(Element? element)
    {
        if (element is null || element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label:
                var text = label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text;
                if (TapAction(label) is { } tap) Tap($"label: {text}", text, tap);
                else Line($"label: {text}");
                break;
            case Button or ImageButton:
                var caption = element is Button b ? b.Text
                    : SemanticProperties.GetDescription(element) ?? (((ImageButton)element).Source as FileImageSource)?.File;
                if (((VisualElement)element).IsEnabled) Tap($"button: {caption}", caption!, ((IButton)element).Clicked);
                else Line($"button: {caption} (disabled)");
                break;
            case InputView input:
                Field(input is Editor ? "editor" : input is SearchBar ? "search" : "entry", input.Placeholder, input.Text, v => input.Text = v);
                break;
            case Picker picker:
                var choice = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "";
                var number = ++_pickers;
                Input("pick", number, $"picker {number}{Hint(picker.Title)}: {choice}", v =>
                    picker.SelectedIndex = picker.Items.IndexOf(v) is var i and >= 0 ? i
                        : throw new ArgumentException($"picker {number} has no '{v}': {string.Join(", ", picker.Items)}"));
                break;
            case CheckBox box:
                Input("check", ++_checks, $"check {_checks}: [{(box.IsChecked ? "x" : " ")}]", _ => box.IsChecked = !box.IsChecked);
                break;
            case Switch toggle:
                Input("check", ++_checks, $"check {_checks}: [{(toggle.IsToggled ? "x" : " ")}]", _ => toggle.IsToggled = !toggle.IsToggled);
                break;
            case RadioButton radio:
                Input("check", ++_checks, $"check {_checks}: ({(radio.IsChecked ? "x" : " ")}) {radio.Content}", _ => radio.IsChecked = true);
                break;
            case ItemsView items:
                Items(items);
                break;
            case RefreshView refresh:
                if (refresh.IsEnabled) Targets.Add(new Phone.Target("swipe", "down", _ => refresh.IsRefreshing = true));
                View(refresh.Content);
                break;
            default:
                foreach (var child in ((IVisualTreeElement)element).GetVisualChildren()) View(child as Element);
                break;
        }
    }

    void Items(ItemsView view)
    {
        var items = view.ItemsSource?.Cast<object>().ToList() ?? [];
        if (view is CarouselView carousel && items.Count > 0)
        {
            var last = items.Count - 1;
            Targets.Add(new Phone.Target("swipe", "left", _ => carousel.Position = Math.Min(carousel.Position + 1, last)));
            Targets.Add(new Phone.Target("swipe", "right", _ => carousel.Position = Math.Max(carousel.Position - 1, 0)));
            items = [items[Math.Clamp(carousel.Position, 0, last)]];
        }
        if (items.Count == 0)
        {
            if (view.EmptyView is string empty) Line($"label: {empty}");
            else if (view.EmptyView is View emptyView)
            {
                emptyView.Parent ??= view;
                View(emptyView);
            }
            return;
        }
        var outer = _indent;
        _indent += "  ";
        var groups = view is GroupableItemsView { IsGrouped: true } grouped ? grouped : null;
        foreach (var item in items)
        {
            if (groups is null)
            {
                Item(view, item, view.ItemTemplate, "- ");
                continue;
            }
            Item(view, item, groups.GroupHeaderTemplate, "# ");
            foreach (var child in (IEnumerable)item) Item(view, child, view.ItemTemplate, "- ");
        }
        _indent = outer;
    }

    void Item(ItemsView view, object item, DataTemplate? template, string mark)
    {
        _mark = mark;
        if (template is null)
        {
            Line($"label: {item}");
            return;
        }
        var cache = s_items.GetOrCreateValue(view);
        if (!cache.TryGetValue(item, out var itemView))
        {
            var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, view) : template;
            itemView = (View)chosen.CreateContent();
            // The item is its binding context before it is parented (as a platform's item holder does), so no
            // binding sees the page's view model; parented to the list so RelativeSource AncestorType bindings find it.
            itemView.BindingContext = item;
            itemView.Parent = view;
            if (view is SelectableItemsView selectable) s_selectable.AddOrUpdate(itemView, () => selectable.SelectedItem = item);
            cache.AddOrUpdate(item, itemView);
        }
        View(itemView);
        _mark = null;
    }

    static readonly ConditionalWeakTable<View, Action> s_selectable = new();

    /// <summary>What a tap on the label does: its (or a parent's) tap gesture, else selecting the list item it is in.</summary>
    static Action? TapAction(Label label)
    {
        for (Element? e = label; e is not null and not Microsoft.Maui.Controls.Page; e = e.Parent)
        {
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } gesture)
                return () => s_sendTapped.Invoke(gesture, [view, null]);
            if (e is View itemView && s_selectable.TryGetValue(itemView, out var select)
                && itemView.Parent is SelectableItemsView { SelectionMode: not SelectionMode.None })
                return select;
        }
        return null;
    }

    static string Hint(string? text) => string.IsNullOrEmpty(text) ? "" : $" [{text}]";

    void Field(string kind, string? placeholder, string? text, Action<string> set)
        => Input("type", ++_fields, $"{kind} {_fields}{Hint(placeholder)}: {text}", set);

    void Input(string kind, int number, string line, Action<string> act)
    {
        Line(line);
        Targets.Add(new Phone.Target(kind, number.ToString(), act));
    }

    void Tap(string line, string text, Action act)
    {
        Line(line);
        Targets.Add(new Phone.Target("tap", text, _ => act()));
    }

    void Line(string line)
    {
        _text.Append(_mark is null ? _indent : _indent[..^2] + _mark).Append(line).Append('\n');
        _mark = null;
    }
}
