/*
 * Both methods fetch lists for the logged-in person through a persisted cache that lasts 30
 * minutes: they load the stored data, or start with an empty list already expired. The cached list
 * is returned as is when it is fresh, or when there is no internet. Otherwise the method calls the
 * API with the login token headers and replaces and persists the cache on success. Any non-OK
 * reply or exception is logged and falls back to the cached list. Every result is sorted newest
 * first, and GetLicencias also ties its cache to the requested tipo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dll.Shared.norraRix.MobileApps;
using Dll.Shared.norraRix.MobileApps.Constants;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Newtonsoft.Json;
using jalmeRo._Objetos.norraRix;
using jalmeRo._Objetos.iSign;
using TB.Objects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static norraRix.Personas.Constants.PreferenciasConstants;

namespace norraRix.Personas.Views
{
	public partial class HomePage : MasterDetailPage
	{
        public async Task<List<Documentos>> GetDocumentosForUpload(bool forceRefresh = false)
        {
            // If nothing is stored, the stored object is another type, or its list or expiry is
            // null, a fresh empty cache is built so the rest of the method can use it without null
            // checks.
            if (!(Helpers.PreferencesHelper.GetPersistedData(typeof(DocumentosForUploadPersistedData)) is DocumentosForUploadPersistedData documentosPersistedData) ||
                documentosPersistedData.Documentos == null || documentosPersistedData.ValidUntil == null)
            {
                documentosPersistedData = new DocumentosForUploadPersistedData();
                documentosPersistedData.Documentos = new List<Documentos>();
                // The expiry is set a year back, so a seeded cache counts as stale and stays stale
                // if the server reply keeps it unchanged.
                documentosPersistedData.ValidUntil = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddYears(-1);
            }

            try
            {
                // A cached list is used only when it has items, the caller did not force a
                // refresh, and its expiry is still ahead of the current Argentinian time.
                if (documentosPersistedData.Documentos.Count() > 0 && !forceRefresh &&
                    documentosPersistedData.ValidUntil >= Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime())
                {
                    return documentosPersistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
                }

                // With no connection, whatever the cache holds is returned, even if it is expired
                // or empty.
                if (!(await App.GetApp().HayInternet()))
                {
                    return documentosPersistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
                }

                var oTools = App.GetApp().iTools;
                var apiHelper = App.GetApp().apiHelper;
                var encripter = App.GetApp().iEncripter;

                var user = Helpers.PreferencesHelper.GetLoginUser();

                // The header keys come from nameof, so they are the property names such as
                // Access_Token. Null token values are sent as empty strings, and Product_Id is
                // sent as its integer value.
                var headers = new Dictionary<string, string>()
                {
                    { nameof(user.Empresa.NorraRixConfig.Token.Access_Token), user.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                    { nameof(user.Empresa.NorraRixConfig.Token.Refresh_Token), user.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                    { nameof(user.Empresa.NorraRixConfig.Token.Product_Id), string.Format("{0}", (int)user.Empresa.NorraRixConfig.Token.Product_Id) },
                    { nameof(user.Empresa.NorraRixConfig.Token.Version), user.Empresa.NorraRixConfig.Token.Version ?? "" },
                    { nameof(user.Empresa.NorraRixConfig.Token.Origin), user.Empresa.NorraRixConfig.Token.Origin ?? "" },
                    { nameof(user.Empresa.NorraRixConfig.Token.Server), user.Empresa.NorraRixConfig.Token.Server ?? "" },
                };

                // The person code comes from loginUser rather than from the user read just above.
                var parametros = string.Format("?CDP={0}", loginUser.CDPersona);

                // A default CancellationToken can never be cancelled, so the request runs until
                // apiHelper returns.
                var returns = await apiHelper.GetAsync("sDocuments" + parametros, headers, new System.Threading.CancellationToken());

                // On a non-OK status, the code and body are logged and the cache is returned
                // unchanged without being persisted.
                if (returns.Key != System.Net.HttpStatusCode.OK)
                {
                    LogHelper.WriteLog($"Al Obtener Documentos Para Subir{Environment.NewLine}\tCodigo: {returns.Key}{Environment.NewLine}\tMensaje: {returns.Value}", true, true);

                    return documentosPersistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
                }

                // A body of the JSON literal null deserializes to null. That case goes to the
                // branch below.
                var DocumentosUpserver = JsonConvert.DeserializeObject<List<Documento_Persona>>(returns.Value);

                // A null reply keeps the previous cache and its expiry. An empty server answer
                // empties it, so a document just sent leaves the list.
                if (DocumentosUpserver != null)
                {
                    var lstDocumentosUpserver = new List<Documentos>();
                    foreach (var item in DocumentosUpserver)
                    {
                        // Each server record is wrapped with false as the second constructor
                        // argument.
                        var doc = new Documentos(item, false);
                        lstDocumentosUpserver.Add(doc);
                    }
                    documentosPersistedData.Documentos = lstDocumentosUpserver;
                    // A successful fetch makes the cache valid for 30 minutes. For example, a
                    // fetch at 10:00 is reused until 10:30, unless a refresh is forced.
                    documentosPersistedData.ValidUntil = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddMinutes(30);

                    // The cache is persisted only here, so failed or offline calls never overwrite
                    // what is stored.
                    Helpers.PreferencesHelper.SetPersistedData(typeof(DocumentosForUploadPersistedData), documentosPersistedData);
                }

                return documentosPersistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
            }
            catch (Exception ex)//error al traer Documentos
            {
                // Any exception, including one from parsing or sorting, is logged, and the method
                // then returns the in-memory cache as it stood.
                LogHelper.WriteLog($"GetDocumentosForUpload: '{ex.Message}'", true, true);

                return documentosPersistedData.Documentos.OrderByDescending(o => o.Documento.DTFechaCreacion.Value).ToList();
            }
        }

        /// <summary>
        /// Same cache-then-server flow as the document list, for leave requests, newest first by
        /// request date. The cache holds the list of the tipo it was fetched for; a call for the
        /// other tipo starts without it.
        /// </summary>
        public async Task<List<Licencias>> GetLicencias(string tipo, bool forceRefresh)
        {
            // A stored cache for a different tipo is thrown away here. On success it is
            // overwritten in storage, so only one tipo is cached at a time.
            if (!(Helpers.PreferencesHelper.GetPersistedData(typeof(LicenciasPersistedData)) is LicenciasPersistedData licenciasPersistedData) ||
                licenciasPersistedData.Licencias == null || licenciasPersistedData.ValidUntil == null || licenciasPersistedData.Tipo != tipo)
            {
                licenciasPersistedData = new LicenciasPersistedData() { Tipo = tipo };
                licenciasPersistedData.Licencias = new List<Licencias>();
                licenciasPersistedData.ValidUntil = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddYears(-1);
            }

            try
            {
                // Served only when non-empty, not forced and unexpired.
                if (licenciasPersistedData.Licencias.Count() > 0 && !forceRefresh &&
                    licenciasPersistedData.ValidUntil >= Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime())
                {
                    return licenciasPersistedData.Licencias.OrderByDescending(o => o.Licencia.DTFechaSolicito.Value).ToList();
                }

                // Offline calls return the cache, which is empty if the tipo has just changed.
                if (!(await App.GetApp().HayInternet()))
                {
                    return licenciasPersistedData.Licencias.OrderByDescending(o => o.Licencia.DTFechaSolicito.Value).ToList();
                }

                var oTools = App.GetApp().iTools;
                var apiHelper = App.GetApp().apiHelper;
                var encripter = App.GetApp().iEncripter;

                var user = Helpers.PreferencesHelper.GetLoginUser();

                var headers = new Dictionary<string, string>()
                {
                    { nameof(user.Empresa.NorraRixConfig.Token.Access_Token), user.Empresa.NorraRixConfig.Token.Access_Token ?? "" },
                    { nameof(user.Empresa.NorraRixConfig.Token.Refresh_Token), user.Empresa.NorraRixConfig.Token.Refresh_Token ?? "" },
                    { nameof(user.Empresa.NorraRixConfig.Token.Product_Id), string.Format("{0}", (int)user.Empresa.NorraRixConfig.Token.Product_Id) },
                    { nameof(user.Empresa.NorraRixConfig.Token.Version), user.Empresa.NorraRixConfig.Token.Version ?? "" },
                    { nameof(user.Empresa.NorraRixConfig.Token.Origin), user.Empresa.NorraRixConfig.Token.Origin ?? "" },
                    { nameof(user.Empresa.NorraRixConfig.Token.Server), user.Empresa.NorraRixConfig.Token.Server ?? "" },
                };

                var filtro = "";
                // "Pendientes" maps to the server filter "Pendiente". "Todas" and any other tipo
                // send an empty filter.
                switch (tipo)
                {
                    case "Pendientes":
                        filtro = "Pendiente";
                        break;
                    case "Todas":
                        filtro = "";
                        break;
                }

                // The date range always starts at 20000101 and ends on the first day of next month
                // in yyyyMM01 form. For example, any day in March gives an end of the first of
                // April.
                var parametros = string.Format("?CDP={0}&FD={1}&FH={2}&Filtro={3}", loginUser.CDPersona, "20000101", DateTimeConstants.currentArgentinianDateTime().AddMonths(1).ToString("yyyyMM01"), filtro);

                var returns = await apiHelper.GetAsync("norraRixJustificaciones" + parametros, headers, new System.Threading.CancellationToken());

                // A non-OK status is logged and leaves both the stored cache and its tipo
                // untouched.
                if (returns.Key != System.Net.HttpStatusCode.OK)
                {
                    LogHelper.WriteLog($"Al Obtener Licencias{Environment.NewLine}\tCodigo: {returns.Key}{Environment.NewLine}\tMensaje: {returns.Value}", true, true);

                    return licenciasPersistedData.Licencias.OrderByDescending(o => o.Licencia.DTFechaSolicito.Value).ToList();
                }

                var LicenciasUpserver = JsonConvert.DeserializeObject<List<Licencia_Persona>>(returns.Value);

                // A null reply leaves the cached list and expiry as they were; an empty one empties
                // it, so a request that is no longer pending leaves the list.
                if (LicenciasUpserver != null)
                {
                    var lstLicenciasUpserver = new List<Licencias>();
                    foreach (var item in LicenciasUpserver)
                    {
                        var lic = new Licencias(item);
                        lstLicenciasUpserver.Add(lic);
                    }
                    // The newly fetched list replaces the whole cache of its tipo.
                    licenciasPersistedData.Licencias = lstLicenciasUpserver;
                    // The new expiry of 30 minutes from now applies together with the tipo stored
                    // on this object.
                    licenciasPersistedData.ValidUntil = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime().AddMinutes(30);

                    Helpers.PreferencesHelper.SetPersistedData(typeof(LicenciasPersistedData), licenciasPersistedData);
                }

                return licenciasPersistedData.Licencias.OrderByDescending(o => o.Licencia.DTFechaSolicito.Value).ToList();
            }
            catch (Exception ex)//error al traer Licencias
            {
                // An exception falls back to the in-memory list, which may be the empty seed if
                // the tipo changed on this call.
                LogHelper.WriteLog($"GetLicencias: '{ex.Message}'", true, true);

                return licenciasPersistedData.Licencias.OrderByDescending(o => o.Licencia.DTFechaSolicito.Value).ToList();
            }
        }

	}
}
