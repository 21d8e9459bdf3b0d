/*
 * Lists the signed-in user's documents that still need a file, lets the user pick one, and sends a
 * chosen PDF or image to an S3 bucket before marking that document as sent. The list comes from
 * HomePage, which is cast from the app's MainPage; only entries with an Id are shown. Tapping an
 * entry puts a fresh Items4S3 in adjunto and opens the DocSearch modal with this page and the
 * document Id. ReceiveAttach then reads the stream and destination name held in adjunto, so it
 * relies on a tap having set that field first. After a successful upload and mark, the page is
 * replaced by a new instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using SkiaSharp;

using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.DeviceInfo;

using Amazon;

using Xamarin.Forms;
using Xamarin.Essentials;
using TB.Objects;
using Color = System.Drawing.Color;
using Dll.Shared.norraRix.MobileApps.iRekognition;
using NSData;
using norraRix.Personas.Models;
using PMgr;
using norraRix.Personas.Helpers;
using Dll.Shared.norraRix.MobileApps.Constants;
using norraRix.Personas.Extensions;
using norraRix.Personas.Views.Components;

namespace norraRix.Personas.Views.Menu
{
    public partial class SubirDocumentos : ContentPage
	{
		/// <summary>
		/// Full list from HomePage; SelectDocs filters it before binding, so this may hold entries
		/// the list never shows.
		/// </summary>
		private List<TB.Objects.Documentos> misDocumentos;
		/// <summary>
		/// Null until the first tap and replaced on each tap; while it is null, ReceiveAttach only
		/// hides the spinner.
		/// </summary>
		private TB.Objects.Items4S3 adjunto;
		/// <summary>
		/// OnAppearing can run more than once, and this flag keeps StartUp from loading again; if
		/// loading throws, the flag stays false and the next appearance retries.
		/// </summary>
		public bool loaded = false;

        public SubirDocumentos ()
		{
			InitializeComponent ();

            Title = "Enviar Documentos";
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back button, so it never pops this page.
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            await StartUp();
        }

        private async Task StartUp()
        {
            if (!this.loaded)
            {
                await Spinner.SpinnerRender(controlGrid);

                this.misDocumentos = await ((HomePage)App.GetApp().MainPage).GetDocumentosForUpload();

                this.SelectDocs();

                this.loaded = true;

                await Spinner.SpinnerRender(controlGrid, false);
            }
        }

        private async void RefreshView_Refreshing(object sender, EventArgs e)
        {
            await Spinner.SpinnerRender(controlGrid);

            this.controlGrid.IsRefreshing = true;

            // Unlike StartUp, this passes true to GetDocumentosForUpload.
            this.misDocumentos = await ((HomePage)App.GetApp().MainPage).GetDocumentosForUpload(true);

            this.SelectDocs();

            this.controlGrid.IsRefreshing = false;

            await Spinner.SpinnerRender(controlGrid, false);
        }

        private void SelectDocs()
        {
            // Entries with a null or empty Id are hidden because the upload key and the sent mark
            // are both built from the Id.
            this.RptTemplate.ItemsSource = this.misDocumentos.FindAll(o => !String.IsNullOrEmpty(o.Id));
        }

        public async Task ReceiveAttach(string svd)
        {
            if (this.adjunto != null)
            {
                // Starts empty; the PDF branch copies the whole attachment from position zero into
                // it.
                MemoryStream fs = new MemoryStream();

                // The match is on the end of FleDestino without a dot, so it is case-insensitive
                // and any name ending in these letters qualifies.
                if (this.adjunto.FleDestino.EndsWith("pdf", StringComparison.OrdinalIgnoreCase))
                {
                    this.adjunto.Str.Seek(0, SeekOrigin.Begin);
                    this.adjunto.Str.CopyTo(fs);
                }
                else if (this.adjunto.FleDestino.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) || this.adjunto.FleDestino.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase) || this.adjunto.FleDestino.EndsWith("gif", StringComparison.OrdinalIgnoreCase) || this.adjunto.FleDestino.EndsWith("png", StringComparison.OrdinalIgnoreCase))
                {
                    this.adjunto.Str.Seek(0, SeekOrigin.Begin);
                    // Images go through HomePage.ConvertirImg as Base64 and come back as Base64,
                    // so every accepted file is stored under a .pdf key. A failed conversion gives
                    // no PDF, and nothing is sent.
                    string pdf = await HomePage.ConvertirImg(App.GetApp().iTools.StreamToBAse64(this.adjunto.Str));
                    if (string.IsNullOrEmpty(pdf))
                    {
                        await DisplayAlert("Ups!", "No pudimos procesar el adjunto. Aguarda un instante e intenta nuevamente.", "OK");

                        await Spinner.SpinnerRender(this.controlGrid, false);
                        return;
                    }
                    fs = new MemoryStream(Convert.FromBase64String(pdf));
                }
                else
                {
                    // Any other ending clears fs, so nothing is uploaded; adjunto keeps its
                    // content.
                    fs = null;

                    await DisplayAlert("Buscador", "No seleccionado un archivo valido", "OK");

                    await Spinner.SpinnerRender(this.controlGrid, false);
                }

                if (fs != null)
                {
                    User loginUser = PreferencesHelper.GetLoginUser();

                    var iData = new Data(KeyConstants.internalProductsIdentifier);
                    var STS_File = new iS3Manager(iData.AWS_AK_iC(), iData.AWS_SK_iC(), RegionEndpoint.GetBySystemName(iData.AWS_sRG_iC()));

                    // Key is folder/company token/person code/"{ID}", with the Id upper-cased;
                    // re-sending the same document writes to the same key.
                    string fileKey = string.Format("{0}/{1}/{2}/{3}.pdf", iData.AWS_Bucket_Folder_iC(), loginUser.Empresa.GuidToken, loginUser.CDPersona, "{" + svd.ToUpper() + "}");

                    // CopyTo leaves the position at the end, and the upload must start reading
                    // from the beginning.
                    fs.Seek(0, SeekOrigin.Begin);
                    bool upload_result = await STS_File.UploadFile(iData.AWS_Bucket_iC(), fileKey, fs);

                    // When the upload fails, the document is not marked and the page stays as it
                    // is, so the user can tap it again.
                    if (upload_result == false)
                    {
                        LogHelper.WriteLog("No Subio Adjunto De Documento --> " + svd.ToString(), true, true);

                        await DisplayAlert("Ups!", "No pudimos procesar el adjunto. Aguarda un instante e intenta nuevamente.", "OK");

                        await Spinner.SpinnerRender(this.controlGrid, false);
                        return;
                    }
                    else
                    {
                        DateTime dt = DateTime.Now;
                        string expiration = dt.ToString("yyyyMMddHHmmss");
                        string adjunto = "https://" + iData.AWS_Bucket_iC() + ".s3.amazonaws.com/" + fileKey + "?" + expiration;

                        // Marks the document with the same upper-cased Id that named the S3 key.
                        bool actualizar_estado = await ((HomePage)App.GetApp().MainPage).MarcarDocumentoSubido(svd.ToUpper());

                        if (actualizar_estado == false)
                        {
                            LogHelper.WriteLog("No Marco Subida De Documento --> " + svd.ToString(), true, true);

                            await DisplayAlert("Ups!", "No pudimos confirmar el envio del documento. Aguarda un instante e intenta nuevamente.", "OK");

                            await Spinner.SpinnerRender(this.controlGrid, false);
                            return;
                        }

                        // The fresh list is assigned here, but RefreshAdjuntos then swaps in a new
                        // page whose own StartUp loads the list again.
                        this.misDocumentos = await ((HomePage)App.GetApp().MainPage).GetDocumentosForUpload(true);

                        this.RefreshAdjuntos();
                    }

                    iData = null;
                    STS_File = null;
                    fileKey = null;
                }
            }
            else
                await Spinner.SpinnerRender(this.controlGrid, false);
        }

        private async void RptTemplate_ItemTapped(object sender, EventArgs args)
        {
            try
            {
                // A tap that arrives with no selected item does nothing and shows no spinner.
                if (this.RptTemplate.SelectedItem == null)
                    return;

                await Spinner.SpinnerRender(this.controlGrid);

                TB.Objects.Documentos doc = (TB.Objects.Documentos)this.RptTemplate.SelectedItem;

                // The selection is cleared right after reading it, so the row does not stay
                // highlighted.
                this.RptTemplate.SelectedItem = null;
                this.RptTemplate.Unfocus();

                var svd = doc.Id;

                if (!String.IsNullOrEmpty(svd))
                {
                    // Each tap gets a new Items4S3, so a file picked for an earlier document is
                    // never sent for this one.
                    this.adjunto = new TB.Objects.Items4S3("1", "", "", "", Color.White, Color.Black, null, "Images/attEmpty.png");

                    DocSearch modDocuments = new Components.DocSearch(this, "ENVIAR DOCUMENTOS", this.adjunto, svd);

                    // The spinner stays on while the modal is open; ReceiveAttach's failure paths
                    // hide it, and on success the page is replaced.
                    await Navigation.PushModalAsync(modDocuments);
                }
                else
                    await Spinner.SpinnerRender(this.controlGrid, false);
            }

            catch (Exception e) { LogHelper.WriteLog("Subir Documentos --> RptTemplate_ItemTapped: '" + e.Message + "'", true, true); await Spinner.SpinnerRender(this.controlGrid, false); }
        }

        private void RefreshAdjuntos()
        {
            // Replaces the detail with a new instance whose loaded flag starts false.
            App.SetupDetail(new SubirDocumentos());
        }
    }
}
