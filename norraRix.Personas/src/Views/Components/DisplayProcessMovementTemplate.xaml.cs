/*
 * Code-behind building a reusable content view from its paired XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norraRix.Personas.Views.Components
{
    public partial class DisplayProcessMovementTemplate : ContentView
    {
        public DisplayProcessMovementTemplate()
        {
            // Creates the XAML-declared children.
            InitializeComponent();
        }
    }
}
