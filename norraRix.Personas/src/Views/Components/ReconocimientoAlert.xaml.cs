/*
 * Shows a modal alert with a timestamp, a user photo or placeholder face, a title, a message, an
 * icon and one button. The alert closes from the button, the back button, or, when autoClose is
 * set, a one-shot timer whose length comes from the logged-in user's company. Every path goes
 * through CloseMe, which pops the page once and then runs the optional callback.
 */
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using System;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ReconocimientoAlert : ContentPage
	{
		/// <summary>
		/// Set true in OnAppearing and cleared before popping, so a timer tick and a button press
		/// together pop only once.
		/// </summary>
		private bool isVisible = false;
		private readonly System.Func<System.Threading.Tasks.Task> asyncOperation;
		public readonly bool autoClose;
		readonly User loginUser;

		public ReconocimientoAlert(DateTime datetime, string title, string message, string buttonText, byte[] imageBytes, Alert.TiposIconos icon, System.Func<System.Threading.Tasks.Task> asyncOperation = null, bool autoClose = true)
		{
			InitializeComponent();

			this.SetupPage();
			// OnAppearing reads Empresa from this user when autoClose is true, so a user must be
			// stored then.
			loginUser = PreferencesHelper.GetLoginUser();

			try
			{
				if (imageBytes != null && imageBytes.Length > 0)
				{
					// The factory builds a new stream on each call, so the image can be loaded
					// more than once.
					UserImg.Source = ImageSource.FromStream(() =>
					{
						MemoryStream ms = new MemoryStream(imageBytes);
						return ms;
					});
				}
				else
				{
					UserImg.Source = ImageSource.FromFile("Images/empty_face.png");
				}
			}
			catch
			{
				UserImg.Source = ImageSource.FromFile("Images/empty_face.png");
			}

			HorarioLbl.Text = datetime.ToString("dd/MM/yyyy HH:mm:ss");

			TitleLbl.Text = title;
			MessageLbl.Text = message;
			AlertImg.Source = Alert.IcnImg(icon);

			ActionBtn.Text = buttonText;

			this.autoClose = autoClose;
			this.asyncOperation = asyncOperation;
		}

		async System.Threading.Tasks.Task CloseMe()
		{
			if (this.isVisible)
			{
				try
				{
					this.isVisible = false;

					await Navigation.PopModalAsync();
				}
				finally
				{
					// Runs in finally, so the callback still runs if PopModalAsync throws.
					if (this.asyncOperation != null)
					{
						await this.asyncOperation();
					}
				}
			}
		}

		protected override bool OnBackButtonPressed()
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				await CloseMe();
			});

			// Returning true stops the default back navigation, so CloseMe alone closes the page.
			return true;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			isVisible = true;

			if (this.autoClose)
			{
				// One tick closes the alert, so the timer does not repeat.
				Device.StartTimer(TimeSpan.FromSeconds(loginUser.Empresa.CantidadSegundosPopup), () =>
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						await CloseMe();
					});

					return false;
				});
			}
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
		}

		private async void ActionBtn_Clicked(object sender, EventArgs e)
		{
			await CloseMe();
		}
	}
}
