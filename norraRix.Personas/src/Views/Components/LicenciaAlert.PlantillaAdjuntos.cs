/*
 * Builds, for the partial LicenciaAlert page, an item template that shows each bound item as a
 * small tile: a picture above a short caption, both filled from the item's own properties through
 * bindings.
 */
namespace norraRix.Personas.Views.Components
{
	using OBJ = Bibliotecas.cAppLicencia.ORG.LIC.Licencia;
   using System.Drawing;
    using Xamarin.Forms;
    using Bibliotecas.cAppLicencia.ORG.LIC;
    using Newtonsoft.Json;

    public partial class LicenciaAlert : ContentPage
	{
		private DataTemplate CrearPlantillaRpt()
		{
			// The factory runs each time a view is created for an item, so each item gets its own
			// views rather than sharing one instance.
			return new DataTemplate(() =>
			{
				var contenedor = new StackLayout
				{
					Padding = new Thickness(0, 0, 0, 0),
					Margin = new Thickness(5, 2, 5, 2),
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Start,
					BackgroundColor = Xamarin.Forms.Color.Transparent,
					Orientation = StackOrientation.Vertical,
					HeightRequest = 70,
					WidthRequest = 70,
					MinimumHeightRequest = 70,
					MinimumWidthRequest = 70
				};

				var imagen = new Xamarin.Forms.Image
				{
					Margin = new Thickness(0, 0, 0, 0),
					HeightRequest = 45,
					WidthRequest = 45,
					MinimumHeightRequest = 45,
					MinimumWidthRequest = 45,
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.Center,
					BackgroundColor = Xamarin.Forms.Color.Transparent,
					Aspect = Aspect.AspectFill
				};
				// Binding paths are matched by name at run time against the item's properties, so
				// "Img" and lowercase "id" must match the item type exactly.
				imagen.SetBinding(Xamarin.Forms.Image.SourceProperty, "Img");
				contenedor.Children.Add(imagen);

				var etiqueta = new Label
				{
					Margin = new Thickness(0, 0, 0, 0),
					Padding = new Thickness(0, 0, 0, 0),
					FontAttributes = FontAttributes.None,
					TextColor = Xamarin.Forms.Color.Black,
					BackgroundColor = Xamarin.Forms.Color.Transparent,
					FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Center,
					VerticalTextAlignment = TextAlignment.Start,
					HorizontalTextAlignment = TextAlignment.Center
				};
				etiqueta.SetBinding(Label.TextProperty, "id");
				contenedor.Children.Add(etiqueta);

				return contenedor;
			});
		}
	}
}
