namespace Dll.Shared.norraRix.MobileApps.iRekognition
{
    using Amazon;
    using Amazon.Rekognition;
    using Amazon.Rekognition.Model;
    using Amazon.Runtime;
    using Dll.Shared.norraRix.MobileApps.Extensions;
    using Dll.Shared.norraRix.MobileApps.iRekognition.Constants;
    using Dll.Shared.norraRix.MobileApps.iRekognition.Helpers;
    using Dll.Shared.norraRix.MobileApps.Models;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Gestor de interacción con AWS Rekognition
    /// </summary>
    public class iRekognitionManager
    {
        /// <summary>
        /// Región de AWS
        /// </summary>
        private readonly RegionEndpoint aws_Region;
        /// <summary>
        /// Credenciales de AWS
        /// </summary>
        private readonly BasicAWSCredentials aws_Credentials;

        /// <summary>
        /// Cuentas de AWS 
        /// </summary>
        private readonly string aws_AK = string.Empty;
        /// <summary>
        /// Cuentas de AWS 
        /// </summary>
        private readonly string aws_SK = string.Empty;

        /// <summary>
        /// Relación del dispositivo usada para redondear las mediciones
        /// </summary>
        private readonly double deviceRatio;

        /// <summary>
        /// Cliente de AWS Rekognition
        /// </summary>
        private readonly AmazonRekognitionClient rekognitionClient;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="awsAK">Cuenta de AWS </param>
        /// <param name="awsSK">Cuenta de AWS </param>
        /// <param name="awsRG">Ubicacion cuenta de AWS </param>
        /// <param name="deviceRatio">Relación del dispositivo</param>
        public iRekognitionManager(string awsAK, string awsSK, RegionEndpoint awsRG, double deviceRatio)
        {
            aws_AK = awsAK;
            aws_SK = awsSK;
            aws_Region = awsRG;
            aws_Credentials = new BasicAWSCredentials(aws_AK, aws_SK);
            this.deviceRatio = deviceRatio;
            AmazonRekognitionConfig config = GetRekognitionConfig();
            // One client is built per manager and shared by every call below, including the
            // concurrent per-frame requests.
            rekognitionClient = new AmazonRekognitionClient(aws_Credentials, config);
        }

        /// <summary>
        /// Obtiene la configuración del cliente de Rekognition
        /// </summary>
        private AmazonRekognitionConfig GetRekognitionConfig()
        {
            // The client keeps this configuration for its lifetime: HTTPS, a 30-second timeout, up
            // to 5 retries in standard mode with throttled retries, and SDK logging and metrics
            // turned off.
            return new AmazonRekognitionConfig()
            {
                AllowAutoRedirect = true,
                DisableLogging = true,
                LogMetrics = false,
                LogResponse = false,
                RegionEndpoint = aws_Region,
                Timeout = TimeSpan.FromSeconds(AppConstants.timeout),
                RetryMode = AppConstants.requestRetryMode,
                MaxErrorRetry = AppConstants.maxErrorRetry,
                BufferSize = AppConstants.bufferSize,
                ProgressUpdateInterval = AppConstants.bufferSize,
                FastFailRequests = true,
                ThrottleRetries = true,
                UseHttp = false,
            };
        }

        /// <summary>
        /// Obtiene los atributos por defecto o completos que devuleve Rekognition
        /// </summary>
        /// <param name="GetFullAtributes">True para obtener todos los atributos</param>
        /// <returns>Listado de atributos solicitados</returns>
        private static List<string> GetFacesAttributes(bool GetFullAtributes)
        {
            // Rekognition takes a single attribute selector here: "ALL" returns every facial
            // attribute and "DEFAULT" only the basic set.
            List<string> atributes = new List<string>();
            if (GetFullAtributes)
            {
                atributes.Add("ALL");
            }
            else
            {
                atributes.Add("DEFAULT");
            }

            return atributes;
        }

        /// <summary>
        /// Convierte el stream de la imagen a una imagen entendible por Rekognition
        /// </summary>
        /// <param name="preStream">Stream de la imagen</param>
        /// <returns>Imagen para Rekognition</returns>
        public static Image GetRekognitionImage(MemoryStream preStream)
        {
            // The stream is wrapped as-is, so its position and lifetime stay with the caller.
            return new Image() { Bytes = preStream };
        }


        /// <summary>
        /// Obtiene las detecciones de rostros de una imagen
        /// </summary>
        /// <param name="iR_Image">Imagen a analizar</param>
        /// <param name="getsAttributes">True para obtener todos los atributos</param>
        /// <returns>Rostros detectados</returns>
        private async Task<List<FaceDetail>> GetFacesFromImage(Image iR_Image, bool getsAttributes)
        {
            // Callers that read EyesOpen, MouthOpen, Smile, EyeDirection or FaceOccluded must pass
            // true, because those attributes are only returned when "ALL" is requested.
            DetectFacesRequest request = new DetectFacesRequest();
            request.Attributes = GetFacesAttributes(getsAttributes);
            request.Image = iR_Image;

            return (await rekognitionClient.DetectFacesAsync(request)).FaceDetails;
        }

