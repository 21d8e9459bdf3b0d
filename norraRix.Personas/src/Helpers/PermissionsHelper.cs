using System;

using System.Threading.Tasks;



using Plugin.Media;

using Plugin.Media.Abstractions;

using Xamarin.Essentials;



namespace norraRix.Personas.Helpers

{

	/// <summary>

	/// Nos ayuda a manejar los persmisos tanto para Android como para Windows.

	/// </summary>

	public static class PermissionsHelper

	{

		/// <summary>
		/// Prompts the user only when the permission is not already granted, so the returned status
		/// may still be denied and callers must check it. RequestAsync on Android is expected to
		/// run on the main thread.
		/// </summary>
		internal static async Task<PermissionStatus> CheckPermission<TPermission>()
			where TPermission : Xamarin.Essentials.Permissions.BasePermission, new()
		{
			var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<TPermission>();
			if (status != PermissionStatus.Granted)
				status = await Xamarin.Essentials.Permissions.RequestAsync<TPermission>();

			return status;
		}
	}
}
