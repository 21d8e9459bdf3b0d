/*
 * A settings and diagnostics page that, on its first appearance, fills controlGrid with read-only
 * rows built in code: connection, device, and, when a user is logged in, session, branch and
 * geolocation data, ending with a map. Rows appear in the order the Add calls run, because each
 * helper appends a new child to controlGrid. The stored login user, read once in the constructor,
 * decides which buttons show and which sections appear. The button handlers share one pattern:
 * show a spinner over mainGrid, ask for confirmation, run a helper, then hide the spinner.
 */
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Constants;
using norraRix.Personas.Extensions;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Menu
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Configuracion : ContentPage
    {
        /// <summary>
        /// Read once when the page is built; actions that change the session create a new page
        /// instead of refreshing this field.
        /// </summary>
        private User loginUser;
        /// <summary>
        /// OnAppearing runs every time the page becomes visible, so this flag stops the rows from
        /// being appended again on later appearances.
        /// </summary>
        private bool hasLoadedData = false;

        public Configuracion()
        {
            InitializeComponent();
            Title = "Configuracion";
            this.loginUser = PreferencesHelper.GetLoginUser();

            // Without a login user, only the close button shows; with one, the renew and the three
            // clean buttons show and close is hidden.
            BtnClose.IsVisible = loginUser == null;
            BtnRenew.IsVisible = loginUser != null;
            BtnCleanInserted.IsVisible = loginUser != null;
            BtnCleanOffline.IsVisible = loginUser != null;
            BtnCleanSpoofed.IsVisible = loginUser != null;
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so the back button never leaves this
        /// page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            if (!hasLoadedData)
            {
                // The flag is set before the first await, so an appearance that happens while the
                // location or map awaits are pending finds it already true and adds nothing.
                hasLoadedData = true;

                #region Conexion
                AddTitleRow("Conexion");
                AddInfoRow("Api Url: ", PreferencesHelper.GetApiUrl());
                AddInfoRow("Api Version: ", PreferencesHelper.GetApiVersion());
                #endregion

                #region Dispositivo
                AddTitleRow("Dispositivo");
                AddInfoRow("Version Aplicacion: ", AppConstants.GetAppVersion());
                AddInfoRow("Fabricante Dispositivo: ", DeviceInfo.Manufacturer);
                AddInfoRow("Modelo Dispositivo: ", DeviceInfo.Model);
                AddInfoRow("Serial Dispositivo: ", AppConstants.GetDeviceSerial());
                AddInfoRow("Sistema Operativo: ", AppConstants.GetDevicePlatform());
                #endregion

                // A logged-out user sees only the connection and device sections; everything below
                // also assumes Sucursal and Empresa are non-null.
                if (loginUser != null)
                {
                    Sucursal sucursal = loginUser.Sucursal;

                    #region Sesion
                    AddTitleRow("Sesion");
                    AddInfoRow("Empresa: ", loginUser.Empresa.DSRazonSocial ?? "");
                    AddInfoRow("Empresa Guid: ", loginUser.Empresa.GuidToken ?? "");
                    AddInfoRow("Sucursal: ", sucursal.DSSucursal ?? "");
                    AddInfoRow("Nombre: ", loginUser.NombreCompleto ?? "");
                    AddInfoRow("Documento: ", $"{loginUser.Documento}");
                    // A certificate date is shown to the second, for example 05/03/2024 14:07:09;
                    // a missing value shows the "Certificado invalido" text instead.
                    AddInfoRow("Validez Certificado: ", loginUser.CertificateValidity == null || !loginUser.CertificateValidity.HasValue ? "Certificado invalido" : loginUser.CertificateValidity.Value.ToString("dd/MM/yyyy HH:mm:ss") ?? "");
                    AddInfoRow("Sesion Iniciada: ", loginUser.Iniciada.ToString("dd/MM/yyyy HH:mm:ss"));
                    AddInfoRow("Sesion Actualizada: ", loginUser.Actualizada.ToString("dd/MM/yyyy HH:mm:ss"));
                    #endregion

                    #region Sucursal
                    AddTitleRow("Sucursal");
                    AddInfoRow("Licencias Habilitadas: ", sucursal.LicenciasHabilitadas ? "Si" : "No");
                    AddInfoRow("Permite Fichar: ", sucursal.PermiteFichar ? "Si" : "No");
                    AddInfoRow("Permite Enrolar: ", sucursal.PermiteEnrolar ? "Si" : "No");
                    AddInfoRow("Permite AutoDetectar Sucursal: ", sucursal.PermiteAutoDetectarSucursal ? "Si" : "No");
                    AddInfoRow("Log: ", sucursal.Log ? "Si" : "No");
                    AddInfoRow("Log Detallado: ", sucursal.LogDetallado ? "Si" : "No");
                    AddInfoRow("Threshold Reconocimiento: ", $"{sucursal.ThresholdReconocimiento}");
                    AddInfoRow("Cantidad Segundos Popup: ", $"{loginUser.Empresa.CantidadSegundosPopup}");

                    AddInfoRow("Geolocalizacion Habilitada: ", sucursal.GeolocalizacionHabilitada() ? "Si" : "No");
                    // A zero latitude or longitude is shown as "Todas" rather than as the number
                    // 0.
                    AddInfoRow("Latitud Habilitada: ", sucursal.LatitudHabilitada == 0 ? "Todas" : $"{sucursal.LatitudHabilitada}");
                    AddInfoRow("Longitud Habilitada: ", sucursal.LongitudHabilitada == 0 ? "Todas" : $"{sucursal.LongitudHabilitada}");
                    AddInfoRow("Precision GeoLocalizacion (mts): ", $"{sucursal.PrecisionGeoLocalizacion}");
                    #endregion

                    if (sucursal.GeolocalizacionHabilitada())
                    {
                        AddTitleRow("Geolocalizacion");
                        LogHelper.WriteLog("Validando Ubicacion", false, true);
                        // The branch's ValidarGPS value is cast straight to the Xamarin.Essentials
                        // accuracy enum and passed to the location helper; the log lines around
                        // the call mark when it started and when it returned.
                        Location loc = await ComponentsHelper.GeoLocation((GeolocationAccuracy)sucursal.ValidarGPS);
                        LogHelper.WriteLog("Valido Ubicacion", false, true);
                        // A location from a mock provider is handled the same as no location, so
                        // both report access as disabled.
                        if (loc == null || loc.IsFromMockProvider)
                        {
                            AddInfoRow("Acceso a geolocalizacion: ", "Deshabilitada");

                            // A fenced map needs both branch coordinates non-zero and a positive
                            // precision; if any is missing, no map is added on this path.
                            if (sucursal.LatitudHabilitada != 0 && sucursal.LongitudHabilitada != 0 && sucursal.PrecisionGeoLocalizacion > 0)
                            {
                                // With no usable device position, the map is centred on the
                                // branch's own coordinates, with 250 as the first argument and
                                // false as the fourth, where the located paths pass true.
                                Map map = await ComponentsHelper.StartMapWithFence(250, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, false, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, sucursal.PrecisionGeoLocalizacion);
                                controlGrid.Children.Add(map);
                            }
                        }
                        else
                        {
                            AddInfoRow("Acceso a geolocalizacion: ", "Habilitada");
                            // With a real position, the device coordinates are shown, and a map is
                            // added in either case below.
                            AddInfoRow("Ubicación: ", ComponentsHelper.GetCoordinatesString(loc.Latitude, loc.Longitude));

                            if (sucursal.LatitudHabilitada != 0 && sucursal.LongitudHabilitada != 0 && sucursal.PrecisionGeoLocalizacion > 0)
                            {
                                // CalculateDistance returns kilometres; multiplying by 1000 turns
                                // it into metres. For example, 0.4 km becomes 400 m, so the first
                                // map argument is 250 + 400 × 1.5 = 850, and it grows the farther
                                // the device is from the branch.
                                double distance = Location.CalculateDistance(sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, loc.Latitude, loc.Longitude, DistanceUnits.Kilometers);
                                distance *= 1000;
                                Map map = await ComponentsHelper.StartMapWithFence(250 + distance * 1.5, loc.Latitude, loc.Longitude, true, sucursal.LatitudHabilitada, sucursal.LongitudHabilitada, sucursal.PrecisionGeoLocalizacion);
                                controlGrid.Children.Add(map);
                            }
                            else
                            {
                                // Without branch coordinates or precision, the map is centred on
                                // the device, with zeros passed for the branch position and
                                // precision.
                                Map map = await ComponentsHelper.StartMapWithFence(250, loc.Latitude, loc.Longitude, true, 0, 0, 0);
                                controlGrid.Children.Add(map);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends a large, bold section heading straight to controlGrid, so it lands after
        /// whatever was added before it.
        /// </summary>
        private void AddTitleRow(string titulo)
        {
            double size = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            Label tituloLabel = new Label
            {
                Text = titulo,
                TextColor = Color.Black,
                FontSize = size,
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(0),
            };
            controlGrid.Children.Add(tituloLabel);
        }

        /// <summary>
        /// Builds one horizontal row, with a bold label followed by a plain value label, both at
        /// the small named font size, and appends it to controlGrid.
        /// </summary>
        private void AddInfoRow(string titulo, string data)
        {
            double size = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            Label tituloLabel = new Label
            {
                Text = titulo,
                TextColor = Color.Black,
                FontSize = size,
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Padding = new Thickness(0),
            };
            Label dataLabel = new Label
            {
                Text = data,
                TextColor = Color.Black,
                FontSize = size,
                FontAttributes = FontAttributes.None,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Padding = new Thickness(0),
            };
            // A fixed 40-unit height keeps rows even. InputTransparent lets taps pass through the
            // row, since it only shows text.
            StackLayout infoLayout = new StackLayout()
            {
                Padding = new Thickness(5, 2, 5, 2),
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                BackgroundColor = Color.Transparent,
                InputTransparent = true,
                Margin = new Thickness(0, 0, 0, 0),
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 40,
            };
            infoLayout.Children.Add(tituloLabel);
            infoLayout.Children.Add(dataLabel);
            controlGrid.Children.Add(infoLayout);
        }

        private string GetExpressionConfigString(ExpressionConfig expressionConfig)
        {
            return $"Redondeo: {expressionConfig.RoundUpValue}{Environment.NewLine}" +
                $"Diferencia: {expressionConfig.Difference}";
        }

        #region Evt Buttons
        private async void BtnPermisos_Clicked(object sender, EventArgs e)
        {
            // Only asks the helper to check permissions; nothing on the page changes afterwards.
            await ComponentsHelper.CheckAllPermissions();
        }

        private async void ChangeApiUrl(object sender, EventArgs e)
        {
            // Every handler below shows the spinner over mainGrid first and hides it at the end,
            // passing 1000 on the hide call.
            await Spinner.SpinnerRender(mainGrid, true);
            // The prompt starts with the current URL; a cancel returns null, which is reported as
            // no data entered.
            string newApiUrl = await this.DisplayPromptAsync("Cambiar Api Url", "Ingrese el nuevo endpoint", "OK", "Cancelar", PreferencesHelper.GetApiUrl(), -1, Keyboard.Text);
            if (newApiUrl == null)
            {
                await this.DisplayAlert("Cambiar Api Url", "No ha ingresado ningun dato", "OK");
            }
            else
            {
                // Only an absolute, well-formed URI reaches the confirmation step; relative or
                // malformed text is rejected and nothing is stored.
                if (!Uri.IsWellFormedUriString(newApiUrl, UriKind.Absolute))
                    await this.DisplayAlert("Cambiar Api Url", "No ha proveido una url valida", "OK");
                else
                {
                    bool answer = await this.DisplayAlert("Cambiar Api Url", "Confirma que desea cambiar la url a " + newApiUrl + "?", "Si", "No");
                    if (answer)
                    {
                        // Only the stored preference changes; the Api Url row already on this page
                        // keeps showing the old value.
                        PreferencesHelper.SetApiUrl(newApiUrl);
                        await this.DisplayAlert("Cambiar Api Url", "Proceso finalizado correctamente", "OK");
                    }
                }
            }
            await Spinner.SpinnerRender(mainGrid, false, 1000);
        }

        private async void UploadLogs(object sender, EventArgs e)
        {
            await Spinner.SpinnerRender(mainGrid, true);
            bool answer = await this.DisplayAlert("Subir Logs", "Confirma que desea subir los logs de soporte?", "Si", "No");
            if (answer)
            {
                if (loginUser != null)
                {
                    // With a session, the logs are uploaded under the user's own company and
                    // branch.
                    await LogHelper.UploadToS3(loginUser.Empresa, loginUser.Sucursal);
                }
                else
                {
                    Empresa empresa = new Empresa();
                    empresa.CDEmpresa = 0;
                    empresa.DSRazonSocial = "SYSTEM";
                    Sucursal sucursal = new Sucursal { CDSucursal = 0 };
                    await LogHelper.UploadToS3(empresa, sucursal);
                }
            }
            await Spinner.SpinnerRender(mainGrid, false, 1000);
        }

        private async void CleanLogs(object sender, EventArgs e)
        {
            await Spinner.SpinnerRender(mainGrid, true);
            bool answer = await this.DisplayAlert("Limpiar Logs", "Confirma que desea vaciar los logs?", "Si", "No");
            if (answer)
            {
                // Clearing logs needs no session, unlike the three movement-clearing handlers,
                // whose buttons are shown only when a user is logged in.
                LogHelper.CleanLogs();
            }
            await Spinner.SpinnerRender(mainGrid, false, 1000);
        }

        private async void CleanInserted(object sender, EventArgs e)
        {
            await Spinner.SpinnerRender(mainGrid, true);
            bool answer = await this.DisplayAlert("Limpiar Movimientos", "Confirma que desea vaciar los movimientos insertados?", "Si", "No");
            if (answer)
            {
                // Inserted, offline and spoofed movements each have their own helper; every clean
                // call is gated by its own confirmation dialog.
                InsertedMovementHelper.Clean();
            }
            await Spinner.SpinnerRender(mainGrid, false, 1000);
        }

        private async void CleanOffline(object sender, EventArgs e)
        {
            await Spinner.SpinnerRender(mainGrid, true);
            bool answer = await this.DisplayAlert("Limpiar Movimientos", "Confirma que desea vaciar los movimientos offline?", "Si", "No");
            if (answer)
            {
                OfflineMovementHelper.Clean();
            }
            await Spinner.SpinnerRender(mainGrid, false, 1000);
        }

        private async void CleanSpoofed(object sender, EventArgs e)
        {
            await Spinner.SpinnerRender(mainGrid, true);
            bool answer = await this.DisplayAlert("Limpiar Movimientos", "Confirma que desea vaciar los movimientos corruptos?", "Si", "No");
            if (answer)
            {
                SpoofedMovementHelper.Clean();
            }
            await Spinner.SpinnerRender(mainGrid, false, 1000);
        }

        private async void RenewSession(object sender, EventArgs e)
        {
            await Spinner.SpinnerRender(mainGrid, true);
            bool answer = await this.DisplayAlert("Renovar Sesión", "Confirma que desea renovar la sesión?", "Si", "No");
            if (answer)
            {
                // When the check reports success, the detail is replaced with a new Configuracion,
                // whose constructor reads the login user again, so the buttons and rows reflect
                // the renewed session; the spinner hide after this still targets this page.
                if (await MainPage.CheckAndUpdateUser())
                    App.SetupDetail(new Configuracion());
            }
            await Spinner.SpinnerRender(mainGrid, false, 1000);
        }

        private async void ClearEnrolment(object sender, EventArgs e)
        {
        }

        private async void CloseMe(object sender, EventArgs e)
        {
            // Closes the page by popping it from the modal stack, the way out when the back button
            // is blocked.
            await App.PopModalAsync();
        }
        #endregion
    }
}
