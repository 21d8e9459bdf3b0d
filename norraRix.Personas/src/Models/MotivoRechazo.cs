namespace norraRix.Personas.Models
{
    /// <summary>
    /// Reasons a check-in is rejected. The values are set explicitly, so reordering the members
    /// keeps each number's meaning.
    /// </summary>
    public enum MotivoRechazo
    {
        /// <summary>
        /// No otorgó la ubicación
        /// </summary>
        NoOtorgoUbicacion = 0,

        /// <summary>
        /// Fuera del area permitida
        /// </summary>
        FueraAreaPermitida = 1,

        /// <summary>
        /// La validación de batimientos es incorrecta
        /// </summary>
        ValidacionDeVidaIncorrecta = 2,

        /// <summary>
        /// El reconocimiento es inválido
        /// </summary>
        ReconocimientoInvalido = 3,
    }
}
