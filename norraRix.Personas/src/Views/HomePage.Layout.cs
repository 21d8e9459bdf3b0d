/*
 * Builds the master-detail home screen in code and fetches the user's documents through a device
 * cache. InitializeComponent creates the dark menu list, wires its tap handler and the page's
 * Appearing handler, and places a navigation page holding Inicio in the detail pane. GetDocumentos
 * reads the persisted DocumentosPersistedData and either serves it or requests sDocuments from the
 * server. A parsed server answer rewrites that cache with a thirty-minute expiry, and every return
 * hands back the cached list sorted newest first.
 */
#pragma warning disable CA1416

using Dll.Shared.norraRix.MobileApps.Constants;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Newtonsoft.Json;
using jalmeRo._Objetos.iSign;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace norraRix.Personas.Views
{
    public partial class HomePage : MasterDetailPage
    {
        /// <summary>
        /// The menu list is also stored in MainListView, and each of its rows is built by
        /// CrearCeldaMenu through the DataTemplate.
        /// </summary>
        private void InitializeComponent()
        {
            var cellTemplate = new Xamarin.Forms.DataTemplate(CrearCeldaMenu);
            var menuListView = new Xamarin.Forms.ListView();
            var menuPage = new Xamarin.Forms.ContentPage();
            var inicioPage = new norraRix.Personas.Views.Menu.Inicio();
            var detailPage = new Xamarin.Forms.NavigationPage(inicioPage);
            MainListView = menuListView;
            this.SetValue(Xamarin.Forms.Page.TitleProperty, "norraRix");
            this.SetValue(Xamarin.Forms.NavigationPage.HasNavigationBarProperty, false);
            this.SetValue(Xamarin.Forms.VisualElement.BackgroundColorProperty, Xamarin.Forms.Color.White);
            menuPage.SetValue(Xamarin.Forms.Page.TitleProperty, "☰");
            menuPage.SetValue(Xamarin.Forms.VisualElement.BackgroundColorProperty, new Xamarin.Forms.Color(58d / 255, 58d / 255, 91d / 255));
            menuPage.SetValue(Xamarin.Forms.Page.PaddingProperty, new Xamarin.Forms.Thickness(0, 0, 0, 0));
            menuPage.SetValue(Xamarin.Forms.VisualElement.HeightRequestProperty, 45d);
            menuPage.SetValue(Xamarin.Forms.VisualElement.MinimumHeightRequestProperty, 45d);
            menuPage.SetValue(Xamarin.Forms.VisualElement.MinimumWidthRequestProperty, 45d);
            menuPage.SetValue(Xamarin.Forms.VisualElement.WidthRequestProperty, 45d);
            menuListView.SetValue(Xamarin.Forms.VisualElement.BackgroundColorProperty, new Xamarin.Forms.Color(58d / 255, 58d / 255, 91d / 255));
            menuListView.SetValue(Xamarin.Forms.ListView.SeparatorColorProperty, Xamarin.Forms.Color.White);
            menuListView.SetValue(Xamarin.Forms.ListView.SeparatorVisibilityProperty, Xamarin.Forms.SeparatorVisibility.None);
            menuListView.SetValue(Xamarin.Forms.ListView.HasUnevenRowsProperty, true);
            menuListView.SetValue(Xamarin.Forms.VisualElement.OpacityProperty, 150d / 10d);
            menuListView.ItemTapped += MainListView_ItemTapped;
            this.Appearing += Page_Appearing;
            menuListView.SetValue(Xamarin.Forms.ListView.ItemTemplateProperty, cellTemplate);
            menuPage.SetValue(Xamarin.Forms.ContentPage.ContentProperty, menuListView);
            this.Master = menuPage;
            detailPage.SetValue(Xamarin.Forms.VisualElement.BackgroundColorProperty, Xamarin.Forms.Color.White);
            detailPage.SetValue(Xamarin.Forms.NavigationPage.BarBackgroundColorProperty, new Xamarin.Forms.Color(58d / 255, 58d / 255, 91d / 255));
            detailPage.SetValue(Xamarin.Forms.NavigationPage.BarTextColorProperty, Xamarin.Forms.Color.White);
            this.Detail = detailPage;
        }

        /// <summary>
        /// Returns the user's documents newest first by creation date, from the device cache of the
        /// same tipo while it is still valid, when offline, or when the request or parsing fails;
        /// otherwise from the server.
        /// </summary>
        public async Task<List<TB.Objects.Documentos>> GetDocumentos(string tipo = "Todos", bool forceRefresh = false)
        {
            // A missing cache, a missing list or expiry, or a cache saved for another tipo is
            // replaced by an empty one dated a year back, so it counts as expired.
            var persistedData = PreferencesHelper.GetPersistedData(typeof(DocumentosPersistedData)) as DocumentosPersistedData;
            if (persistedData == null || persistedData.Documentos == null || !persistedData.ValidUntil.HasValue || persistedData.Tipo != tipo)
            {
                persistedData = new DocumentosPersistedData() { Tipo = tipo };
                persistedData.Documentos = new List<TB.Objects.Documentos>();
                persistedData.ValidUntil = DateTimeConstants.currentArgentinianDateTime().AddYears(-1);
            }

            try
            {
                // Only a non-empty cache that has not expired is served at once; forceRefresh or
                // an empty list moves on to the online check.
                if (persistedData.Documentos.Count() > 0 && !forceRefresh && persistedData.ValidUntil >= DateTimeConstants.currentArgentinianDateTime())
                {
                    return persistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
                }

                // When offline, the cached list is returned even if it is empty or expired.
                if (!await App.GetApp().HayInternet())
                {
                    return persistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
                }

                var apiHelper = App.GetApp().apiHelper;
                var usuario = PreferencesHelper.GetLoginUser();
                // Null token strings are sent as empty header values, and Product_Id is sent as
                // its integer text.
                var headers = new Dictionary<string, string>
                {
                    { "Access_Token", usuario.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                    { "Refresh_Token", usuario.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                    { "Product_Id", string.Format("{0}", (int)usuario.Empresa.NorraRixConfig.Token.Product_Id) },
                    { "Version", usuario.Empresa.NorraRixConfig.Token.Version ?? "" },
                    { "Origin", usuario.Empresa.NorraRixConfig.Token.Origin ?? "" },
                    { "Server", usuario.Empresa.NorraRixConfig.Token.Server ?? "" }
                };

                string estado = "";
                switch (tipo)
                {
                    case "Pendientes":
                        estado = "2";
                        break;
                    case "Todos":
                        estado = "0";
                        break;
                    default:
                        estado = "";
                        break;
                }

                // The range runs from 20000101 to the first day of next month, so a December date
                // gives FH in January of the following year.
                string query = string.Format("?CDP={0}&CDE={1}&FD={2}&FH={3}",
                    loginUser.CDPersona,
                    estado,
                    "20000101",
                    DateTimeConstants.currentArgentinianDateTime().AddMonths(1).ToString("yyyyMM01"));

                KeyValuePair<HttpStatusCode, string> response = await apiHelper.GetAsync("sDocuments" + query, headers);
                // A status other than OK is logged and the cached list is returned unchanged.
                if (response.Key != HttpStatusCode.OK)
                {
                    LogHelper.WriteLog(string.Format("Al Obtener Documentos{0}\tCodigo: {1}{2}\tMensaje: {3}", Environment.NewLine, response.Key, Environment.NewLine, response.Value), true, true);
                    return persistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
                }

                var documentosPersona = JsonConvert.DeserializeObject<List<Documento_Persona>>(response.Value);
                // A null response leaves the stored cache and its expiry untouched, so the previous
                // documents are returned; an empty one empties it.
                if (documentosPersona != null)
                {
                    var documentos = new List<TB.Objects.Documentos>();
                    foreach (var documentoPersona in documentosPersona)
                    {
                        documentos.Add(new TB.Objects.Documentos(documentoPersona, false));
                    }
                    persistedData.Documentos = documentos;
                    // The new list counts as fresh for thirty minutes, so same-tipo calls in that
                    // window are served from the cache.
                    persistedData.ValidUntil = DateTimeConstants.currentArgentinianDateTime().AddMinutes(30);
                    PreferencesHelper.SetPersistedData(typeof(DocumentosPersistedData), persistedData);
                }

                return persistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
            }
            catch (Exception es)
            {
                // Failures such as a parse error are logged, and the cache as it stood is returned
                // instead of throwing.
                LogHelper.WriteLog("GetDocumentos: '" + es.Message + "'", true, true);
                return persistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
            }
        }
    }
}
