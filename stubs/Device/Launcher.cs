// The stand-in phone (stubs/Device): starts the activity marked MainLauncher, as a phone starts
// the app, on its own main thread, and stands in for the renderer in text. Execute runs one
// command as a user would (tap, type, select, menu, back, answer, ...), waits until the app has
// settled (nothing left to run on the main thread and no event handler still working, unless an
// alert, action sheet or prompt waits for an answer) and returns the screen. When the screen
// changes on its own (a timer, a reply arriving) it is printed to Output. Unhandled exceptions
// of the app are printed too ("!! ..."), and the app goes on.
using Android.App;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace StandIn.Device
{
    /// <summary>
    /// Stands in for the phone and the Android renderers by acting on the app's Xamarin.Forms
    /// elements directly: each command sets a property or raises an event on the element itself,
    /// with no touch input in between. The focus, press and per-keystroke events and the picker
    /// dialogs that a real screen produces along the way therefore do not occur. The side menu,
    /// refresh and canvas strokes are also driven by setting state or handing points over, not by a
    /// swipe or a pull.
    /// </summary>
    public sealed class Launcher : IDisposable
    {
        /// <summary>
        /// The commands, as listed by "help".
        /// </summary>
        public const string Help =
@"tap TARGET               tap an element: x:Name, or its text (label, button, image file, placeholder, toolbar item)
type TARGET TEXT         type TEXT into an entry or editor (or a date, yyyy-MM-dd, into a date picker)
complete TARGET          press the keyboard's return key in an entry
select [LIST] ITEM       select a row (number from 1, or its text) of a list or collection, or an option of a picker
menu                     open the side menu
back                     press back (an open alert, action sheet or prompt is cancelled)
answer TEXT              press the alert's or action sheet's button TEXT; for a prompt, type TEXT and press OK
refresh [TARGET]         pull a refresh view or list to refresh
draw [CANVAS] X,Y X,Y..  draw one stroke through the points on a canvas (canvas pixels)
gps LAT LON [mock]       set the GPS position (mock: from a mock provider); gps off: no fix
camera FOLDER            set the folder whose images the camera sees (name order)
pick FILE                set the file any picker returns; pick none: the user cancels
wait [MS]                wait MS milliseconds, then until the app settles
screen                   print the screen again
quit                     close the app";

        private readonly object sync = new object();
        private readonly List<string> errors = new List<string>();
        private readonly List<string> unshown = new List<string>();
        private readonly Type activityType;
        private MainLoop loop;
        private Activity activity;
        private Platform platform;
        private string lastSignature;
        private int executing;
        private long strokes;

        public Launcher(TextWriter output = null, Type activityType = null)
        {
            Output = output;
            this.activityType = activityType;
        }

        /// <summary>
        /// Where screens that change on their own, and the app's unhandled exceptions, are printed; null for none.
        /// </summary>
        public TextWriter Output { get; set; }

        /// <summary>
        /// How long a command waits at most for the app to settle.
        /// </summary>
        public TimeSpan SettleTimeout { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The app's unhandled exceptions so far.
        /// </summary>
        public IReadOnlyList<string> Errors
        {
            get
            {
                lock (sync)
                    return errors.ToList();
            }
        }

        public bool IsRunning => activity != null && !closed;

        private bool closed;

        /// <summary>
        /// The screen now, as text.
        /// </summary>
        public string Screen => IsRunning ? loop.Invoke(() => StandIn.Device.Screen.Read(platform).ToString()) : "(the app is closed)\n";

        /// <summary>
        /// Starts the app: makes the MainLauncher activity and runs its OnCreate, OnStart and
        /// OnResume on the main thread, waits for it to settle and returns the screen.
        /// </summary>
        public string Start()
        {
            if (activity != null)
                throw new InvalidOperationException("Already started.");
            var type = activityType ?? FindMainActivity();
            loop = new MainLoop(Unhandled, Idle);
            loop.Start();
            Interlocked.Increment(ref executing);
            try
            {
                loop.Invoke(() =>
                {
                    activity = (Activity)Activator.CreateInstance(type);
                    activity.PerformCreate(null);
                    platform = (activity as FormsAppCompatActivity)?.Platform
                        ?? throw new InvalidOperationException(type.Name + " did not set Xamarin.Forms up (Forms.Init) in OnCreate.");
                    activity.PerformStart();
                    activity.PerformResume();
                    return 0;
                });
                return Finish(null);
            }
            finally
            {
                Interlocked.Decrement(ref executing);
            }
        }

        /// <summary>
        /// Runs one command line (see <see cref="Help"/>) and returns what it said, if anything,
        /// followed by the screen once the app has settled.
        /// </summary>
        public string Execute(string command)
        {
            var words = Split(command);
            if (words.Count == 0 || words[0].StartsWith("#"))
                return "";
            var verb = words[0].ToLowerInvariant();
            if (verb == "help")
                return Help + "\n";
            if (!IsRunning)
                return "(the app is closed)\n";
            string said;
            Interlocked.Increment(ref executing);
            try
            {
                if (verb == "wait")
                {
                    said = null;
                    if (words.Count > 1 && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out var milliseconds))
                        Thread.Sleep(milliseconds);
                    else if (words.Count > 1)
                        said = "usage: wait [MS]";
                }
                else if (verb == "quit")
                {
                    Close();
                    return "(the app is closed)\n";
                }
                else
                {
                    try
                    {
                        said = loop.Invoke(() => Run(verb, words.Skip(1).ToList(), Rest(command, 1)));
                    }
                    catch (Exception e)
                    {
                        // What the app threw while handling the user's action: on a phone, a crash.
                        Unhandled(e);
                        said = null;
                    }
                }
                return Finish(said);
            }
            finally
            {
                Interlocked.Decrement(ref executing);
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the app's main thread, as the platform would.
        /// </summary>
        public T OnMainThread<T>(Func<T> action) => loop.Invoke(action);

        public void Dispose()
        {
            if (IsRunning)
                Close();
        }

        /// <summary>
        /// Waits for the app to settle, closes it if it finished, and returns the errors since the
        /// last screen, <paramref name="said"/> and the screen.
        /// </summary>
        private string Finish(string said)
        {
            var settled = WaitSettled();
            var text = new StringBuilder();
            lock (sync)
            {
                foreach (var error in unshown)
                    text.Append(error).Append('\n');
                unshown.Clear();
            }
            if (said != null)
                text.Append(said).Append('\n');
            if (!settled && loop.Pending > 0)
                return text.Append("(the app does not respond: its main thread is busy)\n").ToString();
            if (!settled)
                text.Append("(the app is still busy)\n");
            if (activity.IsFinishing)
            {
                Close();
                text.Append("(the app has finished)\n");
            }
            else
                text.Append(loop.Invoke(() =>
                {
                    lastSignature = StandIn.Device.Screen.Signature(platform);
                    return StandIn.Device.Screen.Read(platform).ToString();
                }));
            return text.ToString();
        }

        private bool WaitSettled()
        {
            var deadline = DateTime.UtcNow + SettleTimeout;
            while (DateTime.UtcNow < deadline)
            {
                if (Quiet())
                {
                    var executed = loop.Executed;
                    Thread.Sleep(50);
                    if (Quiet() && loop.Executed == executed)
                        return true;
                }
                else
                    Thread.Sleep(5);
            }
            return false;
        }

        private bool Quiet() => loop.Pending == 0 && (loop.Operations == 0 || platform.Dialogs.Count > 0);

        private void Close()
        {
            if (closed)
                return;
            try
            {
                loop.Invoke(() =>
                {
                    activity.PerformPause();
                    activity.PerformStop();
                    activity.PerformDestroy();
                    return 0;
                });
            }
            finally
            {
                closed = true;
                loop.Stop();
            }
        }

        /// <summary>
        /// An exception the app did not handle: kept in <see cref="Errors"/> and shown ("!! ...") with
        /// the next screen, or at once when no command is running.
        /// </summary>
        private void Unhandled(Exception e)
        {
            var text = "!! " + e.GetType().Name + ": " + e.Message;
            lock (sync)
            {
                errors.Add(e.ToString());
                if (Output != null && Volatile.Read(ref executing) == 0)
                    Output.WriteLine(text);
                else
                    unshown.Add(text);
            }
        }

        /// <summary>
        /// The main thread has nothing left to run: a screen that changed page, menu or dialog
        /// on its own is printed.
        /// </summary>
        private void Idle()
        {
            if (Output == null || platform == null || closed || Volatile.Read(ref executing) > 0)
                return;
            var signature = StandIn.Device.Screen.Signature(platform);
            if (signature == lastSignature)
                return;
            lastSignature = signature;
            Output.Write(StandIn.Device.Screen.Read(platform).ToString());
        }

        private string Run(string verb, List<string> args, string rest)
        {
            var screen = StandIn.Device.Screen.Read(platform);
            var dialog = screen.Dialog;
            string Need(int count) => args.Count < count ? "usage: " + Help.Split('\n').First(l => l.StartsWith(verb + " ")).Substring(0, 25).Trim() : null;
            if (dialog != null && new[] { "tap", "type", "complete", "select", "menu", "refresh", "draw" }.Contains(verb))
                return "an " + dialog.Kind + " is open: answer it (answer TEXT) or press back";
            switch (verb)
            {
                case "tap":
                    return Need(1) ?? Tap(screen, rest);
                case "type":
                    return Need(1) ?? Type(screen, args[0], Rest(rest, 1));
                case "complete":
                    {
                        if (Need(1) != null)
                            return Need(1);
                        var node = screen.Find(rest, n => n.Target is Entry || n.Target is Editor);
                        if (node == null)
                            return "no entry " + rest;
                        if (node.Target is Entry entry)
                            entry.SendCompleted();
                        else
                            ((Editor)node.Target).SendCompleted();
                        return null;
                    }
                case "select":
                    return Need(1) ?? Select(screen, args, rest);
                case "menu":
                    if (screen.Flyout == null)
                        return "no side menu here";
                    screen.Flyout.IsPresented = true;
                    return null;
                case "back":
                    if (dialog != null)
                        platform.Cancel(dialog);
                    else
                        activity.OnBackPressed();
                    return null;
                case "answer":
                    {
                        if (dialog == null)
                            return "no alert, action sheet or prompt is open";
                        if (dialog.Kind == "prompt")
                            return platform.Answer(dialog, rest) ? null : "the prompt did not take it";
                        var button = dialog.Buttons.FirstOrDefault(b => b == rest) ?? dialog.Buttons.FirstOrDefault(b => string.Equals(b, rest, StringComparison.OrdinalIgnoreCase));
                        return button != null && platform.Answer(dialog, button) ? null : "no button " + rest + "; the buttons are " + string.Join(", ", dialog.Buttons);
                    }
                case "refresh":
                    {
                        var node = args.Count > 0 ? screen.Find(rest, n => n.Target is RefreshView || n.Target is ListView) : screen.Nodes.FirstOrDefault(n => n.Target is RefreshView || (n.Target is ListView l && l.IsPullToRefreshEnabled));
                        if (node == null)
                            return "nothing to refresh here";
                        if (node.Target is RefreshView refresh)
                            refresh.IsRefreshing = true;
                        else
                            ((ListView)node.Target).BeginRefresh();
                        return null;
                    }
                case "draw":
                    return Draw(screen, args);
                case "gps":
                    if (Need(1) != null)
                        return Need(1);
                    if (args[0].ToLowerInvariant() == "off")
                    {
                        DeviceState.Position = null;
                        return "gps: no fix";
                    }
                    if (args.Count < 2 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude) || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                        return "usage: gps LAT LON [mock] | gps off";
                    DeviceState.Position = (latitude, longitude);
                    DeviceState.PositionIsMock = args.Count > 2 && args[2].ToLowerInvariant() == "mock";
                    return string.Format(CultureInfo.InvariantCulture, "gps: {0}, {1}{2}", latitude, longitude, DeviceState.PositionIsMock ? " (mock)" : "");
                case "camera":
                    if (Need(1) != null)
                        return Need(1);
                    DeviceState.CameraFolder = Path.GetFullPath(rest);
                    return "camera: " + DeviceState.CameraFolder;
                case "pick":
                    if (Need(1) != null)
                        return Need(1);
                    DeviceState.FileToPick = rest.ToLowerInvariant() == "none" ? null : Path.GetFullPath(rest);
                    return "pick: " + (DeviceState.FileToPick ?? "none");
                case "screen":
                    return null;
                default:
                    return "unknown command " + verb + " (help lists them)";
            }
        }

        private static string Tap(Screen screen, string target)
        {
            var node = screen.Find(target);
            if (node == null)
                return "nothing called " + target + " on the screen";
            if (node.Owner != null)
                return SelectRow(node);
            switch (node.Target)
            {
                case VisualElement v when !IsEnabled(v):
                    return target + " is disabled";
                // On a phone, a finger on a button raises Pressed and then Released around
                // Clicked. Here only SendClicked runs, so handlers of Pressed or Released never
                // fire. The image button below is treated the same way.
                case Button button:
                    button.SendClicked();
                    return null;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    return null;
                case RadioButton radio:
                    radio.IsChecked = true;
                    return null;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return null;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case ToolbarItem item:
                    ((IMenuItemController)item).Activate();
                    return null;
                case Element element:
                    return TapUp(element) ? null : target + " takes no taps";
                default:
                    return target + " takes no taps";
            }
        }

        /// <summary>
        /// A tap goes to the nearest element, from <paramref name="element"/> up, that has tap
        /// gestures; within a list or collection, a row without any is selected.
        /// One tap command is one recognized gesture: a recognizer that needs two taps fires once.
        /// </summary>
        private static bool TapUp(Element element)
        {
            for (var e = element; e != null && !(e is Page); e = e.Parent)
            {
                if (e is View view)
                {
                    var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                    if (taps.Count > 0)
                    {
                        foreach (var tap in taps)
                            tap.SendTapped(view);
                        return true;
                    }
                }
                if (e.Parent is SelectableItemsView items && items.SelectionMode != SelectionMode.None)
                {
                    items.SelectedItem = e.BindingContext;
                    return true;
                }
            }
            return false;
        }

        private static bool IsEnabled(VisualElement element)
        {
            for (Element e = element; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsEnabled)
                    return false;
            return true;
        }

        private static string Type(Screen screen, string target, string text)
        {
            var node = screen.Find(target, n => n.Target is InputView || n.Target is DatePicker);
            if (node == null)
                return "no entry " + target;
            if (!IsEnabled((VisualElement)node.Target))
                return target + " is disabled";
            if (node.Target is DatePicker date)
            {
                if (!DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    return "not a date: " + text + " (yyyy-MM-dd)";
                if (day < date.MinimumDate || day > date.MaximumDate)
                    return "the date is out of the picker's range";
                // A real date picker first opens a calendar dialog, and the date is chosen there.
                // Here Date is set at once and no dialog appears, so nothing the app does when
                // that dialog opens or closes runs.
                date.Date = day;
                return null;
            }
            var input = (InputView)node.Target;
            if (input.IsReadOnly)
                return target + " is read-only";
            // The whole text goes in with one assignment. TextChanged therefore fires once for the
            // whole line, not once per key as real typing does. The entry also never receives
            // Focused or Unfocused, because nothing taps it first.
            input.Text = input.MaxLength >= 0 && text.Length > input.MaxLength ? text.Substring(0, input.MaxLength) : text;
            return null;
        }

        private static string Select(Screen screen, List<string> args, string rest)
        {
            bool IsList(Node n) => n.Owner == null && (n.Target is ListView || n.Target is ItemsView || n.Target is Picker);
            var lists = screen.Nodes.Where(IsList).ToList();
            var list = args.Count > 1 ? screen.Find(args[0], IsList) : null;
            string item = list != null ? Rest(rest, 1) : rest;
            if (list == null)
            {
                if (lists.Count != 1)
                    return lists.Count == 0 ? "no list here" : "which list? " + string.Join(", ", lists.Select(l => l.Name ?? l.Kind));
                list = lists[0];
            }
            var rows = screen.Nodes.Where(n => n.Owner == list.Target && n.Index >= 0).GroupBy(n => n.Index).Select(g => g.First()).ToList();
            Node row = int.TryParse(item, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                ? rows.FirstOrDefault(r => r.Index == number - 1)
                : rows.FirstOrDefault(r => r.Value == item) ?? rows.FirstOrDefault(r => string.Equals(r.Value, item, StringComparison.OrdinalIgnoreCase)) ?? rows.FirstOrDefault(r => r.Value != null && r.Value.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0);
            return row == null ? "no row " + item + " in " + (list.Name ?? list.Kind) : SelectRow(row);
        }

        /// <summary>
        /// Selects a row as a finger on it would: a list row is tapped, a picker option chosen, a
        /// collection row selected, or, when the collection does not select, the row's taps sent.
        /// </summary>
        private static string SelectRow(Node row)
        {
            switch (row.Owner)
            {
                case ListView list:
                    if (!IsEnabled(list))
                        return "the list is disabled";
                    list.NotifyRowTapped(row.Index, (Cell)row.Target);
                    return null;
                case Picker picker:
                    // A real picker opens a list of options in a dialog before a choice is made,
                    // and a disabled picker does not open at all. Here SelectedIndex is set
                    // directly, with no dialog and no IsEnabled check, unlike the list view case
                    // above.
                    picker.SelectedIndex = row.Index;
                    return null;
                case SelectableItemsView items when items.SelectionMode == SelectionMode.Single:
                    items.SelectedItem = row.Item;
                    return null;
                case SelectableItemsView items when items.SelectionMode == SelectionMode.Multiple:
                    if (items.SelectedItems.Contains(row.Item))
                        items.SelectedItems.Remove(row.Item);
                    else
                        items.SelectedItems.Add(row.Item);
                    return null;
                default:
                    if (row.Target is Element view)
                    {
                        var first = new[] { view }.Concat(view.Descendants()).OfType<View>().FirstOrDefault(v => v.IsVisible && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
                        if (first != null && TapUp(first))
                            return null;
                    }
                    return "the row takes no taps";
            }
        }

        private string Draw(Screen screen, List<string> args)
        {
            var canvases = screen.Nodes.Where(n => n.Target is SKCanvasView).ToList();
            Node canvas = args.Count > 0 && !args[0].Contains(",") ? screen.Find(args[0], n => n.Target is SKCanvasView) : canvases.Count == 1 ? canvases[0] : null;
            if (canvas == null)
                return canvases.Count == 0 ? "no canvas here" : "which canvas? " + string.Join(", ", canvases.Select(c => c.Name ?? c.Kind));
            var points = new List<(float X, float Y)>();
            foreach (var word in args.Where(a => a.Contains(",")))
            {
                var xy = word.Split(',');
                if (xy.Length != 2 || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    return "not a point: " + word + " (X,Y)";
                points.Add((x, y));
            }
            if (points.Count == 0)
                return "usage: draw [CANVAS] X,Y X,Y ...";
            DeviceState.SendStroke(canvas.Target, Interlocked.Increment(ref strokes), points);
            return null;
        }

        /// <summary>
        /// The words of a command line; "double quotes" keep spaces in one word.
        /// </summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in line ?? "")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                        words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any)
                words.Add(word.ToString());
            return words;
        }

        /// <summary>
        /// <paramref name="line"/> after its first <paramref name="skip"/> words, as typed (one quoted
        /// word loses its quotes).
        /// </summary>
        private static string Rest(string line, int skip)
        {
            var text = line.Trim();
            for (int i = 0; i < skip && text.Length > 0; i++)
            {
                int end;
                if (text[0] == '"')
                {
                    end = text.IndexOf('"', 1);
                    end = end < 0 ? text.Length : end + 1;
                }
                else
                {
                    end = 0;
                    while (end < text.Length && !char.IsWhiteSpace(text[end]))
                        end++;
                }
                text = text.Substring(end).TrimStart();
            }
            return text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"' && text.IndexOf('"', 1) == text.Length - 1 ? text.Substring(1, text.Length - 2) : text;
        }

        /// <summary>
        /// The activity marked [Activity(MainLauncher = true)] in an assembly beside this program
        /// that is built against Android.
        /// </summary>
        private static Type FindMainActivity()
        {
            foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                if (!ReferencesAndroid(path))
                    continue;
                var assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
                var type = assembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && (t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher ?? false));
                if (type != null)
                    return type;
            }
            throw new InvalidOperationException("No activity marked [Activity(MainLauncher = true)] beside " + AppContext.BaseDirectory);
        }

        private static bool ReferencesAndroid(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                using (var pe = new PEReader(stream))
                {
                    if (!pe.HasMetadata)
                        return false;
                    var metadata = pe.GetMetadataReader();
                    return metadata.AssemblyReferences.Any(h => metadata.GetString(metadata.GetAssemblyReference(h).Name) == "Mono.Android");
                }
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }
    }
}
