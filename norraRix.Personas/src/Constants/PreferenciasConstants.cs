namespace norraRix.Personas.Constants
{
    /// <summary>
    /// Constantes de preferencias; las claves en uso las define PreferencesHelper.
    /// </summary>
    public static class PreferenciasConstants
    {
    }
}
