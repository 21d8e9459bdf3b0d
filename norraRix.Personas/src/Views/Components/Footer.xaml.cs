/*
 * Footer bar whose tap handlers either replace the app's detail page or start face recognition for
 * clocking in. The logged-in user is read from preferences once at construction; the recognition
 * handler rereads it for the permission check but uses the cached copy for the enrollment check.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Dll.Shared.norraRix.MobileApps.Models;

namespace norraRix.Personas.Views.Components
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Footer : Grid
	{
		/// <summary>
		/// Read once in the constructor and readonly, so later changes to the stored user are not
		/// seen here.
		/// </summary>
		private readonly User loginUser;

        public Footer()
		{
			InitializeComponent();

			loginUser = PreferencesHelper.GetLoginUser();

        }

        async void StartRecognition(object sender, EventArgs e)
        {
            if (PreferencesHelper.GetLoginUser().PermiteFicharDispMovil)
            {
                // An empty or null face-creation date means no face is enrolled, so an alert is
                // shown instead.
                if (!String.IsNullOrEmpty(loginUser.Sucursal.DTFechaCreacionRostro))
                {
                    await (App.GetApp().MainPage as HomePage).IniciarReconocimiento(PhotoResultExpectedExpression.NoExpression, RecognitionAccess.Menu);
                }
                else
                {
                    await (App.GetApp().MainPage as HomePage).DisplayAlert("norraRix", "Para poder fichar primero deber enrolarte", "Ok", Alert.TiposIconos.Ok, null);
                }
            }
            else
            {
                // Users without mobile clock-in permission get the access-denied page.
                App.CreatePageAccesoDenegado();
            }
        }

        void Inicio(object sender, System.EventArgs e)
        {
            App.SetupDetail(new Menu.Inicio());
        }

        void Horarios(object sender, System.EventArgs e)
        {
            App.SetupDetail(new Menu.Horario());
        }

        void Documentos(object sender, System.EventArgs e)
        {
            App.SetupDetail(new Menu.Documentos());
        }

        void Licencias(object sender, System.EventArgs e)
        {
            // When licenses are disabled for the branch, a placeholder page replaces the licenses
            // page.
            if (loginUser.Sucursal.LicenciasHabilitadas)
                App.SetupDetail(new Menu.Licencias());
            else
                App.SetupDetail(new Menu.Proximamente());
        }
    }
}
