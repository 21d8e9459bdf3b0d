#pragma warning disable 1591

namespace norraRix.Personas.Droid
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
	public partial class Resource
	{
		/// <summary>
		/// Static constructor runs before the first use of any Resource identifier.
		/// </summary>
		static Resource()
		{
			// Replaces the build-time identifier values with the runtime ones.
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
