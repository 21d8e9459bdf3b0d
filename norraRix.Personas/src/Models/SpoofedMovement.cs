/*
 * Records a capture rejected as spoofed: every shared field goes through the ProcessingMovement
 * constructor, including hasUploaded, which defaults to false, and only a MotivoRechazo value and
 * a free-text Causa string are added on top.
 */
using System;
using System.Collections.Generic;
using Dll.Shared.norraRix.MobileApps.Models;

namespace norraRix.Personas.Models
{
    /// <summary>
    /// Movement rejected as spoofed, with the rejection reason and a free-text cause.
    /// </summary>
    public class SpoofedMovement : ProcessingMovement
    {
        public MotivoRechazo MotivoRechazo { get; set; }
        public string Causa { get; set; }
        public SpoofedMovement(MotivoRechazo motivoRechazo, string causa, User loggedUserData, List<Resultados> imagesFromResult, Dictionary<string, object> tags, DateTime? serverTime, DateTime localTime, bool hasUploaded = false) : base(loggedUserData, imagesFromResult, tags, serverTime, localTime, hasUploaded)
        {
            MotivoRechazo = motivoRechazo;
            Causa = causa;
        }
    }


}
