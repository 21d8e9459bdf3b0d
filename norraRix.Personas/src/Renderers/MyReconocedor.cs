/*
 * Content page for one face-recognition capture, holding the expression the user must show and the
 * RecognitionAccess. Other code calls SetPhotoResult with the captured images, or Cancel. Both
 * raise OnPhotoResult with the page's expression and access, and Cancel passes null images. The
 * hardware back button is swallowed, so pressing it does not close the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dll.Shared.norraRix.MobileApps;
using Dll.Shared.norraRix.MobileApps.Extensions;
using Dll.Shared.norraRix.MobileApps.Helpers;
using Dll.Shared.norraRix.MobileApps.Models;
using norraRix.Personas.Helpers;
using norraRix.Personas.Models;
using Xamarin.Forms;

namespace norraRix.Personas.Renderers
{
    public class MyReconocedor : ContentPage
    {
        public readonly PhotoResultExpectedExpression photoResultExpectedExpression;
        public readonly RecognitionAccess recognitionAccess;
        private readonly User loginUser;

        public MyReconocedor(PhotoResultExpectedExpression photoResultExpectedExpression, RecognitionAccess recognitionAccess)
        {
            this.loginUser = PreferencesHelper.GetLoginUser();
            this.photoResultExpectedExpression = photoResultExpectedExpression;
            this.recognitionAccess = recognitionAccess;
        }
        public MyReconocedor(RecognitionAccess recognitionAccess)
        {
            // loginUser is set before GetAvailableExpresion runs, because that method reads its
            // AppConfiguration. A null user or configuration throws here.
            this.loginUser = PreferencesHelper.GetLoginUser();
            this.photoResultExpectedExpression = GetAvailableExpresion();
            this.recognitionAccess = recognitionAccess;
        }

        /// <summary>
        /// Redraws until an enabled expression comes up; if no expression is enabled, no expression
        /// is asked for.
        /// </summary>
        private PhotoResultExpectedExpression GetAvailableExpresion()
        {
            var xpre = PhotoResultExpectedExpressionHelper.GenerateRandomExpectedExpression();

            var xconf = this.loginUser.AppConfiguration.GetExpressionConfig(xpre);

            if (!xconf.Available)
            {
                // When a draw is disabled, all enum values are checked. If none is enabled the
                // method stops; otherwise it recurses into a fresh draw, so the recursion depth
                // depends on the random results.
                if (!Enum.GetValues(typeof(PhotoResultExpectedExpression)).Cast<PhotoResultExpectedExpression>().Any(e => this.loginUser.AppConfiguration.GetExpressionConfig(e).Available))
                {
                    return PhotoResultExpectedExpression.NoExpression;
                }
                return this.GetAvailableExpresion();
            }

            return xpre;
        }

        public delegate void PhotoResultEventHandler(List<Resultados> images, PhotoResultExpectedExpression photoResultExpectedExpression, RecognitionAccess recognitionAccess);
        public event PhotoResultEventHandler OnPhotoResult;
        public void SetPhotoResult(List<Resultados> images)
        {
            OnPhotoResult?.Invoke(images, this.photoResultExpectedExpression, this.recognitionAccess);
        }
        public void Cancel()
        {
            // A null image list tells OnPhotoResult handlers that the capture was cancelled.
            OnPhotoResult?.Invoke(null, this.photoResultExpectedExpression, this.recognitionAccess);
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page stays open.
            return true;
        }
    }
}
