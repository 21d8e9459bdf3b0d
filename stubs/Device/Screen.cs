// Part of the stand-in phone (stubs/Device): reads the screen as text. It walks what the platform
// shows (the top page, the page shown inside it, the open side menu, the views of a page's
// renderer, the open alert, action sheet or prompt) and lists what a user would see, one element a
// line, with its x:Name where it has one; list and collection rows come numbered under their list.
// The toolbar items of the pages shown come first (text and icon).
// A collection's rows are made from its ItemTemplate here, as a renderer would, so that they
// can be read and tapped. Run on the main thread only.
using SkiaSharp.Views.Forms;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;

namespace StandIn.Device
{
    /// <summary>
    /// One thing on the screen.
    /// </summary>
    internal sealed class Node
    {
        public object Target;
        public string Kind;
        public string Name;
        public string Value;
        public List<string> Keys = new List<string>();
        public int Indent;
        public bool Printed = true;
        public object Owner;
        public int Index = -1;
        public object Item;
    }

    internal sealed class Screen
    {
        private static readonly ConditionalWeakTable<ItemsView, List<(object Item, View View)>> rows = new ConditionalWeakTable<ItemsView, List<(object, View)>>();

        private readonly Platform platform;
        private readonly Dictionary<object, string> names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);

        private Screen(Platform platform)
        {
            this.platform = platform;
        }

        /// <summary>
        /// The page the user looks at: inside the top page, the flyout's detail and the
        /// navigation's current page.
        /// </summary>
        public Page Page { get; private set; }

        /// <summary>
        /// The flyout page on the way to <see cref="Page"/>, if any.
        /// </summary>
        public FlyoutPage Flyout { get; private set; }

        public bool Modal { get; private set; }

        public List<Node> Nodes { get; } = new List<Node>();

        public OpenDialog Dialog { get; private set; }

        /// <summary>
        /// What the screen shows, in a form cheap to compare: page, open menu and open dialog.
        /// </summary>
        public static string Signature(Platform platform)
        {
            var screen = new Screen(platform);
            screen.FindPage();
            var dialog = platform.Dialogs.LastOrDefault();
            return RuntimeHelpers.GetHashCode(screen.Page) + "/" + (screen.Flyout?.IsPresented ?? false) + "/" + (dialog == null ? 0 : RuntimeHelpers.GetHashCode(dialog));
        }

        public static Screen Read(Platform platform)
        {
            var screen = new Screen(platform);
            screen.FindPage();
            screen.Dialog = platform.Dialogs.LastOrDefault();
            if (screen.Flyout != null && screen.Flyout.IsPresented)
                screen.VisitPage(screen.Flyout.Flyout, screen.Nodes);
            else if (screen.Page != null)
            {
                screen.AddToolbar();
                screen.VisitPage(screen.Page, screen.Nodes);
            }
            return screen;
        }

