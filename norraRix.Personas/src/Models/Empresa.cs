/*
 * Company record held by a User: code, name, both service configurations (null until set), a
 * token, a device serial and a popup count that defaults to 5.
 */
namespace norraRix.Personas.Models
{
    public class Empresa
    {
        public int CDEmpresa { get; set; }
        public string DSRazonSocial { get; set; } = string.Empty;
        public NorraRixConfiguracion NorraRixConfig { get; set; }
        public ISignConfiguracion ISignConfig { get; set; }
        public string GuidToken { get; set; } = string.Empty;
        public int CantidadSegundosPopup { get; set; } = 5;
        public string DeviceSerial { get; set; } = string.Empty;
    }
}
