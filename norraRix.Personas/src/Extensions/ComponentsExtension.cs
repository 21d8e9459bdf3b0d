/*
 * Extension methods that prepare pages and toggle a loading spinner. SetupPage sets a fixed title,
 * and SetupUserPage greets the stored login user. Both fill an optional label with the product and
 * app names. SpinnerRender swaps visibility between a content layout and a spinner.
 */
using norraRix.Personas.Helpers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace norraRix.Personas.Extensions
{
    public static class ComponentsExtension
    {
        public static void SetupPage(this Page page, Label productLabel = null)
        {
            page.Title = "norraRix";

            if (productLabel != null)
                productLabel.Text = $"{Constants.AppConstants.productName} {Constants.AppConstants.appName}";
        }

        public static void SetupUserPage(this Page page, Label productLabel = null)
        {
            // Needs a stored login user, because GetLoginUser returns null when none is stored and
            // reading Nombre then throws. A Nombre of "A B" splits on spaces to give "A", so the
            // title becomes "Hola A!".
            var nombre = Regex.Split(PreferencesHelper.GetLoginUser().Nombre, " ")[0];
            page.Title = $"Hola {nombre}!";

            if (productLabel != null)
                productLabel.Text = $"{Constants.AppConstants.productName} {Constants.AppConstants.appName}";
        }

        /// <summary>
        /// Starting hides the layout first, shows the spinner, then waits. Stopping waits first and
        /// then swaps back, so the spinner stays visible for at least awaitDelay ms. A delay of
        /// zero or less skips waiting, and a null mainLayout toggles only the spinner.
        /// </summary>
        public static async Task SpinnerRender(this ActivityIndicator spinner, View mainLayout, bool isSpinnerRunning = true, int awaitDelay = 0)
        {
            if (isSpinnerRunning)
            {
                if (mainLayout != null)
                    mainLayout.IsVisible = false;

                spinner.IsEnabled = true;
                spinner.IsRunning = true;
                spinner.IsVisible = true;

                if (awaitDelay > 0)
                    await Task.Delay(awaitDelay);
            }
            else
            {
                if (awaitDelay > 0)
                    await Task.Delay(awaitDelay);

                spinner.IsEnabled = false;
                spinner.IsRunning = false;
                spinner.IsVisible = false;

                if (mainLayout != null)
                    mainLayout.IsVisible = true;
            }
        }
    }
}
