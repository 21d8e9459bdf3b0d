/*
 * A modal page that lets the logged-in user change their password. Each entry's Completed event
 * and the button handler call FieldSelecter, which focuses the first empty entry and calls
 * Ingresar only once all three are filled. Ingresar checks the new password against the app's
 * rules, against the confirmation and checks the old one against the stored login, then sends a
 * PUT to "sCertificadoOps" with token headers and values built by iEncripter.XE. On success it
 * stores the new password, logs in again, fetches the certificate again and closes; isVisible
 * makes sure the modal is popped only once.
 */
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Plugin.DeviceInfo;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CambiarClave : ContentPage
	{
		/// <summary>
		/// Set in OnAppearing and cleared by the first CloseMe, so a back press and a close tap
		/// arriving together pop the modal a single time.
		/// </summary>
		private bool isVisible = false;

		public CambiarClave()
		{
			InitializeComponent();
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			isVisible = true;
			await Spinner.SpinnerRender(controlGrid, false);
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
		}

		/// <summary>
		/// The flag is cleared before the await, so a second call made while the pop is still
		/// running does nothing; after the pop the detail is replaced with the profile page.
		/// </summary>
		async Task CloseMe()
		{
			if (isVisible)
			{
				isVisible = false;
				await Navigation.PopModalAsync();
				App.SetupDetail(new Menu.Perfil());
			}
		}

		protected override bool OnBackButtonPressed()
		{
			// OnBackButtonPressed must return at once, so the asynchronous close is queued on the
			// main thread instead of awaited here.
			Device.BeginInvokeOnMainThread(async () =>
			{
				await CloseMe();
			});
			return true; //This to diseabled backbutton
		}

		private async void TapClose(object sender, EventArgs e)
		{
			await CloseMe();
		}

		/// <summary>
		/// Checks the old, new and confirmation entries in that order; for example, with the old
		/// one filled and the new one blank, focus moves to nClaveEntry and nothing is submitted.
		/// </summary>
		void FieldSelecter()
		{
			if (string.IsNullOrWhiteSpace(oClaveEntry.Text))
			{
				oClaveEntry.Focus();
				return;
			}
			if (string.IsNullOrWhiteSpace(nClaveEntry.Text))
			{
				nClaveEntry.Focus();
				return;
			}
			if (string.IsNullOrWhiteSpace(cClaveEntry.Text))
			{
				cClaveEntry.Focus();
				return;
			}
			Ingresar();
		}

		async void Ingresar()
		{
			// All inputs lose focus before any alert or request runs.
			oClaveEntry.Unfocus();
			nClaveEntry.Unfocus();
			cClaveEntry.Unfocus();
			ChgButton.Unfocus();

			TB.Tools iTools = App.GetApp().iTools;

			string msg = "Evaluando"; User loginUser = PreferencesHelper.GetLoginUser();
			// Each failed check shows an alert and returns before any network call: a rule failure
			// clears both new entries, a mismatch clears only the confirmation, and a wrong old
			// password clears only that entry.
			if (!iTools.ValidarClave(nClaveEntry.Text, out msg))
			{
				await DisplayAlert("Cambio De Datos", "La Clave no cumple los requerimientos mínimos", "OK");
				nClaveEntry.Text = "";
				cClaveEntry.Text = "";
				return;
			}

			if (nClaveEntry.Text != cClaveEntry.Text)
			{
				await DisplayAlert("Cambio De Datos", "Las claves no coinciden", "OK");
				cClaveEntry.Text = "";
				return;
			}

			if (oClaveEntry.Text != loginUser.Clave)
			{
				await DisplayAlert("Cambio De Datos", "La constraseña anterior es incorrecta", "OK");
				oClaveEntry.Text = "";
				return;
			}

			// Any exception, including the HomePage cast below, is logged and the spinner hidden,
			// leaving the page open.
			try
			{
				if (!await App.GetApp().HayInternet())
				{
					await DisplayAlert("Conectividad", "No hay conexion a internet", "OK");
					return;
				}

				await Spinner.SpinnerRender(controlGrid, true);

				var apiHelper = App.GetApp().apiHelper;
				var iEncripter = App.GetApp().iEncripter;

				var cert = await ((HomePage)App.GetApp().MainPage).GetCertificado();
				string ePass = nClaveEntry.Text;
				// Each value is chained from the previous key material: the company GUID with the
				// access token, the document with the GUID, the new password with the document,
				// and both certificate fields with the new password.
				var tASe = iEncripter.XE(loginUser.Empresa.GuidToken, loginUser.Empresa.ISignConfig.Token.Access_Token);
				var iDe = iEncripter.XE(string.Format("{0}", loginUser.Documento), loginUser.Empresa.GuidToken);
				var PW = iEncripter.XE(ePass, string.Format("{0}", loginUser.Documento));
				var cDoc = cert.CDCertificado;
				var cD = iEncripter.XE(cDoc, ePass);
				var dM = iEncripter.XE(cert.DSMail, ePass);

				// Null token fields are sent as empty strings.
				var aHeaders = new Dictionary<string, string> {
					{ "Access_Token", loginUser.Empresa.ISignConfig.Token.Access_Token ?? "" },
					{ "Refresh_Token", loginUser.Empresa.ISignConfig.Token.Refresh_Token ?? "" },
					{ "Product_Id", string.Format("{0}", loginUser.Empresa.ISignConfig.Token.Product_Id) },
					{ "Version", loginUser.Empresa.ISignConfig.Token.Version ?? "" },
					{ "Origin", loginUser.Empresa.ISignConfig.Token.Origin ?? "" },
					{ "Server", loginUser.Empresa.ISignConfig.Token.Server ?? "" },
					{ "ATE", tASe },//tASe
					{ "IDT", iDe },//iDe
					{ "DSM", dM },//dM
					{ "PWD", PW },//PW
					{ "CDD", cD } };//cD

				var rsp = await apiHelper.PutAsync("sCertificadoOps", aHeaders);
				// On a non-OK status the code and message are logged and the page stays open so
				// the user can retry.
				if (rsp.Key != HttpStatusCode.OK)
				{
					LogHelper.WriteLog(string.Format("No actualizó la clave{0}\tCodigo: {1}{0}\tMensaje: {2}", Environment.NewLine, rsp.Key, rsp.Value), true , true);
					await DisplayAlert("Cambio De Datos", "No pudimos actualizar los datos", "OK");
					await Spinner.SpinnerRender(controlGrid, false);
				}
				else
				{
					// The server has the new password now, so the stored login takes it before anything else can fail
					loginUser.Clave = ePass;
					PreferencesHelper.SetLoginUser(loginUser);
					// Logs in again with the new password, keeps the earlier Iniciada value,
					// stamps Actualizada and stores the result over the login saved just above.
					var loginNow = await MainPage.ValidarLogin(string.Format("{0}", loginUser.Documento), ePass);
					loginNow.Key.Iniciada = loginUser.Iniciada;
					loginNow.Key.Actualizada = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime();
					PreferencesHelper.SetLoginUser(loginNow.Key);
					loginUser = loginNow.Key;

					aHeaders = new Dictionary<string, string> {
						{ "Access_Token", loginUser.Empresa.ISignConfig.Token.Access_Token ?? "" },
						{ "Refresh_Token", loginUser.Empresa.ISignConfig.Token.Refresh_Token ?? "" },
						{ "Product_Id", string.Format("{0}", loginUser.Empresa.ISignConfig.Token.Product_Id) },
						{ "Version", loginUser.Empresa.ISignConfig.Token.Version ?? "" },
						{ "Origin", loginUser.Empresa.ISignConfig.Token.Origin ?? "" },
						{ "Server", loginUser.Empresa.ISignConfig.Token.Server ?? "" },
						{ "PWD", iEncripter.XE(ePass, string.Format("{0}", loginUser.Documento))}//PW
					};

					// Fetches the certificate again, this time passing true.
					cert = await ((HomePage)App.GetApp().MainPage).GetCertificado(true);

					await Spinner.SpinnerRender(controlGrid, false);

					await CloseMe();
				}
			}
			catch (Exception ex)
			{
				LogHelper.WriteLog("Cambiar Clave: '" + ex.Message + "'", true, true);
				await Spinner.SpinnerRender(controlGrid, false);
			}
		}

		/// <summary>
		/// All three handlers share FieldSelecter, so finishing any entry either moves to the next
		/// empty one or submits.
		/// </summary>
		void New_Completed(object sender, System.EventArgs e)
		{
			FieldSelecter();
		}

		void Clave_Completed(object sender, System.EventArgs e)
		{
			FieldSelecter();
		}
		void ChgData(object sender, System.EventArgs e)
		{
			FieldSelecter();
		}
	}
}
