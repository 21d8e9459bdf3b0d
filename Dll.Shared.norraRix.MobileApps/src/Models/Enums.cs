namespace Dll.Shared.norraRix.MobileApps.Models
{
    /// <summary>
    /// Tipo de dato que devuelve la api generica (header TDC); mismos valores que TB.Sql.TDC_API.
    /// </summary>
    public enum TdcApi
    {
        DataTable = 0,
        rwTable = 1,
        Int = 2,
        DataSet = 3,
        Norrarix_Movimientos = DataTable,
        AppMovements = DataTable,
        NorraRixMobileApi_Query = Int
    }

    /// <summary>
    /// Producto que llama a la api (header Product_Id)
    /// </summary>
    public enum ProductData
    {
        norraRixLicensesHub = 2020
    }

    /// <summary>
    /// Camara a usar; el valor es el indice de la camara en el dispositivo
    /// </summary>
    public enum CameraFacing
    {
        Back = 0,
        Front = 1
    }

    /// <summary>
    /// Gesto que se pide al usuario en la prueba de vida
    /// </summary>
    public enum PhotoResultExpectedExpression
    {
        TakeAPictureWhithoutAnyExpression = 0,
        LookUpDown = 1,
        LookLeftRight = 2,
        TakeAPictureWhithAClosedEye = 3,
        TakeAPictureWhithAnOpenedMouth = 4,
        TakeAPictureWhithASmile = 5,
        NoExpression = TakeAPictureWhithoutAnyExpression,
        NormalResult = TakeAPictureWhithoutAnyExpression
    }

    /// <summary>
    /// Para que se pide el reconocimiento
    /// </summary>
    public enum RecognitionAccess
    {
        probar = 0,
        fichar = 1,
        empleados = 2,
        AccesoPermitido = 3,
        Biometric_Person_Enroll = 4,
        Menu = fichar,
        REQUIERE_RECONOCIMIENTO = fichar
    }

    /// <summary>
    /// Tipo de movimiento; los nombres en mayusculas son las carpetas de las capturas en S3
    /// </summary>
    public enum MovementsType
    {
        Inserted = 0,
        Offline = 1,
        Spoofed = 2,
        INSERTADO = 3,
        RECHAZADO = 4,
        Liveness = 5,
        SpoofedMovement = Spoofed
    }
}
