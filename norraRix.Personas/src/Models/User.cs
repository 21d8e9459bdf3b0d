/*
 * Logged-in user profile: identity and document data, the company and branch, the app
 * configuration, permission flags and two timestamps. The single constructor sets every value from
 * its arguments except the timestamps, which it takes from
 * DateTimeConstants.currentArgentinianDateTime.
 */
using System;
using Dll.Shared.norraRix.MobileApps.Models;

namespace norraRix.Personas.Models
{
    public class User
    {
        public int Documento { get; set; }
        public string Clave { get; set; } = string.Empty;
        public DateTime? CertificateValidity { get; set; }
        public int CDPersona { get; set; }
        public int PerId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Apellido { get; set; } = string.Empty;
        public string Mail { get; set; } = string.Empty;
        public string CUIL { get; set; } = string.Empty;
        public string NombreCompleto { get; set; } = string.Empty;
        public string NombreCorto { get; set; } = string.Empty;
        public string Iniciales { get; set; } = string.Empty;
        /// <summary>
        /// Empresa, Sucursal and AppConfiguration have no default and stay null if null is passed,
        /// so code that reads them must check.
        /// </summary>
        public Empresa Empresa { get; set; }
        public Sucursal Sucursal { get; set; }
        public AppConfiguration AppConfiguration { get; set; }
        public DateTime Iniciada { get; set; }
        public DateTime Actualizada { get; set; }
        public bool PuedePedirLicencias { get; set; }
        public bool PuedeVerHorarios { get; set; }
        public bool PuedeVerFichadas { get; set; }
        public bool MostrarCapacitacion { get; set; }
        public bool PermiteFicharDispMovil { get; set; }

        /// <summary>
        /// The five trailing bools map in order to PuedePedirLicencias, PuedeVerHorarios,
        /// PuedeVerFichadas, MostrarCapacitacion and PermiteFicharDispMovil. Swapping two of them
        /// still compiles, so call sites need care.
        /// </summary>
        public User(int documento, string clave, DateTime? certificateValidity, int cdPersona, int perId, string nombre, string apellido, string mail, string cuil, string nombreCompleto, string nombreCorto, string iniciales, Empresa empresa, Sucursal sucursal, AppConfiguration appConfiguration, bool puedepedirlicencias, bool puedeverhorarios, bool puedeverfichadas, bool mostrarcapacitacion, bool permitefichardispmovil)
        {
            Documento = documento;
            Clave = clave;
            CertificateValidity = certificateValidity;
            CDPersona = cdPersona;
            PerId = perId;
            Nombre = nombre;
            Apellido = apellido;
            Mail = mail;
            CUIL = cuil;
            NombreCompleto = nombreCompleto;
            NombreCorto = nombreCorto;
            Iniciales = iniciales;
            Empresa = empresa;
            Sucursal = sucursal;
            AppConfiguration = appConfiguration;
            PuedePedirLicencias = puedepedirlicencias;
            PuedeVerHorarios = puedeverhorarios;
            PuedeVerFichadas = puedeverfichadas;
            MostrarCapacitacion = mostrarcapacitacion;
            PermiteFicharDispMovil = permitefichardispmovil;
            // The clock is read twice, so Iniciada and Actualizada can differ by the time between
            // the two calls. Both start at construction time.
            Iniciada = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime();
            Actualizada = Dll.Shared.norraRix.MobileApps.Constants.DateTimeConstants.currentArgentinianDateTime();
        }
    }


}
