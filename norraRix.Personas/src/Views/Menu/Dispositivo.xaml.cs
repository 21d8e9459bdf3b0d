/*
 * Builds a read-only summary of the device, the logged-in session and the sucursal configuration
 * as rows in controlGrid, and keeps the hardware back button from leaving the page. OnAppearing
 * fills the grid once, and rows appear in the order AddTitleRow and AddInfoRow are called. If the
 * sucursal has geolocation enabled, it awaits a location fix and then appends a map. A hidden tap
 * sequence opens Configuracion after a support login check. RenewSession refreshes the user and
 * replaces the page with a new instance so the rows show the new data.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using norraRix.Personas.Constants;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Dll.Shared.norraRix.MobileApps.Constants;

namespace norraRix.Personas.Views.Menu
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Dispositivo : ContentPage
	{
		/// <summary>
		/// Read once in the constructor. OnAppearing reads its Empresa and Sucursal directly, so a
		/// logged-in user must be stored before this page appears.
		/// </summary>
		readonly User loginUser;
		/// <summary>
		/// Holds the time of the last tap and the tap count for the hidden gesture. Null means no
		/// sequence is in progress.
		/// </summary>
		private KeyValuePair<DateTime, int>? configClicks = null;
		/// <summary>
		/// OnAppearing runs every time the page is shown, so without this flag each visit would
		/// append the whole set of rows again.
		/// </summary>
		private bool hasLoadedData;

		public Dispositivo()
		{
			InitializeComponent();

			Title = "Dispositivo";

			loginUser = PreferencesHelper.GetLoginUser();

			configClicks = null;
		}

		/// <summary>
		/// Returning true consumes the back press, so the hardware back button never leaves this
		/// page.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			return true;
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			if (!hasLoadedData)
			{
				// Set before the first await so that a second OnAppearing during the location wait
				// cannot start a second build.
				hasLoadedData = true;

				AddTitleRow("Dispositivo");

				AddInfoRow("Version Aplicacion: ", AppConstants.GetAppVersion());
				AddInfoRow("Fabricante Dispositivo: ", DeviceInfo.Manufacturer);
				AddInfoRow("Modelo Dispositivo: ", DeviceInfo.Model);
				AddInfoRow("Serial Dispositivo: ", AppConstants.GetDeviceSerial());
				AddInfoRow("Sistema Operativo: ", AppConstants.GetDevicePlatform());

				AddTitleRow("Sesion");

				var sucursal = loginUser.Sucursal;

				AddInfoRow("Empresa: ", $"{loginUser.Empresa.DSRazonSocial}");
				AddInfoRow("Sucursal: ", $"{sucursal.DSSucursal}");
				AddInfoRow("Nombre: ", $"{loginUser.NombreCompleto}");
				AddInfoRow("Documento: ", $"{loginUser.Documento}");
				AddInfoRow("Validez Certificado: ", $"{loginUser.CertificateValidity?.ToString("dd/MM/yyyy HH:mm:ss") ?? "Certificado invalido"}");
				AddInfoRow("Sesion Iniciada: ", $"{loginUser.Iniciada.ToString("dd/MM/yyyy HH:mm:ss")}");
				AddInfoRow("Sesion Actualizada: ", $"{loginUser.Actualizada.ToString("dd/MM/yyyy HH:mm:ss")}");

				AddTitleRow("Configuracion");

				AddInfoRow("Licencias Habilitadas: ", sucursal.LicenciasHabilitadas ? "Si" : "No");
				AddInfoRow("Permite Fichar: ", sucursal.PermiteFichar ? "Si" : "No");
				AddInfoRow("Permite Enrolar: ", sucursal.PermiteEnrolar ? "Si" : "No");
				AddInfoRow("Permite AutoDetectar Sucursal: ", sucursal.PermiteAutoDetectarSucursal ? "Si" : "No");

				AddInfoRow("Geolocalizacion Habilitada: ", $"{(sucursal.GeolocalizacionHabilitada() ? "Si" : "No")}");
				// A stored coordinate of 0 is shown as "Todas", with no fixed point. The map
				// blocks below also require both coordinates to be nonzero.
				AddInfoRow("Latitud Habilitada: ", $"{(sucursal.LatitudHabilitada == 0 ? "Todas" : $"{sucursal.LatitudHabilitada}")}");
				AddInfoRow("Longitud Habilitada: ", $"{(sucursal.LongitudHabilitada == 0 ? "Todas" : $"{sucursal.LongitudHabilitada}")}");

				AddInfoRow("Precision GeoLocalizacion (mts): ", $"{sucursal.PrecisionGeoLocalizacion}");

				if (sucursal.GeolocalizacionHabilitada())
				{
					AddTitleRow("Geolocalizacion");

					LogHelper.WriteLog("Validando Ubicacion", false, true);

					// ValidarGPS is cast directly to GeolocationAccuracy, so its stored number
					// must match a member of that enum.
					var location = await ComponentsHelper.GeoLocation((GeolocationAccuracy)sucursal.ValidarGPS);

					LogHelper.WriteLog("Valido Ubicacion", false, true);

					// A fix from a mock provider is treated the same as no fix. Access is reported
					// as disabled, and the map is centred on the sucursal point with the fourth
					// argument false instead of the device position.
					if (location == null || location.IsFromMockProvider)
					{
						AddInfoRow("Acceso a geolocalizacion: ", "Deshabilitada");
						// The fence map is drawn only when the sucursal has both coordinates and a
						// positive precision.
						if (sucursal.LatitudHabilitada != 0 && sucursal.LongitudHabilitada != 0 && sucursal.PrecisionGeoLocalizacion > 0)
						{
							var mapaGeo = await ComponentsHelper.StartMapWithFence(250, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, false, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, sucursal.PrecisionGeoLocalizacion);
							controlGrid.Children.Add(mapaGeo);
						}
					}
					else
					{
						AddInfoRow("Acceso a geolocalizacion: ", "Habilitada");
						AddInfoRow("Ubicación: ", ComponentsHelper.GetCoordinatesString(location.Latitude, location.Longitude));

						if (sucursal.LatitudHabilitada != 0 && sucursal.LongitudHabilitada != 0 && sucursal.PrecisionGeoLocalizacion > 0)
						{
							double dist = 0;
							// Location.CalculateDistance returns kilometres, and the next line
							// converts them to metres. The first StartMapWithFence argument then
							// grows by 1.5 times that distance. For example, 0.4 km becomes 400 m,
							// which gives 250 + 600 = 850.
							dist = Xamarin.Essentials.Location.CalculateDistance(sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, location.Latitude, location.Longitude, DistanceUnits.Kilometers);//Kilometros, si esta en 0, es de la misma ubicacion
							dist = dist * 1000;
							var mapaGeo = await ComponentsHelper.StartMapWithFence(250 + (dist * 1.5), location.Latitude, location.Longitude, true, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, sucursal.PrecisionGeoLocalizacion);
							controlGrid.Children.Add(mapaGeo);
						}
						else
						{
							// Without a configured point, the map shows only the device position
							// and passes zeros for the fence.
							var mapaGeo = await ComponentsHelper.StartMapWithFence(250, location.Latitude, location.Longitude, true, 0, 0, 0);
							controlGrid.Children.Add(mapaGeo);
						}
					}
				}
			}
		}

		/// <summary>
		/// Appends one bold, medium-size section heading as a single label in controlGrid.
		/// </summary>
		void AddTitleRow(string titulo)
		{
			//Title
			var smallFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
			var detaillabel = new Label();
			detaillabel.Text = titulo;
			detaillabel.TextColor = Color.Black;
			detaillabel.FontSize = smallFontSize;
			detaillabel.FontAttributes = Xamarin.Forms.FontAttributes.Bold;
			detaillabel.BackgroundColor = Color.Transparent;
			detaillabel.VerticalOptions = LayoutOptions.CenterAndExpand;
			detaillabel.HorizontalOptions = LayoutOptions.Center;
			detaillabel.VerticalTextAlignment = TextAlignment.Center;
			detaillabel.HorizontalTextAlignment = TextAlignment.Start;
			detaillabel.Padding = new Thickness(5, 2, 5, 2);
			detaillabel.Margin = new Thickness(0, 0, 0, 0);
			controlGrid.Children.Add(detaillabel);
		}

		/// <summary>
		/// Appends a horizontal row with a bold caption label followed by a plain value label,
		/// fixed at height 40. InputTransparent lets taps pass through the row.
		/// </summary>
		void AddInfoRow(string titulo, string data)
        {
			//Title
			var smallFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
			var detaillabel = new Label();
			detaillabel.Text = titulo;
			detaillabel.TextColor = Color.Black;
			detaillabel.FontSize = smallFontSize;
			detaillabel.FontAttributes = Xamarin.Forms.FontAttributes.Bold;
			detaillabel.BackgroundColor = Color.Transparent;
			detaillabel.VerticalOptions = LayoutOptions.CenterAndExpand;
			detaillabel.HorizontalOptions = LayoutOptions.Start;
			detaillabel.VerticalTextAlignment = TextAlignment.Center;
			detaillabel.HorizontalTextAlignment = TextAlignment.Start;
			detaillabel.Padding = new Thickness(0, 0, 0, 0);

			//Data
			var smallFontSize2 = Device.GetNamedSize(NamedSize.Small, typeof(Label));
			var detaillabel2 = new Label();
			detaillabel2.Text = data;
			detaillabel2.TextColor = Color.Black;
			detaillabel2.FontSize = smallFontSize2;
			detaillabel2.FontAttributes = Xamarin.Forms.FontAttributes.None;
			detaillabel2.BackgroundColor = Color.Transparent;
			detaillabel2.VerticalOptions = LayoutOptions.CenterAndExpand;
			detaillabel2.HorizontalOptions = LayoutOptions.Start;
			detaillabel2.VerticalTextAlignment = TextAlignment.Center;
			detaillabel2.HorizontalTextAlignment = TextAlignment.Start;
			detaillabel2.Padding = new Thickness(0, 0, 0, 0);

			var labelControl = new StackLayout();
			labelControl.BackgroundColor = Color.Transparent;
			labelControl.VerticalOptions = LayoutOptions.StartAndExpand;
			labelControl.HorizontalOptions = LayoutOptions.FillAndExpand;
			labelControl.Padding = new Thickness(5, 2, 5, 2);
			labelControl.Spacing = 0;
			labelControl.InputTransparent = true;
			labelControl.Margin = new Thickness(0, 0, 0, 0);
			labelControl.Orientation = StackOrientation.Horizontal;
			labelControl.HeightRequest = 40;

			labelControl.Children.Add(detaillabel);
			labelControl.Children.Add(detaillabel2);

			controlGrid.Children.Add(labelControl);
		}

        /// <summary>
        /// Triggers the app-wide permission check. The page is not rebuilt afterwards.
        /// </summary>
        async void BtnPermisos_Clicked(object sender, EventArgs e)
        {
			await ComponentsHelper.CheckAllPermissions();
        }

		/// <summary>
		/// Each tap is timed against the previous tap, not the first one. Taps 1 to 4 store counts
		/// 1 to 4, and a gap of more than 2 seconds restarts the count at 1. The fifth quick tap
		/// falls through to the login check.
		/// </summary>
		async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
		{
			if(configClicks == null){
				configClicks = new KeyValuePair<DateTime, int>(DateTimeConstants.currentArgentinianDateTime(), 1);
				return;
			}
			var diff = DateTimeConstants.currentArgentinianDateTime() - configClicks.Value.Key;
			if(diff.TotalSeconds > 2){
				configClicks = new KeyValuePair<DateTime, int>(DateTimeConstants.currentArgentinianDateTime(), 1);
				return;
			}else if(configClicks.Value.Value < 4){
				configClicks = new KeyValuePair<DateTime, int>(DateTimeConstants.currentArgentinianDateTime(), configClicks.Value.Value + 1);
				return;
			}

			// Cleared before the await, so a failed support login needs a fresh five-tap sequence.
			configClicks = null;

			if(await App.IsSoporteLoginValid(this))
			{
				App.SetupDetail(new Configuracion());
			}
		}

        async void RenewSession(object sender, EventArgs e)
        {
			// The spinner covers mainGrid while the confirmation dialog is open. It is hidden on
			// this page at the end whatever the answer, even after a new Dispositivo has replaced
			// it as the detail page.
			await Spinner.SpinnerRender(mainGrid, true, 0);
			if(await DisplayAlert("Renovar Sesión", $"Confirma que desea renovar la sesión?", "Si", "No"))
			{
				if (await MainPage.CheckAndUpdateUser()){
					App.SetupDetail(new Dispositivo());
				}
			}
			await Spinner.SpinnerRender(mainGrid, false, 0);
		}
	}
}
