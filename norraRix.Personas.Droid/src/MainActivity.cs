using Android.App;
using Android.OS;

namespace norraRix.Personas.Droid
{
    /// <summary>
    /// Starts the app: sets Xamarin.Forms up on this activity and loads the Forms application.
    /// </summary>
    [Activity(Label = "norraRix", MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }
    }
}
