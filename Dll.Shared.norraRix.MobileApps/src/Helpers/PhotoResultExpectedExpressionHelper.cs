using Dll.Shared.norraRix.MobileApps.Models;
using System;

namespace Dll.Shared.norraRix.MobileApps.Helpers
{
    public static class PhotoResultExpectedExpressionHelper
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Elige al azar el gesto a pedir en la prueba de vida
        /// </summary>
        public static PhotoResultExpectedExpression GenerateRandomExpectedExpression()
        {
            return (PhotoResultExpectedExpression)random.Next(0, 6);
        }
    }
}
