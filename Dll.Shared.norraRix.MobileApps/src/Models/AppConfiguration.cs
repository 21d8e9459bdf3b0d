using Amazon.Rekognition.Model;
using Dll.Shared.norraRix.MobileApps.Constants;
using System;

namespace Dll.Shared.norraRix.MobileApps.Models
{
    public class AppConfiguration
    {
        /// <summary>
        /// Milliseconds to wait camera initialization
        /// </summary>
        public int InitialDelay { get; set; } = 250;
        /// <summary>
        /// Number of shots to take from camera
        /// </summary>
        public int CameraShots { get; set; } = 6;
        /// <summary>
        /// Milliseconds to wait to take other shots from camera
        /// </summary>
        public int CameraInterval { get; set; } = 350;
        /// <summary>
        /// Quality to compress camera shots
        /// </summary>
        public int CameraCompressionQuantity { get; set; } = 40;
        /// <summary>
        /// Minimum quantity of valid frames to continue with process
        /// </summary>
        public int CameraMinimumFrames { get; set; } = 3;
        /// <summary>
        /// Minimum quantity of valid phases to continue with process
        /// </summary>
        public int LivenessProofMinimumPhases { get; set; } = 3;
        /// <summary>
        /// Maximum width of shots taken from camera
        /// </summary>
        public int CameraMaxWidth { get; set; } = 600;
        /// <summary>
        /// Threshold value for avoiding screen validation
        /// </summary>
        public int DSThresholdLiveness { get; set; } = 80;
        /// <summary>
        /// Camera facing to prefer when taking shots
        /// </summary>
        public CameraFacing PreferCameraFacing { get; set; } = CameraFacing.Front;
        /// <summary>
        /// Validate if a face is too close to the camera
        /// </summary>
        public bool LivenessProofTooCloseValidation { get; set; } = true;
        /// <summary>
        /// Value to determine if a bounding box is too close to the camera
        /// </summary>
        public double RecognitionBoundingBoxTooClose { get; set; } = 0.65;
        /// <summary>
        /// Show a countdown when taking shots and movements
        /// </summary>
        public bool LivenessProofCountDown { get; set; } = true;

        /// <summary>
        /// Sin la cuenta regresiva completa, muestra la cantidad de tomas una sola vez antes de la primera
        /// </summary>
        public bool LivenessProofCountDownOnlyOne { get; set; }