        /// <summary>
        /// Obtiene las detecciones
        /// </summary>
        /// <returns>Rostros detectados en las imágenes con un único rostro</returns>
        private async Task<List<FaceDetailExtended>> GetFacesFromCapture(List<Resultados> imagesFromResult)
        {
            // Every frame is analysed in parallel. Only frames with exactly one detected face are
            // kept; frames with zero or several faces are dropped silently. The result follows
            // completion order, not the input order.
            List<FaceDetailExtended> rekognitionFaces = new List<FaceDetailExtended>();
            await Task.WhenAll(imagesFromResult.Select(async img =>
            {
                Amazon.Rekognition.Model.Image rekognitionImage = GetRekognitionImage(new MemoryStream(img.Img));
                List<FaceDetail> rsFaces = await GetFacesFromImage(rekognitionImage, true);
                if (rsFaces.Count == 1)
                {
                    FaceDetailExtended faceDetailExtended = new FaceDetailExtended(rsFaces[0], img);
                    // The lambdas run concurrently and List is not thread-safe, so each add is
                    // done under the lock.
                    lock (rekognitionFaces)
                    {
                        rekognitionFaces.Add(faceDetailExtended);
                    }
                }
            }));

            return rekognitionFaces;
        }

        /// <summary>
        /// Verifica que no exista suplantación del rostro y que las expresiones faciales coincidan con las solicitadas
        /// </summary>
        /// <param name="photoResultExpectedExpression">Expresión solicitada</param>
        /// <param name="rekognitionFaces">Rostros detectados</param>
        /// <param name="appConfig">Configuración de la aplicación</param>
        /// <returns>Resultado de la verificación y su mensaje</returns>
        private async Task<KeyValuePair<bool, string>> PerformLivenessProof(PhotoResultExpectedExpression photoResultExpectedExpression, List<FaceDetailExtended> rekognitionFaces, AppConfiguration appConfig)
        {
            // The five checks below all have to pass, and the first one that fails decides the
            // message. Each groups frames by a rounded measurement, so every group is one distinct
            // "phase" of movement.
            IEnumerable<IGrouping<double, FaceDetailExtended>> GroupOfPitchs = rekognitionFaces.GroupBy(face => face.FaceDetail.Pose.Pitch.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio));
            if (!ValidateMinimunMovements(GroupOfPitchs, appConfig.LivenessProofMinimumPhases))
            {
                return GetErrorMinimumMessage(appConfig);
            }

            IEnumerable<IGrouping<double, FaceDetailExtended>> GroupOfRollings = rekognitionFaces.GroupBy(face => face.FaceDetail.Pose.Roll.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio));
            if (!ValidateMinimunMovements(GroupOfRollings, appConfig.LivenessProofMinimumPhases))
            {
                return GetErrorMinimumMessage(appConfig);
            }

