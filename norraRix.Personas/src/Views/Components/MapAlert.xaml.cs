/*
 * A modal alert page shows an icon, an optional title and message, one button and a map passed in
 * by the caller. It closes through the button, the back button or, when autoClose is set, a
 * one-shot timer whose length comes from the logged-in user's company settings. Every close path
 * goes through CloseMe, which the isVisible flag lets pop the page only once per appearance before
 * the optional callback runs.
 */
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;
using Image = Xamarin.Forms.Image;
using Label = Xamarin.Forms.Label;
using Point = Xamarin.Forms.Point;
using Rectangle = Xamarin.Forms.Rectangle;

namespace norraRix.Personas.Views.Components
{
    public partial class MapAlert : ContentPage
    {
        /// <summary>
        /// Set in OnAppearing and cleared by the first CloseMe, so a timer tick and a button press
        /// landing together pop the page only once.
        /// </summary>
        private bool isVisible;
        private readonly Func<Task> asyncOperation;
        public readonly bool autoClose;
        private readonly User loginUser;

        /// <summary>
        /// Ok, Alert and Error each map to an image; any other value falls back to the alert image.
        /// </summary>
        public static ImageSource IcnImg(Alert.TiposIconos icon)
        {
            switch (icon)
            {
                case Alert.TiposIconos.Ok:
                    return ImageSource.FromFile("Images/alert_info.png");
                case Alert.TiposIconos.Alert:
                    return ImageSource.FromFile("Images/alert_alert.png");
                case Alert.TiposIconos.Error:
                    return ImageSource.FromFile("Images/alert_error.png");
                default:
                    return ImageSource.FromFile("Images/alert_alert.png");
            }
        }

        public MapAlert(string title, string message, string buttonText, Alert.TiposIconos icon, Xamarin.Forms.Maps.Map map, Func<Task> asyncOperation = null, bool autoClose = true)
        {
            InitializeComponent();
            this.SetupPage(null);
            loginUser = PreferencesHelper.GetLoginUser();

            MessageIcon.Source = IcnImg(icon);
            TitleLbl.Text = title;
            // A null or empty title hides the label so it takes no space in the layout.
            if (String.IsNullOrEmpty(title)) TitleLbl.IsVisible = false;

            MessageLbl.Text = message;

            if (String.IsNullOrEmpty(message)) MessageLbl.IsVisible = false;

            ActionBtn.Text = buttonText;
            this.autoClose = autoClose;
            this.asyncOperation = asyncOperation;


            controlGrid.Children.Add(map);

        }

        private async Task CloseMe()
        {
            if (isVisible)
            {
                try
                {
                    isVisible = false;
                    await Navigation.PopModalAsync();
                }
                finally
                {
                    // Sitting in finally makes the callback run after the pop, and still run if
                    // PopModalAsync throws.
                    if (asyncOperation != null)
                        await asyncOperation();
                }
            }
        }

        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () => { await CloseMe(); });
            // Returning true stops the default back navigation; CloseMe does the pop instead.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            isVisible = true;
            if (autoClose)
            {
                // With CantidadSegundosPopup at 5, the page closes 5 seconds after appearing; if
                // the user closed it first, CloseMe returns at the isVisible check.
                Device.StartTimer(TimeSpan.FromSeconds(loginUser.Empresa.CantidadSegundosPopup), () =>
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await CloseMe();
                    });
                    // One tick closes the alert, so the timer stops there.
                    return false;
                });
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        async void ActionBtn_Clicked(System.Object sender, System.EventArgs e)
        {
            await CloseMe();
        }
    }
}
