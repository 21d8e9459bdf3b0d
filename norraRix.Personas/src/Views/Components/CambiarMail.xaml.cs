/*
 * A modal page where the signed-in user changes their mail. Completing either entry or pressing
 * the button runs FieldSelecter, which focuses the first empty field or calls Ingresar. Ingresar
 * checks the mail format and the stored password, then sends the new and old mail, encrypted with
 * the certificate code, as headers of a PUT to "sDataLogin". On OK it validates the login again,
 * stores the refreshed user, reloads the certificate and closes.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.Helpers;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;

namespace norraRix.Personas.Views.Components {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CambiarMail : ContentPage {

		/// <summary>
		/// Set on appearing and cleared by the first CloseMe, so the back button and the close tap
		/// cannot pop the modal twice.
		/// </summary>
		private bool isVisible = false;
		public CambiarMail() {
			InitializeComponent();
		}

		protected async override void OnAppearing() {
			base.OnAppearing();
			isVisible = true;
			await Spinner.SpinnerRender(controlGrid, false);
		}

		protected override void OnDisappearing() {
			base.OnDisappearing();
		}

		private async Task CloseMe() {
			if (isVisible) {
				isVisible = false;
				await Navigation.PopModalAsync();
				// After the modal is gone, the detail area shows the profile page.
				App.SetupDetail(new Views.Menu.Perfil());
			}
		}

		protected override bool OnBackButtonPressed() {
			// Returning true cancels the default back navigation, so closing happens only through
			// CloseMe.
			Device.BeginInvokeOnMainThread(async () => { await CloseMe(); });
			return true;
		}

		private async void TapClose(Object sender, EventArgs e) {
			await CloseMe();
		}

		/// <summary>
		/// Checks the mail first, then the password. For example, a filled mail with an empty
		/// password focuses ClaveEntry and sends nothing.
		/// </summary>
		private void FieldSelecter() {
			if (string.IsNullOrWhiteSpace(MailEntry.Text)) {
				MailEntry.Focus();
			} else if (string.IsNullOrWhiteSpace(ClaveEntry.Text)) {
				ClaveEntry.Focus();
			} else {
				Ingresar();
			}
		}

		private async void Ingresar() {
			var tools = App.GetApp().iTools;
			var loginUser = PreferencesHelper.GetLoginUser();

			var Mail = MailEntry.Text;
			var Clave = ClaveEntry.Text;

			MailEntry.Unfocus();
			ClaveEntry.Unfocus();
			ChgButton.Unfocus();

			if (tools.IsValidEmailFormat(Mail)) {
				// The typed password is compared locally with the stored user's, before any
				// network call.
				if (Clave == loginUser.Clave) {
					try {
						if (await App.GetApp().HayInternet()) {
							await Spinner.SpinnerRender(controlGrid, true);

							var apiHelper = App.GetApp().apiHelper;
							var iEncripter = App.GetApp().iEncripter;
							var oCert = await (App.GetApp().MainPage as HomePage).GetCertificado(false);
							var cdc = oCert.CDCertificado;
							var dsm = Mail;
							var odsm = oCert.DSMail;
							// CDC is encrypted with an empty key, while DSM and oDSM use the plain
							// CDC as their key. Null token fields are sent as "".
							var headers = new System.Collections.Generic.Dictionary<string, string>() {
								{ "Access_Token", loginUser.Empresa.ISignConfig.Token.Access_Token ?? "" },
								{ "Refresh_Token", loginUser.Empresa.ISignConfig.Token.Refresh_Token ?? "" },
								{ "Product_Id", string.Format("{0}", (int)loginUser.Empresa.ISignConfig.Token.Product_Id) },
								{ "Version", loginUser.Empresa.ISignConfig.Token.Version ?? "" },
								{ "Origin", loginUser.Empresa.ISignConfig.Token.Origin ?? "" },
								{ "Server", loginUser.Empresa.ISignConfig.Token.Server ?? "" },
								{ "CDC", iEncripter.XE(cdc, "") },
								{ "DSM", iEncripter.XE(dsm, cdc) },
								{ "oDSM", iEncripter.XE(odsm, cdc) },
							};
							var response = await apiHelper.PutAsync("sDataLogin", headers, null);

							if (response.Key == HttpStatusCode.OK) {
								// Logs in again with the stored document and password. The old
								// Iniciada is kept, and Actualizada gets the current time.
								var login = await MainPage.ValidarLogin(string.Format("{0}", loginUser.Documento), loginUser.Clave);

								login.Key.Iniciada = loginUser.Iniciada;
								login.Key.Actualizada = DateTimeConstants.currentArgentinianDateTime();

								PreferencesHelper.SetLoginUser(login.Key);
								loginUser = login.Key;

								await (App.GetApp().MainPage as HomePage).GetCertificado(true);

								await Spinner.SpinnerRender(controlGrid, false);
								await CloseMe();
							} else {
								// A non-OK status is logged with its code and message, and the
								// spinner is hidden again.
								LogHelper.WriteLog($"No actualizó el mail{Environment.NewLine}\tCodigo: {response.Key}{Environment.NewLine}\tMensaje: {response.Value}", true, true);
								await DisplayAlert("Cambio De Datos", "No pudimos actualizar los datos", "OK");
								await Spinner.SpinnerRender(controlGrid, false);
							}
						} else {
							await DisplayAlert("Conectividad", "No hay conexion a internet", "OK");
						}
					} catch (Exception ex) {
						// Any exception is logged and shown as the same failure alert as a
						// rejected update.
						LogHelper.WriteLog($@"Cambiar Mail: '{ex.Message}'", true, true);
						await DisplayAlert("Cambio De Datos", "No pudimos actualizar los datos", "OK");
						await Spinner.SpinnerRender(controlGrid, false);
					}
				} else {
					await DisplayAlert("Cambio De Datos", "La constraseña es incorrecta", "OK");
				}
			} else {
				await DisplayAlert("Cambio De Datos", "El mail es inválido", "OK");
			}
		}

		private void New_Completed(System.Object sender, System.EventArgs e) {
			FieldSelecter();
		}

		private void Clave_Completed(System.Object sender, System.EventArgs e) {
			FieldSelecter();
		}

		private void ChgData(System.Object sender, System.EventArgs e) {
			FieldSelecter();
		}
	}
}
