/*
 * A ProcessingMovement extended with the expected expression and the RecognitionAccess of the
 * capture.
 */
using System;
using System.Collections.Generic;
using Dll.Shared.norraRix.MobileApps.Models;

namespace norraRix.Personas.Models
{
    public class OfflineMovement : ProcessingMovement
    {
        public PhotoResultExpectedExpression PhotoResultExpectedExpression { get; set; }
        public RecognitionAccess RecognitionAccess { get; set; }
        /// <summary>
        /// The user, images, tags, times and upload flag go to the base constructor. Only the two
        /// extra fields are set here, and HasUploaded defaults to false.
        /// </summary>
        public OfflineMovement(PhotoResultExpectedExpression photoResultExpectedExpression, RecognitionAccess recognitionAccess, User loggedUserData, List<Resultados> imagesFromResult, Dictionary<string, object> tags, DateTime? serverTime, DateTime localTime, bool hasUploaded = false) : base(loggedUserData, imagesFromResult, tags, serverTime, localTime, hasUploaded)
        {
            PhotoResultExpectedExpression = photoResultExpectedExpression;
            RecognitionAccess = recognitionAccess;
        }
    }


}
