/*
 * Base data for a captured movement: the logged-in user, the result images, tags, an optional
 * server time, the local time and an upload flag.
 */
using System;
using System.Collections.Generic;
using Dll.Shared.norraRix.MobileApps.Models;

namespace norraRix.Personas.Models
{
    public class ProcessingMovement
    {
        public User LoggedUserData { get; set; }
        public List<Resultados> ImagesFromResult { get; set; }
        public Dictionary<string, object> Tags { get; set; }
        public DateTime? ServerTime { get; set; }
        public DateTime LocalTime { get; set; }
        public bool HasUploaded { get; set; }

        /// <summary>
        /// References are stored without copying, and HasUploaded starts false unless the caller
        /// passes true.
        /// </summary>
        public ProcessingMovement(User loggedUserData, List<Resultados> imagesFromResult, Dictionary<string, object> tags, DateTime? serverTime, DateTime localTime, bool hasUploaded = false)
        {
            LoggedUserData = loggedUserData;
            ImagesFromResult = imagesFromResult;
            Tags = tags;
            ServerTime = serverTime;
            LocalTime = localTime;
            HasUploaded = hasUploaded;
        }
    }
}
