using norraRix.Personas.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    /// <summary>
    /// Modal alert page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Alert : ContentPage
    {
        private readonly norraRix.Personas.Models.User loginUser;
        private bool isVisible;
        private readonly Func<Task> asyncOperation;
        /// <summary>
        /// Gets the image for the icon.
        /// </summary>
        /// <param name="icon">The icon.</param>
        /// <returns>ImageSource.</returns>
        public static ImageSource IcnImg(TiposIconos icon)
        {
            switch (icon)
            {
                case TiposIconos.Ok:
                    return ImageSource.FromFile("Images/alert_info.png");

                case TiposIconos.Alert:
                    return ImageSource.FromFile("Images/alert_alert.png");

                case TiposIconos.Error:
                    return ImageSource.FromFile("Images/alert_error.png");

                // Values outside the enum fall back to the warning icon.
                default:
                    return ImageSource.FromFile("Images/alert_alert.png");
            }
        }
        /// <summary>
        /// automatic close
        /// </summary>
        public readonly bool autoClose;
        /// <summary>
        /// Initializes a new instance of the <see cref="Alert" /> class.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="message">The message.</param>
        /// <param name="buttonText">The button text.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="asyncOperation">The operation run after closing.</param>
        /// <param name="autoClose">if set to <c>true</c> the alert closes itself.</param>
        public Alert(string title, string message, string buttonText, TiposIconos icon, Func<Task> asyncOperation = null, bool autoClose = true)
        {
            InitializeComponent();
            this.SetupPage();
            loginUser = Helpers.PreferencesHelper.GetLoginUser();
            {
                this.MessageIcon.Source = Alert.IcnImg(icon);
                this.TitleLbl.Text = title;
                // An empty title hides its label so the header row collapses instead of showing
                // blank space.
                if (string.IsNullOrEmpty(title))
                {
                    this.TitleLbl.IsVisible = false;
                }
                this.MessageLbl.Text = message;
                // An empty message likewise hides its label.
                if (string.IsNullOrEmpty(message))
                {
                    this.MessageLbl.IsVisible = false;
                }
                this.ActionBtn.Text = buttonText;
                this.autoClose = autoClose;
                this.asyncOperation = asyncOperation;
            }            
        }

        /// <summary>
        /// Closes me.
        /// </summary>
        /// <returns>Task.</returns>
        async Task CloseMe()
        {
            // isVisible is cleared before the pop so that a second call (button tap, back press or
            // timer tick) arriving while the pop is awaited does nothing; without it the page
            // could be popped twice.
            if (isVisible)
            {
                try
                {
                    isVisible = false;
                    await Navigation.PopModalAsync();
                }
                finally
                {
                    // Runs in finally so the follow-up action still runs when PopModalAsync
                    // throws, and only once per alert because of the isVisible guard.
                    if (asyncOperation != null)
                    {
                        await asyncOperation();
                    }
                }
            }
        }

        /// <summary>
        /// Raises the back button pressed event.
        /// </summary>
        /// <returns><c>true</c> if there should be no further handling of the button
        /// press, <c>false</c> if further handling should commence as normal.</returns>
        protected override bool OnBackButtonPressed()
        {
            // Closing and the follow-up action run on the main thread once this has returned true,
            // so the platform does not also handle the back press.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await CloseMe();
            });
            return true;
        }

        /// <summary>
        /// Invoked when an event occurs.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Marks the page as shown; CloseMe ignores every call until this has run.
            this.isVisible = true;
            if (autoClose)
            {
                // The delay comes from the logged-in user's company setting; loginUser and its
                // Empresa must be non-null here when autoClose is true.
                Device.StartTimer(TimeSpan.FromSeconds(loginUser.Empresa.CantidadSegundosPopup), () =>
                {
                    // Timer callbacks may not run on the UI thread, so closing is marshalled to
                    // the main thread before touching navigation.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await CloseMe();
                    });
                    // One tick closes the alert, so the timer stops there.
                    return false; // True = Repeat again, False = Stop the timer
                });
            }
        }

        /// <summary>
        /// Invoked when an event occurs.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        /// <summary>
        /// Handles the Clicked event of the ActionBtn control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        async void ActionBtn_Clicked(object sender, EventArgs e)
        {
            await CloseMe();
        }

        /// <summary>
        /// Icon types.
        /// </summary>
        public enum TiposIconos
        {
            /// <summary>
            /// Information
            /// </summary>
            Ok = 0,
            /// <summary>
            /// Warning
            /// </summary>
            Alert = 1,
            /// <summary>
            /// Error
            /// </summary>
            Error = 2,
        }
    }
}
