/*
 * One captured face movement: the Rekognition face detail, the full image and thumbnail, the
 * expected expression, the logged-in user, tags, times and display texts.
 */
using System;
using System.Collections.Generic;
using Amazon.Rekognition.Model;
using Dll.Shared.norraRix.MobileApps.Models;

namespace norraRix.Personas.Models
{
    public class InsertedMovement
    {
        public FaceDetail FaceDetail { get; set; }
        public byte[] Img { get; set; }
        public byte[] Thumbnail { get; set; }
        public PhotoResultExpectedExpression PhotoResultExpectedExpression { get; set; }
        public User LoggedUserData { get; set; }
        public Dictionary<string, object> Tags { get; set; }
        /// <summary>
        /// ServerTime is nullable and LocalTime is not, so only the local time is sure to hold a
        /// value.
        /// </summary>
        public DateTime? ServerTime { get; set; }
        public DateTime LocalTime { get; set; }
        public string Titulo { get; set; }
        public string Mensaje { get; set; }
        public bool HasUploaded { get; set; }

        /// <summary>
        /// The given references are stored as they are, so the arrays and the tag dictionary stay
        /// shared with the caller. HasUploaded starts false unless the caller passes it.
        /// </summary>
        public InsertedMovement(FaceDetail faceDetail, byte[] img, byte[] thumbnail, PhotoResultExpectedExpression photoResultExpectedExpression, User loggedUserData, Dictionary<string, object> tags, DateTime? serverTime, DateTime localTime, string titulo, string mensaje, bool hasUploaded = false)
        {
            FaceDetail = faceDetail;
            Img = img;
            Thumbnail = thumbnail;
            PhotoResultExpectedExpression = photoResultExpectedExpression;
            LoggedUserData = loggedUserData;
            Tags = tags;
            ServerTime = serverTime;
            LocalTime = localTime;
            Titulo = titulo;
            Mensaje = mensaje;
            HasUploaded = hasUploaded;
        }
    }
}