        /// <summary>
        /// The toolbar items (text and icon) of the pages on the way to <see cref="Page"/>.
        /// </summary>
        private void AddToolbar()
        {
            for (var page = platform.TopPage; page != null; page = page is FlyoutPage flyout ? flyout.Detail : (page as IPageContainer<Page>)?.CurrentPage)
                foreach (var item in page.ToolbarItems)
                    Nodes.Add(new Node { Target = item, Kind = "toolbar", Value = item.Text + " (" + Source(item.IconImageSource) + ")", Keys = { item.Text } });
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            if (Page == null)
                return "(no page)\n";
            text.Append("== ").Append(Page.GetType().Name);
            if (!string.IsNullOrEmpty(Page.Title))
                text.Append(": ").Append(Page.Title);
            text.Append(Modal ? " (modal) ==" : " ==").Append('\n');
            if (Flyout != null)
                text.Append(Flyout.IsPresented ? "side menu: open" : "side menu: closed").Append('\n');
            foreach (var node in Nodes.Where(n => n.Printed))
            {
                text.Append(' ', node.Indent * 2);
                if (node.Index >= 0)
                    text.Append(node.Index + 1).Append(". ").Append(node.Value);
                else
                {
                    text.Append(node.Kind);
                    if (node.Name != null)
                        text.Append(' ').Append(node.Name);
                    if (!string.IsNullOrEmpty(node.Value))
                        text.Append(": ").Append(node.Value);
                }
                text.Append('\n');
            }
            if (Dialog != null)
            {
                text.Append("-- ").Append(Dialog.Kind);
                if (!string.IsNullOrEmpty(Dialog.Title))
                    text.Append(": ").Append(Dialog.Title);
                text.Append(" --\n");
                if (!string.IsNullOrEmpty(Dialog.Message))
                    text.Append(Dialog.Message).Append('\n');
                if (Dialog.Kind == "prompt")
                {
                    text.Append("input: \"").Append(Dialog.InitialValue).Append('"');
                    if (!string.IsNullOrEmpty(Dialog.Placeholder))
                        text.Append(" (").Append(Dialog.Placeholder).Append(')');
                    if (Dialog.MaxLength >= 0)
                        text.Append(" max ").Append(Dialog.MaxLength);
                    text.Append('\n');
                }
                text.Append(string.Join(" ", Dialog.Buttons.Select(b => "[" + b + "]"))).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// The first node matching <paramref name="target"/> among those <paramref name="accept"/>
        /// takes: by x:Name, then by its text (label, button, image file, placeholder, row), then the
        /// same ignoring case, then by a part of its text.
        /// </summary>
        public Node Find(string target, Func<Node, bool> accept = null)
        {
            var nodes = Nodes.Where(n => accept == null || accept(n)).ToList();
            return nodes.FirstOrDefault(n => n.Name == target)
                ?? nodes.FirstOrDefault(n => n.Keys.Contains(target))
                ?? nodes.FirstOrDefault(n => string.Equals(n.Name, target, StringComparison.OrdinalIgnoreCase) || n.Keys.Any(k => string.Equals(k, target, StringComparison.OrdinalIgnoreCase)))
                ?? nodes.FirstOrDefault(n => n.Keys.Any(k => k != null && k.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void FindPage()
        {
            var page = platform.TopPage;
            Modal = platform.ModalStack.Count > 0;
            while (page != null)
            {
                if (page is FlyoutPage flyout)
                {
                    Flyout = flyout;
                    page = flyout.Detail;
                }
                else if (page is IPageContainer<Page> container && container.CurrentPage != null)
                    page = container.CurrentPage;
                else
                    break;
            }
            Page = page;
        }

        private void VisitPage(Page page, List<Node> into)
        {
            Learn(page);
            if (page is ContentPage content && content.Content != null)
                Visit(content.Content, 0, true, into);
            var renderer = platform.GetRenderer(page);
            if (renderer != null)
                VisitNative(renderer, into);
        }

        private void Visit(Element element, int indent, bool printed, List<Node> into)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            Learn(element);
            string name = names.TryGetValue(element, out var field) ? field : string.IsNullOrEmpty(element.StyleId) ? null : element.StyleId;
            Node Add(string kind, string value, params string[] keys)
            {
                var node = new Node { Target = element, Kind = kind, Name = name, Value = value, Indent = indent, Printed = printed };
                node.Keys.AddRange(keys.Where(k => !string.IsNullOrEmpty(k)));
                if (element is VisualElement v && !v.IsEnabled)
                    node.Value += " (disabled)";
                into.Add(node);
                return node;
            }
            switch (element)
            {
                case Label label:
                    var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                    if (!string.IsNullOrEmpty(text) || name != null)
                        Add("label", text, text);
                    return;
                case Button button:
                    Add("button", button.Text, button.Text);
                    return;
                case ImageButton imageButton:
                    Add("imagebutton", Source(imageButton.Source), SourceKeys(imageButton.Source));
                    return;
                case Image image:
                    if (image.Source != null || name != null)
                        Add("image", Source(image.Source), SourceKeys(image.Source));
                    return;
                case InputView input:
                    var kind = input is Entry ? "entry" : input is Editor ? "editor" : "input";
                    var shown = input is Entry entry && entry.IsPassword ? new string('*', input.Text?.Length ?? 0) : input.Text;
                    Add(kind, "\"" + shown + "\"" + (string.IsNullOrEmpty(input.Placeholder) ? "" : " (" + input.Placeholder + ")") + (input.IsReadOnly ? " read-only" : ""), input.Placeholder);
                    return;
                case Switch toggle:
                    Add("switch", toggle.IsToggled ? "on" : "off");
                    return;
                case CheckBox check:
                    Add("checkbox", check.IsChecked ? "[x]" : "[ ]");
                    return;
                case RadioButton radio:
                    var content = radio.Content as string ?? radio.ContentAsString();
                    Add("radio", (radio.IsChecked ? "(o) " : "( ) ") + content, content);
                    return;
                case Picker picker:
                    var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "(none)";
                    Add("picker", selected + (string.IsNullOrEmpty(picker.Title) ? "" : " [" + picker.Title + "]") + "; options: " + string.Join(" | ", picker.Items), picker.Title);
                    for (int i = 0; i < picker.Items.Count; i++)
                        into.Add(new Node { Target = picker, Kind = "option", Value = picker.Items[i], Keys = { picker.Items[i] }, Indent = indent + 1, Printed = false, Owner = picker, Index = i });
                    return;
                case DatePicker date:
                    // The date is always written as yyyy-MM-dd in the invariant culture, whatever
                    // the DatePicker's Format is; on a device the field shows the date in that
                    // Format, which defaults to the short date pattern "d".
                    Add("date", date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    return;
                case WebView web:
                    Add("web", web.Source is UrlWebViewSource url ? url.Url : web.Source is HtmlWebViewSource html ? "(html, " + (html.Html?.Length ?? 0) + " chars)" : "(blank)");
                    return;
                case ActivityIndicator busy:
                    Add("busy", null).Printed = printed && busy.IsRunning;
                    return;
                case Map map:
                    var region = map.VisibleRegion == null ? "no region" : string.Format(CultureInfo.InvariantCulture, "region {0:0.######},{1:0.######} {2:0} m", map.VisibleRegion.Center.Latitude, map.VisibleRegion.Center.Longitude, map.VisibleRegion.Radius.Meters);
                    var pins = map.Pins.Select(p => string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.######},{2:0.######})", p.Label, p.Position.Latitude, p.Position.Longitude));
                    Add("map", region + "; pins: " + (map.Pins.Count == 0 ? "none" : string.Join("; ", pins)));
                    return;
                case SKCanvasView canvas:
                    Add("canvas", canvas.CanvasSize.Width + "x" + canvas.CanvasSize.Height);
                    return;
                case ListView list:
                    Add("list", list.IsRefreshing ? "(refreshing)" : null);
                    var cells = (IReadOnlyList<Cell>)((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                        AddRow(list, i, cells[i].BindingContext, cells[i], indent + 1, printed, into);
                    return;
                case ItemsView items:
                    Add("collection", null);
                    var made = Realize(items);
                    for (int i = 0; i < made.Count; i++)
                        AddRow(items, i, made[i].Item, made[i].View, indent + 1, printed, into);
                    if (made.Count == 0 && items.EmptyView != null)
                    {
                        if (items.EmptyView is View emptyView)
                            Visit(emptyView, indent + 1, printed, into);
                        else
                            into.Add(new Node { Target = items, Kind = "empty", Value = items.EmptyView.ToString(), Indent = indent + 1, Printed = printed });
                    }
                    return;
                case RefreshView refresh:
                    Add("refresh", null).Printed = printed && refresh.IsRefreshing;
                    break;
                default:
                    if (name != null && element is View tappable && tappable.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                        Add("area", null);
                    break;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Visit(child, indent, printed, into);
        }

        /// <summary>
        /// A numbered row: its text is that of what it holds; what it holds is kept, unprinted, so
        /// that it can be found and tapped.
        /// </summary>
        private void AddRow(Element owner, int index, object item, Element content, int indent, bool printed, List<Node> into)
        {
            var inner = new List<Node>();
            if (content is TextCell textCell)
                inner.Add(new Node { Target = textCell, Kind = "text", Value = textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " | " + textCell.Detail), Indent = indent + 1, Printed = false });
            else if (content is ViewCell viewCell && viewCell.View != null)
                Visit(viewCell.View, indent + 1, false, inner);
            else if (content != null && !(content is Cell))
                Visit(content, indent + 1, false, inner);
            var texts = inner.Where(n => n.Kind != "option" && n.Kind != "busy" && n.Kind != "refresh" && n.Kind != "area" && !string.IsNullOrEmpty(n.Value)).Select(n => (n.Kind, Text: n.Value.Trim('"'))).Where(t => t.Text.Length > 0).ToList();
            // A row reads as its texts; as its images only when it has no text.
            var shown = texts.Any(t => t.Kind != "image" && t.Kind != "imagebutton") ? texts.Where(t => t.Kind != "image" && t.Kind != "imagebutton") : texts;
            var value = texts.Count > 0 ? string.Join(" | ", shown.Select(t => t.Text)) : item?.ToString();
            into.Add(new Node { Target = content, Kind = "item", Value = value, Keys = { value }, Indent = indent, Printed = printed, Owner = owner, Index = index, Item = item });
            into.AddRange(inner);
        }

        /// <summary>
        /// The views of a collection's rows, made from its template for the items it has now;
        /// rows of items still there are kept.
        /// </summary>
        private static List<(object Item, View View)> Realize(ItemsView items)
        {
            var old = rows.GetValue(items, _ => new List<(object, View)>());
            var now = new List<(object Item, View View)>();
            // A view is made here for every item in ItemsSource, whereas a CollectionView on
            // Android builds views only for the rows in or near view; a long collection can
            // therefore be read and tapped in full.
            foreach (var item in (items.ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var kept = old.FindIndex(r => ReferenceEquals(r.Item, item) || Equals(r.Item, item));
                if (kept >= 0)
                {
                    now.Add(old[kept]);
                    old.RemoveAt(kept);
                    continue;
                }
                var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                var view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                items.AddLogicalChild(view);
                now.Add((item, view));
            }
            foreach (var gone in old)
                items.RemoveLogicalChild(gone.View);
            old.Clear();
            old.AddRange(now);
            return now;
        }

        private void VisitNative(AView view, List<Node> into)
        {
            if (view.Visibility != Android.Views.ViewStates.Visible)
                return;
            switch (view)
            {
                case Android.Widget.TextView text:
                    if (!string.IsNullOrEmpty(text.Text))
                        into.Add(new Node { Target = view, Kind = "text", Value = text.Text, Keys = { text.Text } });
                    break;
                case Android.Widget.ImageView image:
                    var resource = image.BackgroundResource != 0 ? image.Resources.GetResourceEntryName(image.BackgroundResource) : null;
                    into.Add(new Node { Target = view, Kind = "image", Value = resource, Keys = { resource } });
                    break;
                case Android.Widget.ProgressBar _:
                    into.Add(new Node { Target = view, Kind = "busy" });
                    break;
                case Android.Views.TextureView texture:
                    into.Add(new Node { Target = view, Kind = "camera", Value = texture.PreviewFile == null ? "(off)" : System.IO.Path.GetFileName(texture.PreviewFile) });
                    break;
            }
            if (view is Android.Views.ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++)
                    VisitNative(group.GetChildAt(i), into);
        }

        /// <summary>
        /// Takes the names of the elements that <paramref name="owner"/> keeps in its fields: the
        /// x:Name fields that XAML generates first, then the fields of hand-written pages.
        /// </summary>
        private void Learn(object owner)
        {
            var frameworks = new[] { typeof(Element).Assembly, typeof(object).Assembly };
            if (frameworks.Contains(owner.GetType().Assembly))
                return;
            var fields = new List<FieldInfo>();
            for (var type = owner.GetType(); type != null && !frameworks.Contains(type.Assembly); type = type.BaseType)
                fields.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => typeof(Element).IsAssignableFrom(f.FieldType)));
            foreach (var field in fields.OrderBy(f => f.GetCustomAttribute<GeneratedCodeAttribute>() == null))
                if (field.GetValue(owner) is Element value && value != owner && !names.ContainsKey(value))
                    names[value] = field.Name;
        }

        private static string Source(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                case FontImageSource font: return font.Glyph;
                case null: return null;
                default: return "(image data)";
            }
        }

        private static string[] SourceKeys(ImageSource source)
        {
            var file = (source as FileImageSource)?.File;
            return file == null ? new string[0] : new[] { file, System.IO.Path.GetFileName(file), System.IO.Path.GetFileNameWithoutExtension(file) };
        }
    }
}