        /// <summary>
        /// Enable screen validation
        /// </summary>
        public bool LivenessProofScreenSearch { get; set; } = true;
        /// <summary>
        /// Enable two or more expressions in a movement validation
        /// </summary>
        public bool LivenessProofCheckTwoPartExpression { get; set; }
        /// <summary>
        /// Enable many faces validation
        /// </summary>
        public bool LivenessProofManyFacesSearch { get; set; }
        /// <summary>
        /// Show the last movements in the main screen
        /// </summary>
        public bool MuestraMenuUltimosMovimientos { get; set; } = true;
        /// <summary>
        /// Enable the advanced last movements view
        /// </summary>
        public bool PantallaInicioDetallada { get; set; } = true;
        /// <summary>
        /// Quantity of last movements in the advanced view
        /// </summary>
        public int PantallaInicioDetalladaUltimosItems { get; set; } = 5;
        /// <summary>
        /// Minutes to refresh the last movements in the advanced view
        /// </summary>
        public double PantallaInicioDetalladaRefresh { get; set; } = 5d;
        /// <summary>
        /// Minutes to trigger the uploader routine again
        /// </summary>
        public double BackgroundWorkerUploaderRefresh { get; set; } = 10d;
        /// <summary>
        /// Minutes to trigger the session refresh routine again
        /// </summary>
        public double BackgroundWorkerSessionRefresh { get; set; } = 300d;
        /// <summary>
        /// Seconds to trigger the log cleaner routine again
        /// </summary>
        public double CleanLogTimer { get; set; } = 600d;
        /// <summary>
        /// Days to delete the log
        /// </summary>
        public int CleanLogDays { get; set; } = 1;
        /// <summary>
        /// Days to keep the movements offline
        /// </summary>
        public int CleanMovsDays { get; set; } = 1;
        /// <summary>
        /// Expression config for the none expression
        /// </summary>
        public ExpressionConfig NoneExpressionConfig { get; set; } = new ExpressionConfig { Available = false, RoundUpValue = 1, Difference = 5 };
        /// <summary>
        /// Expression config for the look up down expression
        /// </summary>
        public ExpressionConfig LookUpDownExpressionConfig { get; set; } = new ExpressionConfig { Available = true, RoundUpValue = 1, Difference = 20 };
        /// <summary>
        /// Expression config for the look left right expression
        /// </summary>
        public ExpressionConfig LookLeftRightExpressionConfig { get; set; } = new ExpressionConfig { Available = true, RoundUpValue = 1, Difference = 20 };
        /// <summary>
        /// Expression config for the blink expression
        /// </summary>
        public ExpressionConfig BlinkExpressionConfig { get; set; } = new ExpressionConfig { Available = true, RoundUpValue = 1, Difference = 25 };
        /// <summary>
        /// Expression config for the spell word expression
        /// </summary>
        public ExpressionConfig SpellWordExpressionConfig { get; set; } = new ExpressionConfig { Available = true, RoundUpValue = 1, Difference = 25 };
        /// <summary>
        /// Expression config for the smile expression
        /// </summary>
        public ExpressionConfig SmileExpressionConfig { get; set; } = new ExpressionConfig { Available = true, RoundUpValue = 1, Difference = 25 };
        /// <summary>
        /// Warning message to show when saving a movement offline with no API server connection
        /// </summary>
        public string OfflineMovementSavedMessage { get; set; } = "Movimiento offline" + Environment.NewLine + "Sera guardado para posterior procesamiento";
        /// <summary>
        /// Message to be showed when no faces are detected on the taken shots
        /// </summary>
        public string RecognitionResultNoFaces { get; set; } = "Verificacion de tomas invalida" + Environment.NewLine + "No se ha detectado ningun rostro";
        /// <summary>
        /// Message to be showed when the gesture is not acceptable
        /// </summary>
        public string RecognitionResultNotAcceptable { get; set; } = "Verificacion de tomas invalida" + Environment.NewLine + "Debe haber solo una persona presente durante el proceso";
        /// <summary>
        /// Message to be showed when too close validation succeeds
        /// </summary>
        public string RecognitionResultTooClose { get; set; } = "Verificacion de tomas invalida" + Environment.NewLine + "Alejese un poco de la camara durante el proceso";
        /// <summary>
        /// Title of the recognition result popup
        /// </summary>
        public string LivenessProofMessagePopupTitle { get; set; } = "Resultado Reconocimiento";
        /// <summary>
        /// Message to be showed when none of the minimum movements are present
        /// </summary>
        public string LivenessProofErrorMinimumMessage { get; set; } = "No se han detectado movimientos minimos" + Environment.NewLine + "Intente mover un poco su rostro durante el proceso";
        /// <summary>
        /// Message to be showed when no movements are found during the validation process
        /// </summary>
        public string LivenessProofErrorMessage { get; set; } = "No cumple con el gesto solicitado";
        /// <summary>
        /// Message to be showed when no validation is enabled
        /// </summary>
        public string LivenessProofNoValidationsMessage { get; set; } = "No hay validaciones activas";
        /// <summary>
        /// Message to be showed when a screen is detected on the taken shots
        /// </summary>
        public string LivenessProofScreenMessage { get; set; } = "Hay una pantalla en la toma (celular, tablet, etc)";
        /// <summary>
        /// Message to be showed when many faces are detected on the taken shots
        /// </summary>
        public string LivenessProofManyFacesMessage { get; set; } = "Hay mas de un rostro en las tomas";
        /// <summary>
        /// Message to be showed on a none expression movement introduction
        /// </summary>
        public string NoneExpressionRequest { get; set; } = "Centre su rostro a la camara y mire al frente";
        /// <summary>
        /// Message to be showed on a look up down expression movement introduction
        /// </summary>
        public string LookUpDownExpressionRequest { get; set; } = "Mueva su rostro de arriba hacia abajo";
        /// <summary>
        /// Message to be showed on a look left right expression movement introduction
        /// </summary>
        public string LookLeftRightExpressionRequest { get; set; } = "Mueva su rostro de izquierda a derecha";
        /// <summary>
        /// Message to be showed on a blink expression movement introduction
        /// </summary>
        public string BlinkExpressionRequest { get; set; } = "Pestanee lentamente";
        /// <summary>
        /// Message to be showed on a spell word expression movement introduction
        /// </summary>
        public string SpellWordExpressionRequest { get; set; } = "Diga su nombre y apellido";
        /// <summary>
        /// Message to be showed on a smile expression movement introduction
        /// </summary>
        public string SmileExpressionRequest { get; set; } = "Sonria lentamente";
        /// <summary>
        /// Message to be showed when no location is available for the perimetral control validation
        /// </summary>
        public string PerimetralControlNoLocationMsg { get; set; } = "Estas fuera de la ubicacion permitida para fichar";
        /// <summary>
        /// Message to be showed when the user is too far from a branch office for the perimetral control validation
        /// </summary>
        public string PerimetralControlOutsideBoundariesMsg { get; set; } = "Estas fuera de la ubicacion permitida para fichar";
        /// <summary>
        /// Message to be showed when the match answer is not recognized on the server
        /// </summary>
        public string ReconocimientoNoReconocido { get; set; } = "No Reconocido" + Environment.NewLine + "Intente nuevamente";
        /// <summary>
        /// Message to be showed when the answer is not enabled for the current branch office
        /// </summary>
        public string ReconocimientoNoHabilitado { get; set; } = "No estas autorizado para fichar en esta sucursal";
        /// <summary>
        /// Message to be showed when the recognition process did not complete and failed
        /// </summary>
        public string ReconocimientoNoFinalizado { get; set; } = "No pudimos finalizar el reconocimiento" + Environment.NewLine + "Sera guardado para posterior procesamiento";
        /// <summary>
        /// Message title to be showed when the movement is repeated
        /// </summary>
        public string ReconocimientoRepetidoTitulo { get; set; } = "Movimiento Repetido";
        /// <summary>
        /// Message to be showed when the movement is repeated
        /// </summary>
        public string ReconocimientoRepetidoMensaje { get; set; } = "Bienvenido [apellido], [nombre]!" + Environment.NewLine + "Aguarda al menos [segundos] segundos para volver a fichar";
        /// <summary>
        /// Message title to be showed when the movement is not registered
        /// </summary>
        public string ReconocimientoNoRegistradoTitulo { get; set; } = "Movimiento Fallido";
        /// <summary>
        /// Message to be showed when the movement is not registered
        /// </summary>
        public string ReconocimientoNoRegistradoMensaje { get; set; } = "Bienvenido [apellido], [nombre]!" + Environment.NewLine + "No pudimos registrar el evento";
        /// <summary>
        /// Message to be showed when the movement is correctly recognized
        /// </summary>
        public string ReconocimientoCorrecto { get; set; } = "Bienvenido [apellido], [nombre]!" + Environment.NewLine + "Registro exitoso";
        /// <summary>
        /// Message title to be used on the looper offline movement
        /// </summary>
        public string DisplayMessageOfflineMovementTitle { get; set; } = "Movimiento Offline";
        /// <summary>
        /// Message title to be used on the looper certified offline movement
        /// </summary>
        public string DisplayMessageCertifiedMovementTitle { get; set; } = "Movimiento Offline Certificado";
        /// <summary>
        /// Message to be used on the looper offline movement when there is no server connection
        /// </summary>
        public string DisplayMessageOfflineMessage { get; set; } = "Aguardando conexion para procesar";
        /// <summary>
        /// Message title to be used on the looper spoofed movement
        /// </summary>
        public string DisplayMessageSpoofedMovementTitle { get; set; } = "Movimiento Corrupto";
        /// <summary>
        /// Message title to be showed when using enroll API
        /// </summary>
        public string LivenessProofEnrollMessagePopupTitle { get; set; } = "Resultado Enrolamiento";
        /// <summary>
        /// Message to be showed when using enroll API and no server connection
        /// </summary>
        public string OfflineEnrollMessage { get; set; } = "El dispositivo no posee conexion a internet";
        /// <summary>
        /// Message to be showed when using enroll API and the face is already enrolled
        /// </summary>
        public string RepeatedEnrollMessage { get; set; } = "El rostro ya se encuentra dado de alta";
        /// <summary>
        /// Message to be showed when using enroll API and the face did not added
        /// </summary>
        public string NotAddedEnrollMessage { get; set; } = "No pudimos agregar el rostro";
        /// <summary>
        /// Message to be showed when using enroll API and the enroll did not confirmed
        /// </summary>
        public string NotConfirmedEnrollMessage { get; set; } = "No pudimos confirmar el enrolamiento";
        /// <summary>
        /// Message to be showed when using enroll API and the face was successfully added
        /// </summary>
        public string SuccededEnrollMessage { get; set; } = "Enrolamiento exitoso";
    }

    /// <summary>
    /// Definition of the most important parameter that can be configured on the SDK
    /// </summary>
    public class ExpressionConfig
    {
        /// <summary>
        /// Value between the important points to the totals. For example: (using the nose) a high value says that the nose position should be more in total respect to the left and right part of the face so the expression can be valid. Recommended value: 25
        /// </summary>
        public int Difference { get; set; }
        /// <summary>
        /// Indicates if the expression is available for the liveness proof algorithm. Recomended value: true
        /// </summary>
        public bool Available { get; set; } = true;
        /// <summary>
        /// Value to round up when the values are obtained directly from an image. As this value becomes higher, the value is more permissive for the expression. Recomended value: 1
        /// </summary>
        public int RoundUpValue { get; set; } = 5;
    }
}
