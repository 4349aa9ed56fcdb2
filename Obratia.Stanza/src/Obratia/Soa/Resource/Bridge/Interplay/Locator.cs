using System;
using Obratia.Soa.Media;

namespace Obratia.Soa.Resource.Bridge.Interplay
{
    /// <summary>
    /// Class Locator .
    /// </summary>
    public class Locator
    {
        /// <summary>
        /// color of the locator
        /// </summary>
        public LocatorColor Color;

        /// <summary>
        /// Comment for the Locator.
        /// </summary>
        public string Comment;

        /// <summary>
        /// Time code display for the locator.
        /// </summary>
        public TimeCode Time;

        /// <summary>
        /// Track specified display for the locator.
        /// </summary>
        public string Track;

        /// <summary>
        /// Username of the owner of the locator.
        /// </summary>
        public string Username;

        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <returns>System.String.</returns>
        public override string ToString()
        {
            var formatTimeCode = Time.ToString();
            return $"{formatTimeCode} {Color} {Comment}";
        }
    }
}