            IEnumerable<IGrouping<double, FaceDetailExtended>> GroupOfYaws = rekognitionFaces.GroupBy(face => face.FaceDetail.Pose.Yaw.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio));
            if (!ValidateMinimunMovements(GroupOfYaws, appConfig.LivenessProofMinimumPhases))
            {
                return GetErrorMinimumMessage(appConfig);
            }

            IEnumerable<IGrouping<double, FaceDetailExtended>> GroupOfEyesPitchs = rekognitionFaces.GroupBy(face => face.FaceDetail.EyeDirection.Pitch.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio));
            if (!ValidateMinimunMovements(GroupOfEyesPitchs, appConfig.LivenessProofMinimumPhases))
            {
                return GetErrorMinimumMessage(appConfig);
            }

            IEnumerable<IGrouping<double, FaceDetailExtended>> GroupOfEyesYaws = rekognitionFaces.GroupBy(face => face.FaceDetail.EyeDirection.Yaw.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio));
            if (!ValidateMinimunMovements(GroupOfEyesYaws, appConfig.LivenessProofMinimumPhases))
            {
                return GetErrorMinimumMessage(appConfig);
            }

            // Only when enabled: the frames must show both states of the requested expression (for
            // example, at least one frame with the eyes open and one with them closed).
            if (appConfig.LivenessProofCheckTwoPartExpression)
            {
                switch (photoResultExpectedExpression)
                {
                    case PhotoResultExpectedExpression.TakeAPictureWhithAClosedEye:
                        IEnumerable<IGrouping<bool, FaceDetailExtended>> GroupOfAllFacesWithClosedEyes = rekognitionFaces.GroupBy(face => face.FaceDetail.EyesOpen.Value);
                        if (!ValidateTwoPartExpression(GroupOfAllFacesWithClosedEyes))
                        {
                            return GetErrorMessage(appConfig);
                        }
                        break;
                    case PhotoResultExpectedExpression.TakeAPictureWhithAnOpenedMouth:
                        IEnumerable<IGrouping<bool, FaceDetailExtended>> GroupOfAllFacesWithOpenMouth = rekognitionFaces.GroupBy(face => face.FaceDetail.MouthOpen.Value);
                        if (!ValidateTwoPartExpression(GroupOfAllFacesWithOpenMouth))
                        {
                            return GetErrorMessage(appConfig);
                        }
                        break;
                    case PhotoResultExpectedExpression.TakeAPictureWhithASmile:
                        IEnumerable<IGrouping<bool, FaceDetailExtended>> GroupOfAllFacesWithSmile = rekognitionFaces.GroupBy(face => face.FaceDetail.Smile.Value);
                        if (!ValidateTwoPartExpression(GroupOfAllFacesWithSmile))
                        {
                            return GetErrorMessage(appConfig);
                        }
                        break;
                }
            }

            // The threshold check depends on the requested expression. A request without any
            // expression returns success here, before the many-faces and screen checks, so those
            // never run for it.
            IEnumerable<IGrouping<double, FaceDetailExtended>> groupByThreshold;
            switch (photoResultExpectedExpression)
            {
                case PhotoResultExpectedExpression.TakeAPictureWhithoutAnyExpression:
                    return new KeyValuePair<bool, string>(true, appConfig.LivenessProofNoValidationsMessage);
                case PhotoResultExpectedExpression.LookUpDown:
                    groupByThreshold = rekognitionFaces.GroupBy(face => face.FaceDetail.Pose.Pitch.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio).RoundTo(appConfig.LookUpDownExpressionConfig.RoundUpValue));
                    if (!ValidateThreshold(groupByThreshold, appConfig.LookUpDownExpressionConfig, appConfig))
                    {
                        return GetErrorMessage(appConfig);
                    }
                    break;
                case PhotoResultExpectedExpression.LookLeftRight:
                    // Roll and yaw are averaged into one left/right measure. For example, roll 10
                    // and yaw 20 give 15 before rounding.
                    groupByThreshold = rekognitionFaces.GroupBy(face => ((face.FaceDetail.Pose.Roll + face.FaceDetail.Pose.Yaw) / 2).RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio).RoundTo(appConfig.LookLeftRightExpressionConfig.RoundUpValue));
                    if (!ValidateThreshold(groupByThreshold, appConfig.LookLeftRightExpressionConfig, appConfig))
                    {
                        return GetErrorMessage(appConfig);
                    }
                    break;
                case PhotoResultExpectedExpression.TakeAPictureWhithAClosedEye:
                    // The expression's confidence is rounded together with its boolean value, so
                    // frames in the open and closed states land in different groups.
                    groupByThreshold = rekognitionFaces.GroupBy(face => face.FaceDetail.EyesOpen.Confidence.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio).RoundTo(appConfig.BlinkExpressionConfig.RoundUpValue, face.FaceDetail.EyesOpen.Value));
                    if (!ValidateThreshold(groupByThreshold, appConfig.BlinkExpressionConfig, appConfig))
                    {
                        return GetErrorMessage(appConfig);
                    }
                    break;
                case PhotoResultExpectedExpression.TakeAPictureWhithAnOpenedMouth:
                    groupByThreshold = rekognitionFaces.GroupBy(face => face.FaceDetail.MouthOpen.Confidence.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio).RoundTo(appConfig.SpellWordExpressionConfig.RoundUpValue, face.FaceDetail.MouthOpen.Value));
                    if (!ValidateThreshold(groupByThreshold, appConfig.SpellWordExpressionConfig, appConfig))
                    {
                        return GetErrorMessage(appConfig);
                    }
                    break;
                case PhotoResultExpectedExpression.TakeAPictureWhithASmile:
                    groupByThreshold = rekognitionFaces.GroupBy(face => face.FaceDetail.Smile.Confidence.RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio).RoundTo(appConfig.SmileExpressionConfig.RoundUpValue, face.FaceDetail.Smile.Value));
                    if (!ValidateThreshold(groupByThreshold, appConfig.SmileExpressionConfig, appConfig))
                    {
                        return GetErrorMessage(appConfig);
                    }
                    break;
                default:
                    // Any expression value not listed above throws, instead of being treated as
                    // passing.
                    throw new NotImplementedException(nameof(PhotoResultExpectedExpression));
            }

            // Runs only after every movement and expression check has passed, because each of
            // these costs extra Rekognition calls per frame.
            if (appConfig.LivenessProofManyFacesSearch)
            {
                if (!await ValidateAllFacesSamePerson(rekognitionFaces, appConfig.DSThresholdLiveness))
                {
                    return new KeyValuePair<bool, string>(false, appConfig.LivenessProofManyFacesMessage);
                }
            }

            if (appConfig.LivenessProofScreenSearch)
            {
                if (!await ValidateNoPhones(rekognitionFaces))
                {
                    return new KeyValuePair<bool, string>(false, appConfig.LivenessProofScreenMessage);
                }
            }

            return new KeyValuePair<bool, string>(true, string.Empty);
        }

        /// <summary>
        /// Obtiene el mensaje de error por movimientos mínimos no alcanzados
        /// </summary>
        /// <param name="appConfig">Configuración de la aplicación</param>
        /// <returns>Resultado fallido con su mensaje</returns>
        private KeyValuePair<bool, string> GetErrorMinimumMessage(AppConfiguration appConfig)
        {
            // Used for frames that did not show enough distinct head or eye positions, to keep
            // that case apart from a failed expression.
            return new KeyValuePair<bool, string>(false, appConfig.LivenessProofErrorMinimumMessage);
        }

        /// <summary>
        /// Obtiene el mensaje de error de la prueba de vida
        /// </summary>
        /// <param name="appConfig">Configuración de la aplicación</param>
        /// <returns>Resultado fallido con su mensaje</returns>
        private KeyValuePair<bool, string> GetErrorMessage(AppConfiguration appConfig)
        {
            return new KeyValuePair<bool, string>(false, appConfig.LivenessProofErrorMessage);
        }

        /// <summary>
        /// Permite determinar si el rostro se movió por lo minimo establecido. Si el numero de fases no llega al minimo o la diferencia del primero al ultimo no llega a lo calculado para el minimo, no hay un giro de rostro
        /// </summary>
        /// <param name="faceDetails">Rostros agrupados por la medición</param>
        /// <param name="livenessProofMinimumPhases">Número mínimo de fases</param>
        /// <returns>True si hubo el movimiento mínimo</returns>
        private bool ValidateMinimunMovements(IEnumerable<IGrouping<double, FaceDetailExtended>> faceDetails, int livenessProofMinimumPhases)
        {
            // The caller has to supply at least one group, otherwise First and Last throw.
            // PerformCheck guarantees this by returning early when no faces are found.
            faceDetails = faceDetails.OrderBy(face => face.Key);
            double rangeTotal = faceDetails.Last().Key - faceDetails.First().Key;
            // The required span is one phase width. For example, 4 phases give 1/4 = 0.25 before
            // the device-ratio rounding. Both the number of distinct groups and the span between
            // the lowest and highest key have to reach their minimums.
            double rangeExpexted = (1d / livenessProofMinimumPhases).RoundToDeviceRatio(livenessProofMinimumPhases, deviceRatio);
            if (faceDetails.Count() < livenessProofMinimumPhases || rangeTotal < rangeExpexted)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Permite determinar si la expresión se presentó en sus dos estados (por ejemplo, ojos abiertos y cerrados)
        /// </summary>
        /// <param name="faceDetails">Rostros agrupados por el estado de la expresión</param>
        /// <returns>True si se presentaron ambos estados</returns>
        private bool ValidateTwoPartExpression(IEnumerable<IGrouping<bool, FaceDetailExtended>> faceDetails)
        {
            // Aqui se verifica que este cerrado y abierto a la vez.
            faceDetails = faceDetails.OrderBy(face => face.Key);
            // Two groups means both the true and the false state appeared in at least one frame
            // each.
            return faceDetails.Count() == 2;
        }

        /// <summary>
        /// Permite determinar si la expresión alcanzó el número mínimo de fases y la diferencia configurada
        /// </summary>
        /// <param name="faceDetails">Rostros agrupados por la medición</param>
        /// <param name="expressionConfig">Configuración de la expresión</param>
        /// <returns>True si se alcanzó el umbral</returns>
        private bool ValidateThreshold(IEnumerable<IGrouping<double, FaceDetailExtended>> faceDetails, ExpressionConfig expressionConfig, AppConfiguration appConfig)
        {
            faceDetails = faceDetails.OrderBy(face => face.Key);
            double rangeTotal = faceDetails.Last().Key - faceDetails.First().Key;
            // Same rule as the minimum-movement check, except the required span comes from the
            // expression's configured Difference and not from 1/phases.
            double rangeExpexted = ((double)expressionConfig.Difference).RoundToDeviceRatio(appConfig.LivenessProofMinimumPhases, deviceRatio);
            if (faceDetails.Count() < appConfig.LivenessProofMinimumPhases || rangeTotal < rangeExpexted)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Crea un asincrono con un listado de tareas. Cada Task verifica que en la imagen no aparezcan equipos como teléfonos o tablets
        /// </summary>
        /// <returns>True si ninguna imagen muestra equipos</returns>
        private async Task<bool> ValidateNoPhones(List<FaceDetailExtended> rekognitionFaces)
        {
            // Each frame is sent to label detection in parallel. A single frame showing a device
            // fails the whole set.
            List<Task<bool>> tasks = new List<Task<bool>>();
            for (int i = 0; i < rekognitionFaces.Count; ++i)
            {
                FaceDetailExtended faceOriginal = rekognitionFaces[i];

                Image targetImage = new Image
                {
                    Bytes = new MemoryStream(faceOriginal.Resultado.Img)
                };

                // Validación que no hay equipos en pantalla
                Task<bool> task = ValidateImageLabels(targetImage);
                tasks.Add(task);
            }

            var results = await Task.WhenAll(tasks);
            // True only when every frame passed. An empty list gives true.
            return !results.Any(validatedResult => !validatedResult);
        }

        /// <summary>
        /// Crea un asincrono con un listado de tareas. Cada Task compara el primer rostro con uno de los demás
        /// </summary>
        /// <returns>True si todos los rostros coinciden con el primero</returns>
        private async Task<bool> ValidateAllFacesSamePerson(List<FaceDetailExtended> rekognitionFaces, int dSThresholdLiveness)
        {
            // The first kept frame is the reference, and every other frame is compared against it.
            FaceDetailExtended firstFaceDetect = rekognitionFaces.FirstOrDefault();
            Image sourceImage = new Image
            {
                Bytes = new MemoryStream(firstFaceDetect.Resultado.Img)
            };

            List<Task<List<CompareFacesMatch>>> tasks = new List<Task<List<CompareFacesMatch>>>();
            for (int i = 1; i < rekognitionFaces.Count; ++i)
            {
                FaceDetailExtended faceOriginal = rekognitionFaces[i];

                Image targetImage = new Image
                {
                    Bytes = new MemoryStream(faceOriginal.Resultado.Img)
                };

                // The integer threshold is also passed to Rekognition as the similarity floor, so
                // matches below it are never returned.
                Task<List<CompareFacesMatch>> task = CompareFaces(sourceImage, targetImage, dSThresholdLiveness);
                tasks.Add(task);
            }

            List<CompareFacesMatch>[] Results = await Task.WhenAll(tasks);
            // Only the top match of each comparison counts, and its similarity must be strictly
            // greater than the threshold. With 5 frames, all 4 comparisons must succeed.
            List<List<CompareFacesMatch>> validResults = Results.Where(result => result.FirstOrDefault() != null && result.FirstOrDefault().Similarity > dSThresholdLiveness).ToList();
            return validResults.Count() == rekognitionFaces.Count() - 1;
        }

        /// <summary>
        /// Verifica que la imagen no contenga etiquetas de teléfonos o tablets
        /// </summary>
        /// <returns>True si no se encontraron equipos</returns>
        private async Task<bool> ValidateImageLabels(Image analizeImage)
        {
            // Matching is a lower-case substring test on label names and on their aliases, so any
            // label containing "phone" matches, "Smartphone" for example.
            List<string> keywordsToCheck = new List<string> { "mobile", "phone", "cell phone", "tablet" };

            // Only up to 5 labels with at least 90% confidence come back, limited to the
            // technology category, so weaker or less relevant labels never reach the keyword test.
            DetectLabelsRequest request = new DetectLabelsRequest()
            {
                Image = analizeImage,
                MaxLabels = 5, //Dejar el 5 para evitar que se nos pegue una metida de pata. En cada label, verificar que no tenga los keywords como alias
                MinConfidence = 90f,
                Features = new List<string>() { "GENERAL_LABELS" },
                Settings = new DetectLabelsSettings()
                {
                    GeneralLabels = new GeneralLabelsSettings()
                    {
                        LabelCategoryInclusionFilters = new List<string>() { "Technology and Computing" },
                        LabelCategoryExclusionFilters = new List<string>() { "Furniture and Furnishings", "Apparel and Accessories", "Person Description", "Hobbies and Interests", "Home and Indoors", "Colors and Visual Composition", "Text and Documents" }
                    }
                }
            };

            DetectLabelsResponse response = await rekognitionClient.DetectLabelsAsync(request);

            var labelToCheck = response.Labels.Where(label =>
            {
                bool aliasCheck = label.Aliases.Any(item => keywordsToCheck.Any(keyword => item.Name.ToLower().Contains(keyword)));
                bool nameCheck = keywordsToCheck.Any(keyword => label.Name.ToLower().Contains(keyword));

                return aliasCheck || nameCheck;
            });

            // True when no returned label or alias contains a keyword.
            return labelToCheck.ToList().Count() == 0;
        }

        ////////////////////////////////// FUNCIONES DE COLLECTION /////////////////////////////////

        /// <summary>
        /// Realiza la comparación entre dos fotos
        /// </summary>
        /// <param name="sourceImage">Imagen de origen</param>
        /// <param name="targetImage">Imagen destino</param>
        /// <param name="similarity">Umbral de similitud</param>
        /// <returns>Coincidencias encontradas</returns>
        private async Task<List<CompareFacesMatch>> CompareFaces(Image sourceImage, Image targetImage, float similarity)
        {
            CompareFacesRequest request = new CompareFacesRequest();
            request.SimilarityThreshold = similarity;
            request.SourceImage = sourceImage;
            request.TargetImage = targetImage;
            // With the MEDIUM quality filter, faces Rekognition rates as low quality are excluded
            // from the comparison, and that can leave FaceMatches empty.
            request.QualityFilter = new QualityFilter("MEDIUM");

            return (await rekognitionClient.CompareFacesAsync(request)).FaceMatches;
        }

        /// <summary>
        /// Realiza la prueba de vida para las fotos que le entren por parámetro
        /// </summary>
        /// <param name="imagesForAnalyzing">Fotos para la verificación</param>
        /// <param name="photoResultExpectedExpression">Expresión solicitada</param>
        /// <param name="recognitionAccess">Acceso del reconocimiento</param>
        /// <param name="appConfig">Configuración de la aplicación</param>
        /// <returns>Resultado de la verificación de vida con la mejor foto</returns>
        public async Task<RekognitionResultEventArgs> PerformCheck(List<Resultados> imagesForAnalyzing, PhotoResultExpectedExpression photoResultExpectedExpression, RecognitionAccess recognitionAccess, AppConfiguration appConfig)
        {
            // Obtiene todas las detecciones de la colección de imágenes
            List<FaceDetailExtended> rekognitionFaces = await GetFacesFromCapture(imagesForAnalyzing);

            // No usable single-face frame at all gives a different message from having too few
            // frames. Neither of these results returns a best picture.
            if (rekognitionFaces.Count == 0)
            {
                return new RekognitionResultEventArgs(false, appConfig.RecognitionResultNoFaces, null, recognitionAccess);
            }

            // Frames that were dropped for having zero or several faces do not count toward
            // CameraMinimumFrames.
            if (rekognitionFaces.Count < appConfig.CameraMinimumFrames)
            {
                return new RekognitionResultEventArgs(false, appConfig.RecognitionResultNotAcceptable, null, recognitionAccess);
            }

            // Orden inverso para que salgan los que solo llevan lentes primero luego los demás, obviamente, en cada grupo, el más perfecto
            IOrderedEnumerable<FaceDetailExtended> bestPicture = rekognitionFaces
                .OrderByDescending(face => face.FaceDetail.FaceOccluded.Value)
                .ThenByDescending(face => face.FaceDetail.FaceOccluded.Confidence)
                .ThenBy(face => face.FaceDetail.EyesOpen.Value)
                .ThenByDescending(face => face.FaceDetail.EyesOpen.Confidence)
                .ThenBy(face => face.FaceDetail.Smile.Value)
                .ThenByDescending(face => face.FaceDetail.Smile.Confidence)
                .ThenByDescending(face => face.FaceDetail.Confidence);

            if (appConfig.LivenessProofTooCloseValidation)
            {
                // BoundingBox sizes are fractions of the image, 0 to 1. If any single frame's face
                // is wider or taller than the configured fraction, the whole check fails, and this
                // happens before any liveness call is made.
                if (bestPicture.Where(face => face.FaceDetail.BoundingBox.Width > appConfig.RecognitionBoundingBoxTooClose || face.FaceDetail.BoundingBox.Height > appConfig.RecognitionBoundingBoxTooClose).ToList().Count > 0)
                {
                    return new RekognitionResultEventArgs(false, appConfig.RecognitionResultTooClose, bestPicture.FirstOrDefault(), recognitionAccess);
                }
            }

            // The liveness proof runs on all kept frames, not only on the best picture.
            KeyValuePair<bool, string> checkLivenessProof = await PerformLivenessProof(photoResultExpectedExpression, rekognitionFaces, appConfig);

            if (!checkLivenessProof.Key)
            {
                return new RekognitionResultEventArgs(false, checkLivenessProof.Value, bestPicture.FirstOrDefault(), recognitionAccess);
            }

            return new RekognitionResultEventArgs(checkLivenessProof.Key, checkLivenessProof.Value, bestPicture.FirstOrDefault(), recognitionAccess);
        }

        /// <summary>
        /// Obtiene el Per_Id a partir del identificador externo de la imagen
        /// </summary>
        /// <param name="externalImageId">Identificador externo de la imagen</param>
        /// <returns>Per_Id, o -1 si no se pudo obtener</returns>
        private static int ExternalImageIdToPerId(string externalImageId)
        {
            // Reverses PerIdToExternalId. For example, "iRI_42.JPG" gives 42. Any id not in that
            // form gives -1, and a null id throws.
            if (!int.TryParse(externalImageId.Replace(AppConstants.aws_s3_rekognition_collection_file_prefix, "").Replace(AppConstants.aws_s3_rekognition_collection_file_sufix, ""), out int perId))
            {
                return -1;
            }
            return perId;
        }

        /// <summary>
        /// Forma el identificador externo de la imagen a partir del Per_Id
        /// </summary>
        /// <param name="perId">Per_Id</param>
        /// <returns>Identificador externo de la imagen</returns>
        private static string PerIdToExternalId(int perId)
        {
            // For example, 42 gives "iRI_42.JPG". ExternalImageIdToPerId and Collection_Duplicado
            // depend on exactly this format.
            return $"{AppConstants.aws_s3_rekognition_collection_file_prefix}{perId}{AppConstants.aws_s3_rekognition_collection_file_sufix}";
        }

        /// <summary>
        /// Indica si existe la Collection de la empresa
        /// </summary>
        /// <param name="empresa">Empresa</param>
        /// <returns>True si existe</returns>
        public async Task<bool> Collection_Existe(string empresa)
        {
            // Collection ids are the upper-cased company name in every collection method, so
            // "demo" and "DEMO" point to the same collection.
            string collectionId = empresa.ToUpper();

            // Any error while describing the collection is reported as "does not exist".
            return await Collection_Descripcion(collectionId) != null;
        }

        /// <summary>
        /// Crea la Collection de la empresa
        /// </summary>
        /// <param name="empresa">Empresa</param>
        /// <returns>True si se creó</returns>
        public async Task<bool> Collection_Crear(string empresa)
        {
            try
            {
                string collectionId = empresa.ToUpper();

                CreateCollectionRequest request = new CreateCollectionRequest
                {
                    CollectionId = collectionId
                };

                CreateCollectionResponse response = await rekognitionClient.CreateCollectionAsync(request);
                // A service error throws and ends in the catch, so false can mean the collection
                // already exists or that the call failed.
                bool created = response.HttpStatusCode.HasSuccessResult();

                LogHelper.WriteLog($"{nameof(Collection_Crear)}: Creo Collection para '{empresa}': {created}", verbose_Mode: true);

                return created;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{nameof(Collection_Crear)}: Error para '{empresa}'{Environment.NewLine}{ex.Message}", verbose_Mode: true);

                return false;
            }
        }

        /// <summary>
        /// Elimina la Collection de la empresa
        /// </summary>
        /// <param name="empresa">Empresa</param>
        /// <returns>True si se eliminó</returns>
        public async Task<bool> Collection_Eliminar(string empresa)
        {
            try
            {
                LogHelper.WriteLog($"{nameof(Collection_Eliminar)}: Eliminando Collection para '{empresa}'", verbose_Mode: true);
                string collectionId = empresa.ToUpper();

                DeleteCollectionRequest request = new DeleteCollectionRequest
                {
                    CollectionId = collectionId
                };

                DeleteCollectionResponse response = await rekognitionClient.DeleteCollectionAsync(request);
                bool deleted = response.HttpStatusCode.HasSuccessResult();

                LogHelper.WriteLog($"{nameof(Collection_Eliminar)}: Eliminando Collection para '{empresa}': {deleted}", verbose_Mode: true);

                return deleted;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{nameof(Collection_Eliminar)}: Error para '{empresa}'{Environment.NewLine}{ex.Message}", verbose_Mode: true);

                return false;
            }
        }

        /// <summary>
        /// Obtiene la descripción de la Collection de la empresa
        /// </summary>
        /// <param name="empresa">Empresa</param>
        /// <returns>Descripción de la Collection, o null si no se pudo obtener</returns>
        public async Task<DescribeCollectionResponse> Collection_Descripcion(string empresa)
        {
            try
            {
                string collectionId = empresa.ToUpper();

                DescribeCollectionRequest request = new DescribeCollectionRequest
                {
                    CollectionId = collectionId
                };

                // DescribeCollection throws when the collection is missing, so the catch is the
                // normal path for "not found".
                DescribeCollectionResponse response = await rekognitionClient.DescribeCollectionAsync(request);

                if (response.HttpStatusCode.HasSuccessResult())
                {
                    return response;
                }

                return null;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{nameof(Collection_Descripcion)}: Error para '{empresa}'{Environment.NewLine}{ex.Message}", verbose_Mode: true);

                return null;
            }
        }

        /// <summary>
        /// Agrega el rostro de la persona a la Collection de la empresa
        /// </summary>
        /// <param name="empresa">Empresa</param>
        /// <returns>True si se agregó</returns>
        public async Task<bool> Collection_Agregar(string empresa, Amazon.Rekognition.Model.Image imageToAdd, int perId)
        {
            try
            {
                string collectionId = empresa.ToUpper();
                // The face is stored under PerIdToExternalId(perId). Indexing the same person
                // again adds another face with the same external id and does not replace the
                // earlier one.
                IndexFacesRequest request = new IndexFacesRequest()
                {
                    Image = imageToAdd,
                    CollectionId = collectionId,
                    ExternalImageId = PerIdToExternalId(perId),
                    DetectionAttributes = new List<string>() { "ALL" }
                };

                IndexFacesResponse response = await rekognitionClient.IndexFacesAsync(request);

                bool indexed = response.HttpStatusCode.HasSuccessResult();
                LogHelper.WriteLog($"{nameof(Collection_Agregar)}: Agregando Template para '{empresa}'. Per_Id: '{perId}': {indexed}", verbose_Mode: true);

                return indexed;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{nameof(Collection_Agregar)}: Error para '{empresa}'. Per_Id: '{perId}'{Environment.NewLine}{ex.Message}", verbose_Mode: true);

                return false;
            }
        }

        /// <summary>
        /// Verifica si el rostro ya existe en la Collection de la empresa bajo otra persona
        /// </summary>
        /// <param name="empresa">Empresa</param>
        /// <returns>True si está duplicado o si ocurrió un error</returns>
        public async Task<bool> Collection_Duplicado(string empresa, Amazon.Rekognition.Model.Image analizeImage, int perId, float threshold)
        {
            try
            {
                string collectionId = empresa.ToUpper();
                // Only the single best match is requested, so only that match decides whether the
                // face is a duplicate.
                SearchFacesByImageRequest request = new SearchFacesByImageRequest()
                {
                    CollectionId = collectionId,
                    Image = analizeImage,
                    FaceMatchThreshold = threshold,
                    MaxFaces = 1
                };

                // Para el tema del duplicidad recordar que hay que usar image para search y no el faceid

                SearchFacesByImageResponse response = await rekognitionClient.SearchFacesByImageAsync(request);

                if (response == null || response.FaceMatches == null || response.FaceMatches.Count == 0)
                {
                    LogHelper.WriteLog($"{nameof(Collection_Duplicado)}: Validando Duplicado para '{empresa}'. Per_Id: '{perId}': Sin templates", verbose_Mode: true);
                    return false;
                }

                // A best match that belongs to the same person is not a duplicate. That includes
                // re-enrolling someone who is already stored.
                if (response.FaceMatches[0].Face.ExternalImageId == PerIdToExternalId(perId))
                {
                    LogHelper.WriteLog($"{nameof(Collection_Duplicado)}: Validando Duplicado para '{empresa}'. Per_Id: '{perId}': Sin Duplicados", verbose_Mode: true);
                    return false;
                }

                LogHelper.WriteLog($"{nameof(Collection_Duplicado)}: Validando Duplicado para '{empresa}'. Per_Id: '{perId}': Duplicado. Se encontro el rostro en el Per_Id: '{response.FaceMatches[0].Face.ExternalImageId}'", verbose_Mode: true);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{nameof(Collection_Duplicado)}: Error para '{empresa}'. Per_Id: '{perId}'{Environment.NewLine}{ex.Message}", verbose_Mode: true);

                // Errors report the face as a duplicate, so a failed search blocks enrolment
                // instead of allowing it.
                return true;
            }
        }

        /// <summary>
        /// Busca el rostro en la Collection de la empresa
        /// </summary>
        /// <param name="empresa">Empresa</param>
        /// <returns>Per_Id encontrado, o null si no hay coincidencias</returns>
        public async Task<int?> Collection_Buscar(string empresa, Amazon.Rekognition.Model.Image searchImage, float threshold)
        {
            try
            {
                string collectionId = empresa.ToUpper();

                // The NONE quality filter lets low-quality faces be searched too, unlike the
                // MEDIUM filter used in CompareFaces.
                SearchFacesByImageRequest request = new SearchFacesByImageRequest
                {
                    CollectionId = collectionId,
                    FaceMatchThreshold = threshold,
                    Image = searchImage,
                    MaxFaces = 1,
                    QualityFilter = new QualityFilter("NONE")
                };

                // Para el tema del duplicidad recordar que hay que usar image para search y no el faceid

                SearchFacesByImageResponse response = await rekognitionClient.SearchFacesByImageAsync(request);

                if (response == null || response.FaceMatches == null || response.FaceMatches.Count == 0)
                {
                    return null;
                }
                // Tomar el indice:  FaceMatches[X].Face.ExternalImageId   X = indice

                FaceMatch faceMatch = response.FaceMatches[0];

                // A match whose external id is not in the "iRI_<n>.JPG" form returns -1, not null.
                return ExternalImageIdToPerId(faceMatch.Face.ExternalImageId);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{nameof(Collection_Buscar)}: Error para '{empresa}'. Threshold: '{threshold}'{Environment.NewLine}{ex.Message}", verbose_Mode: true);

                return null;
            }
        }

        /// <summary>
        /// Lista los rostros de la Collection de la empresa
        /// </summary>
        /// <param name="empresa">Empresa</param>
        /// <returns>Rostros de la Collection</returns>
        public async Task<List<Face>> Collection_Listar(string empresa)
        {
            try
            {
                string collectionId = empresa.ToUpper();
                List<Face> listed = new List<Face>();

                ListFacesResponse response = null;
                // The first request goes out with an empty token. Every later page uses the token
                // from the previous response, and the loop stops when no next token comes back.
                string paginationToken = string.Empty;
                do
                {
                    if (response != null)
                    {
                        paginationToken = response.NextToken;
                    }

                    ListFacesRequest request = new ListFacesRequest
                    {
                        CollectionId = collectionId,
                        MaxResults = 10,
                        NextToken = paginationToken,
                    };

                    response = await rekognitionClient.ListFacesAsync(request);

                    if (response.HttpStatusCode.HasSuccessResult() && response != null && response.Faces != null && response.Faces.Count > 0)
                    {
                        listed.AddRange(response.Faces);
                    }

                } while (response != null && string.IsNullOrEmpty(response.NextToken) == false);

                return listed;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"{nameof(Collection_Listar)}: Error para '{empresa}'{Environment.NewLine}{ex.Message}", verbose_Mode: true);

                // Any failure, even on a later page, throws away the pages already read and
                // returns an empty list.
                return new List<Face>();
            }
        }
    }
}
