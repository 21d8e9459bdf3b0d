namespace Bibliotecas.cAppLicencia.ORG.LIC
{
    /// <summary>
    /// Licencia de la biblioteca de licencias; la app no la usa.
    /// </summary>
    public class Licencia
    {
    }
}
