/*
 * Carries caption layout limits between the SignalR layer and the persisted CaptionsConfiguration.
 * Two static delegates copy the same six values in opposite directions, and each builds a new
 * object. Adding a property means updating both delegates, or the new value is silently dropped on
 * one trip.
 */
using System;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.SignalR.Dto
{
    public class CaptionsConfigurationDto
    {
        public CaptioningMode Mode { get; set; }

        public int MaxLineCount { get; set; }

        public int MaxLineLength { get; set; }

        public double MinDuration { get; set; }

        public double MaxDuration { get; set; }

        public double MaxCPS { get; set; }

        /// <summary>
        /// The conversions are get-only properties set once at type initialization, so the same
        /// delegate instance can be passed wherever a Func is expected, such as Select. A null
        /// argument fails when the lambda reads its first property.
        /// </summary>
        public static Func<CaptionsConfiguration, CaptionsConfigurationDto> FromCaptionsConfiguration { get; } = (CaptionsConfiguration configuration) =>
            new CaptionsConfigurationDto()
            {
                Mode = configuration.Mode,
                MaxLineCount = configuration.MaxLineCount,
                MaxLineLength = configuration.MaxLineLength,
                MinDuration = configuration.MinDuration,
                MaxDuration = configuration.MaxDuration,
                MaxCPS = configuration.MaxCPS
            };

        public static Func<CaptionsConfigurationDto, CaptionsConfiguration> FromCaptionsConfigurationDto { get; } = (CaptionsConfigurationDto configuration) =>
            new CaptionsConfiguration()
            {
                Mode = configuration.Mode,
                MaxLineCount = configuration.MaxLineCount,
                MaxLineLength = configuration.MaxLineLength,
                MinDuration = configuration.MinDuration,
                MaxDuration = configuration.MaxDuration,
                MaxCPS = configuration.MaxCPS
            };
    }
}
