// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity and its platform, headless.
// The activity loads the Application and walks it through start, sleep and resume. The Platform
// keeps what a phone's screen would: the modal pages (the Application's navigation ends here,
// and a new MainPage drops them, as on Android), the shown pages (it sends them Appearing and
// Disappearing, and makes, lays out and attaches the renderers that were exported for them), the
// open alerts, action sheets and prompts, and the back button's way through them.
using Android.App;
using Android.OS;
using Android.Views;
using StandIn;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    using View = global::Android.Views.View;

    public class FormsAppCompatActivity : Activity
    {
        private Application application;
        private bool started;
        private bool paused;

        /// <summary>
        /// The headless platform that Forms.Init made for this activity.
        /// </summary>
        internal Platform Platform { get; set; }

        protected void LoadApplication(Application application)
        {
            if (Platform == null)
                throw new InvalidOperationException("Call Forms.Init() before LoadApplication()");
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            Platform.SetApplication(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started)
            {
                started = true;
                application?.SendStart();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (paused)
            {
                paused = false;
                application?.SendResume();
            }
        }

        protected override void OnPause()
        {
            paused = true;
            application?.SendSleep();
            base.OnPause();
        }

        protected override void OnDestroy()
        {
            Platform?.Dispose();
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            if (Platform != null && Platform.SendBackButtonPressed())
                return;
            base.OnBackPressed();
        }
    }

    /// <summary>
    /// An alert, action sheet or prompt on screen, waiting for an answer.
    /// </summary>
    public sealed class OpenDialog
    {
        private readonly Func<string, bool> answer;
        private readonly Action cancel;

        internal OpenDialog(string kind, string title, string message, IEnumerable<string> buttons, Func<string, bool> answer, Action cancel)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToList();
            this.answer = answer;
            this.cancel = cancel;
        }

        /// <summary>
        /// "alert", "action sheet" or "prompt".
        /// </summary>
        public string Kind { get; }

        public string Title { get; }

        public string Message { get; }

        public IReadOnlyList<string> Buttons { get; }

        public string Placeholder { get; internal set; }

        public string InitialValue { get; internal set; }

        public int MaxLength { get; internal set; } = -1;

        public Keyboard Keyboard { get; internal set; }

        internal bool Answer(string text) => answer(text);

        internal void Cancel() => cancel();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class Platform : IDisposable
    {
        private static Platform subscribed;

        private readonly Activity activity;
        private readonly SynchronizationContext main;
        private readonly List<Page> modals = new List<Page>();
        private readonly List<OpenDialog> dialogs = new List<OpenDialog>();
        private readonly Dictionary<Page, PageRenderer> renderers = new Dictionary<Page, PageRenderer>();
        private List<Page> shown = new List<Page>();
        private Application application;
        private int updatePosted;

        internal Platform(Activity activity, SynchronizationContext main)
        {
            this.activity = activity;
            this.main = main;
            subscribed?.Unsubscribe();
            subscribed = this;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Show(new OpenDialog("alert", args.Title, args.Message, new[] { args.Accept, args.Cancel },
                text => text == args.Accept ? args.Result.TrySetResult(true) : text == args.Cancel && args.Result.TrySetResult(false),
                () => args.Result.TrySetResult(false))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => Show(new OpenDialog("action sheet", args.Title, null, (args.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { args.Destruction, args.Cancel }),
                text => (text == args.Cancel || text == args.Destruction || (args.Buttons?.Contains(text) ?? false)) && args.Result.TrySetResult(text),
                () => args.Result.TrySetResult(null))));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => Show(new OpenDialog("prompt", args.Title, args.Message, new[] { args.Accept, args.Cancel },
                text => args.Result.TrySetResult(args.MaxLength >= 0 && text.Length > args.MaxLength ? text.Substring(0, args.MaxLength) : text),
                () => args.Result.TrySetResult(null))
            { Placeholder = args.Placeholder, InitialValue = args.InitialValue, MaxLength = args.MaxLength, Keyboard = args.Keyboard }));
        }

        public Application Application => application;

        public IReadOnlyList<Page> ModalStack => modals.ToList();

        /// <summary>
        /// The page on top: the last modal one, else the Application's MainPage.
        /// </summary>
        public Page TopPage => modals.Count > 0 ? modals[modals.Count - 1] : application?.MainPage;

        /// <summary>
        /// The pages on screen now (the top page and the pages it shows), as of the last update.
        /// </summary>
        public IReadOnlyList<Page> ShownPages => shown.ToList();

        public IReadOnlyList<OpenDialog> Dialogs
        {
            get
            {
                lock (dialogs)
                    return dialogs.ToList();
            }
        }

        /// <summary>
        /// The renderer made for <paramref name="page"/> while it is shown; null when it has none.
        /// </summary>
        public PageRenderer GetRenderer(Page page) => page != null && renderers.TryGetValue(page, out var renderer) ? renderer : null;

        internal void SetApplication(Application application)
        {
            this.application = application;
            application.NavigationProxy.Inner = new ModalNavigation(this);
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    modals.Clear();
                    ScheduleUpdate();
                }
            };
            application.DescendantAdded += (sender, e) => ScheduleUpdate();
            application.DescendantRemoved += (sender, e) => ScheduleUpdate();
            ScheduleUpdate();
        }

        /// <summary>
        /// Answers the open <paramref name="dialog"/> with a button's text (or, for a prompt, the
        /// text typed before pressing its accept button); false when the text is none of its buttons.
        /// </summary>
        public bool Answer(OpenDialog dialog, string text)
        {
            if (!Close(dialog))
                return false;
            if (dialog.Answer(text))
                return true;
            Show(dialog);
            return false;
        }

        /// <summary>
        /// Dismisses the open <paramref name="dialog"/> as the back button does.
        /// </summary>
        public void Cancel(OpenDialog dialog)
        {
            if (Close(dialog))
                dialog.Cancel();
        }

        /// <summary>
        /// Back on the page: closes an open side menu, else lets the top page handle it or pops it
        /// when modal; false when nothing took it (the activity then finishes).
        /// </summary>
        public bool SendBackButtonPressed()
        {
            var menu = Shown(TopPage).OfType<FlyoutPage>().FirstOrDefault(f => f.IsPresented);
            if (menu != null)
            {
                menu.IsPresented = false;
                return true;
            }
            if (modals.Count > 0)
            {
                if (modals[modals.Count - 1].SendBackButtonPressed())
                    return true;
                application.NavigationProxy.PopModalAsync();
                return true;
            }
            return application?.MainPage?.SendBackButtonPressed() ?? false;
        }

        /// <summary>
        /// Brings the screen up to date with the pages: hidden ones lose their renderer and get
        /// Disappearing, newly shown ones get their renderer and Appearing.
        /// </summary>
        public void Update()
        {
            Interlocked.Exchange(ref updatePosted, 0);
            var now = Shown(TopPage).ToList();
            var hidden = shown.Where(p => !now.Contains(p)).Reverse().ToList();
            var added = now.Where(p => !shown.Contains(p)).ToList();
            shown = now;
            foreach (var page in hidden)
            {
                RemoveRenderer(page);
                page.SendDisappearing();
            }
            foreach (var page in added)
            {
                // A page shows alerts only once a platform has taken it (before, it keeps them).
                page.IsPlatformEnabled = true;
                AddRenderer(page);
                page.SendAppearing();
            }
        }

        public void Dispose()
        {
            Unsubscribe();
            foreach (var page in shown.AsEnumerable().Reverse().ToList())
            {
                RemoveRenderer(page);
                page.SendDisappearing();
            }
            shown.Clear();
        }

        private static IEnumerable<Page> Shown(Page page)
        {
            if (page == null)
                yield break;
            yield return page;
            IEnumerable<Page> inner;
            switch (page)
            {
                case FlyoutPage flyout: inner = Shown(flyout.Flyout).Concat(Shown(flyout.Detail)); break;
                case NavigationPage navigation: inner = Shown(navigation.CurrentPage); break;
                case IPageContainer<Page> container: inner = Shown(container.CurrentPage); break;
                default: inner = Enumerable.Empty<Page>(); break;
            }
            foreach (var p in inner)
                yield return p;
        }

        private void AddRenderer(Page page)
        {
            var type = Registrar.Registered.GetHandlerType(page.GetType());
            if (type == null || !typeof(PageRenderer).IsAssignableFrom(type))
                return;
            var renderer = (PageRenderer)Activator.CreateInstance(type, activity);
            renderers[page] = renderer;
            renderer.SetElement(page);
            int width = DeviceState.ScreenWidth, height = DeviceState.ScreenHeight;
            renderer.Measure(View.MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
            renderer.Layout(0, 0, width, height);
            foreach (var texture in Views(renderer).OfType<TextureView>())
                texture.AttachSurface();
        }

        private void RemoveRenderer(Page page)
        {
            if (!renderers.TryGetValue(page, out var renderer))
                return;
            renderers.Remove(page);
            foreach (var texture in Views(renderer).OfType<TextureView>())
                texture.DetachSurface();
            renderer.Dispose();
        }

        /// <summary>
        /// <paramref name="view"/> and all the views inside it, in order.
        /// </summary>
        public static IEnumerable<View> Views(View view)
        {
            yield return view;
            if (view is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++)
                    foreach (var child in Views(group.GetChildAt(i)))
                        yield return child;
        }

        private void Show(OpenDialog dialog)
        {
            lock (dialogs)
                dialogs.Add(dialog);
        }

        private bool Close(OpenDialog dialog)
        {
            lock (dialogs)
                return dialogs.Remove(dialog);
        }

        private void ScheduleUpdate()
        {
            if (Interlocked.Exchange(ref updatePosted, 1) == 0)
                main.Post(_ => Update(), null);
        }

        private void Unsubscribe()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            if (subscribed == this)
                subscribed = null;
        }

        /// <summary>
        /// The Application's navigation: modal pages are kept here; page-to-page navigation
        /// belongs to a NavigationPage.
        /// </summary>
        private sealed class ModalNavigation : INavigation
        {
            private readonly Platform platform;

            public ModalNavigation(Platform platform)
            {
                this.platform = platform;
            }

            public IReadOnlyList<Page> ModalStack => platform.modals.ToList();

            public IReadOnlyList<Page> NavigationStack => new List<Page>();

            public Task PushModalAsync(Page page) => PushModalAsync(page, true);

            public Task PushModalAsync(Page page, bool animated)
            {
                CheckMainThread();
                platform.modals.Add(page);
                platform.ScheduleUpdate();
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                CheckMainThread();
                if (platform.modals.Count == 0)
                    throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
                var page = platform.modals[platform.modals.Count - 1];
                platform.modals.RemoveAt(platform.modals.Count - 1);
                platform.ScheduleUpdate();
                return Task.FromResult(page);
            }

            public void InsertPageBefore(Page page, Page before) => throw Global();

            public Task<Page> PopAsync() => throw Global();

            public Task<Page> PopAsync(bool animated) => throw Global();

            public Task PopToRootAsync() => throw Global();

            public Task PopToRootAsync(bool animated) => throw Global();

            public Task PushAsync(Page page) => throw Global();

            public Task PushAsync(Page page, bool animated) => throw Global();

            public void RemovePage(Page page) => throw Global();

            /// <summary>
            /// The views of a page are touched only from the main thread, as on a phone.
            /// </summary>
            private static void CheckMainThread()
            {
                if (Device.IsInvokeRequired)
                    throw new InvalidOperationException("Only the original thread that created a view hierarchy can touch its views.");
            }

            private static Exception Global() => new InvalidOperationException("Page-to-page navigation is not supported globally on Android, please use a NavigationPage.");
        }
    }
}
