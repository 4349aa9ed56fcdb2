/*
 * Reads media and subtitle metadata through the injected manager-model provider and derives frame
 * rates, timecodes and container formats from the returned property trees. Most public methods
 * fetch MediaProperties by path, then search the video or container Item lists by name.
 * GetFramerate reports a parse failure in a FrameRate error field, GetTimeCodeAndFrameRate throws
 * instead, and GetProjectTimeCodeOffset turns format failures into a null timecode. Small helper
 * types convert frame rates to duration/time-scale pairs and uint codes to four-character strings
 * and back, and map step-wise progress fractions onto percentages.
 */
using System.IO;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.Dto;
using Obratia.Soa.Media;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.SignalR.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obratia.Stanza.Converters.Workflow {

    public class DibProperties {

        private readonly IManagerModelProviderWithLoadBalancing _managerModelProvider;
        private readonly ILogger<DibProperties> _logger;

        public DibProperties(IManagerModelProviderWithLoadBalancing managerModelProvider,
            ILogger<DibProperties> logger) {
            _managerModelProvider = managerModelProvider;
            _logger = logger;
        }

        public async Task<MediaProperties> GetMediaProperties(string path) {
            var properties = await _managerModelProvider.GetManagerModelMediaProperties(new FileIdentifier(path, false));
            return properties;
        }

        /// <summary>
        /// Reads the numerator and denominator children of the "video_sample_rate" item, e.g.
        /// "30000" and "1001" → (30000, 1001). A missing item or an unparsable value throws
        /// ArgumentException.
        /// </summary>
        private (long Numerator, long Denominator) GetFramerateFromVideoProperties(Item[] videoProperties) {
            var child = videoProperties?.FirstOrDefault(item => item.Name == "video_sample_rate");
            var numeratorItem = child?.Children?.FirstOrDefault(item => item.Name == "video_numerator");
            var denominatorItem = child?.Children?.FirstOrDefault(item => item.Name == "video_denominator");
            if (numeratorItem != null && denominatorItem != null
                                      && long.TryParse(numeratorItem.Value, out var numerator)
                                      && long.TryParse(denominatorItem.Value, out var denominator)) {
                return (numerator, denominator);
            }
            throw new ArgumentException("frame rate not found");
        }
        
        /// <summary>
        /// Missing video properties still throw CreationException, but a frame-rate parse failure
        /// returns a FrameRate with Error set and a zero numerator and denominator.
        /// </summary>
        public async Task<FrameRate> GetFramerate(string path) {
            var properties = await GetMediaProperties(path);

            var videoProperties = properties.VideoProperties?.FirstOrDefault();
            if (videoProperties == null) {
                throw new CreationException("video properties not found");
            }
            try {
                var (numerator, denominator) = GetFramerateFromVideoProperties(videoProperties);
                return new FrameRate(numerator, denominator);
            } catch (Exception ex) {
                return new FrameRate("couldn't get frame rate: " + ex.Message);
            }
        }

        /// <summary>
        /// Depth-first search: each item is tested before its descendants, and those before later
        /// siblings. It returns the first match, or null when there is no match or the list is
        /// null.
        /// </summary>
        public Item ItemChildren(IEnumerable<Item> items, string name) {
            if (items == null) {
                return null;
            }
            foreach (var item in items) {
                if (item.Name == name) {
                    return item;
                }
                var child = ItemChildren(item.Children, name);
                if (child != null) {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Yields "" when the timecode item or its value is absent.
        /// </summary>
        private string GetTimeCodeFromContainerProperties(Item[] containerProperties) => ItemChildren(containerProperties, "container_TimeCode")?.Value ?? "";

        public async Task<string> GetVideoTimeCode(string path) {
            var properties = await GetMediaProperties(path);

            return GetTimeCodeFromContainerProperties(properties.ContainerProperties);
        }
        
        /// <summary>
        /// Unlike GetFramerate, a missing frame rate throws here. The rate is returned as a double,
        /// e.g. 30000 / 1001 ≈ 29.97.
        /// </summary>
        public async Task<(string TimeCode, double FrameRate)> GetTimeCodeAndFrameRate(string path) {
            var properties = await GetMediaProperties(path);

            var videoProperties = properties.VideoProperties?.FirstOrDefault();
            if (videoProperties == null) {
                throw new CreationException("video properties not found");
            }
            var (numerator, denominator) = GetFramerateFromVideoProperties(videoProperties);

            var framerate = (double)numerator / denominator;
            var timeCode = GetTimeCodeFromContainerProperties(properties.ContainerProperties);

            return (timeCode, framerate);
        }

        /// <summary>
        /// The timecode comes from a user-defined "timecode@rate" string or from the video
        /// metadata. Only FormatException is handled and yields a null timecode; exceptions thrown
        /// by GetTimeCodeAndFrameRate propagate.
        /// </summary>
        public async Task<(TimeCode TimeCode, double FrameRate)> GetProjectTimeCodeOffset(ProjectFullDto projectDto) {
            
            var frameRate = (double) 0;
            try {
                string timeCodeStr;
                
                if (projectDto.SelectedTimecodeTrack == "User-defined Timecode" &&
                    !string.IsNullOrWhiteSpace(projectDto.UserDefinedTimecode)
                ) {
                    var tc = projectDto.UserDefinedTimecode;
                    // Example: "01:00:00:00@25" splits into "01:00:00:00" and 25; any number of
                    // '@' other than one is rejected.
                    var parts = tc.Split('@');
                    if (parts.Length != 2) {
                        throw new FormatException("user defined timecode format: " + tc);
                    }
                    timeCodeStr = parts[0];
                    // double.Parse uses the current culture and throws FormatException on bad
                    // input, which the catch below handles.
                    frameRate = double.Parse(parts[1]);
                } else {
                    (timeCodeStr, frameRate) = await GetTimeCodeAndFrameRate(projectDto.VideoFile);
                    // Fewer than 11 characters cannot hold hh:mm:ss:ff, so the metadata value is
                    // treated as having no timecode.
                    if (timeCodeStr.Length < 11) {
                        throw new FormatException("no TC in video metadata");
                    }
                }
                

                var timeCode = new TimeCode(frameRate, IsTimecodeDropFrame(frameRate, timeCodeStr));
                // BaseTimecode created from a string will be in form of hh:mm:ss;fr or hh:mm:ss:fr
                timeCode.FromString(timeCodeStr);
                return (timeCode, frameRate);
            } catch (FormatException ex) {
                _logger.LogWarning($"Couldn't parse video timecode. Captions will not be offsetted. Error: {ex.Message}");
            }
            // no timecode - defaults to 00:00:00@fr
            return (null, frameRate);
        }
        
        /// <summary>
        /// Drop frame applies only to rates whose floor is 29 or 59, marked by "DF" (not "NDF") or
        /// a ';' separator. For example, 29.97 with "01:00:00;00" is true, while 25 with the same
        /// string is false.
        /// </summary>
        private bool IsTimecodeDropFrame(double frameRate, string stringTimecode) =>
            (Math.Floor(frameRate) == 29 || Math.Floor(frameRate) == 59)
            && ((stringTimecode.Contains("DF") && !stringTimecode.Contains("NDF")) || stringTimecode.Contains(';'));

        public async Task<string> GetFormat(string path) {
            var properties = await GetMediaProperties(path);
            // Single quotes are trimmed from the container type; the compared value keeps its
            // four-character form with a trailing space.
            string format = properties.ContainerProperties?.FirstOrDefault(item => item.Name == "container_type")?.Value
                ?.Trim('\''); 
            format ??= "";

            // Looks like MOV and MP4 has the same type. Use file extension to distinct these two.
            if (format.Equals("mp4 ") && Path.GetExtension(path).ToLower().Trim().Equals(".mov"))
                format = "mov ";
            
            return format;
        }
        
        /// <summary>
        /// Writes the most significant byte first on any platform, e.g. 0x41424344 → "ABCD".
        /// </summary>
        public static string FourToString(uint four) {
            var bytes = BitConverter.GetBytes(four);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return string.Join(string.Empty, bytes.Select(x => (char)x));
        }

        /// <summary>
        /// Reverses FourToString using only the first four characters; shorter strings throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static uint StringToFour(string str) {
            if (str.Length < 4)
                throw new ArgumentOutOfRangeException();
            return ((uint)str[0] << 24) + ((uint)str[1] << 16) + ((uint)str[2] << 8) + ((uint)str[3]);
        }

        public async Task<uint> GetSubtitleFormat(string path)
        {
            var format = await _managerModelProvider.GetSubtitleFormat(new FileIdentifier(path, false));
            return format;
        }
        
        /// <summary>
        /// The provider reads formats from files, so the bytes go to a temporary file. The finally
        /// block removes it and ignores delete errors, so the format or the original exception
        /// still reaches the caller.
        /// </summary>
        public async Task<uint> GetSubtitleFormat(byte[] content)
        {
            // TSF file format (GetSubtitleFormat, etc.) works on files, not memory data
            var tempPath = WflTools.GetTempName();
            try {
                await File.WriteAllBytesAsync(tempPath, content);
                var format = await GetSubtitleFormat(tempPath);
                return format;
            }
            catch (Exception) {
                throw;
            }
            finally {
                // remove temp file
                if (File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch (Exception) { }
                }
            }
        }
        
    }

    /// <summary>
    /// Framerate equals TimeScale / FrameDuration, e.g. 24000 / 1001 ≈ 23.976.
    /// </summary>
    public class Rate {
        public double Framerate { get; set; }
        public int FrameDuration { get; set; }
        public int TimeScale { get; set; }

        public Rate(double framerate, int frameDuration, int timeScale) {
            Framerate = framerate;
            FrameDuration = frameDuration;
            TimeScale = timeScale;
        }
    }

    public class FrameRate {
        public long Numerator { get; set; } = 0;
        public long Denominator { get; set; } = 0;
        public string Error { get; set; } = null;

        public FrameRate() {
            
        }
        
        public FrameRate(string error) {
            this.Error = error;
        }
        
        public FrameRate(long numerator, long denominator) {
            this.Numerator = numerator;
            this.Denominator = denominator;
        }

        public double ToDouble() => (double) this.Numerator / this.Denominator;
    }

    public class FramerateConverter {
        /// <summary>
        /// Picks the first known rate within 0.01, e.g. 29.97 or 29.975 → (1001, 30000). An
        /// unmatched rate such as 12 falls back to the 29.97 entry.
        /// </summary>
        public static (int FrameDuration, int TimeScale) FractionalRate(double framerate) {
            var knownFramerates = new[] {
                new Rate(23.976, 1001, 24000),
                new Rate(24f, 1, 24),
                new Rate(25f, 1, 25),
                new Rate(29.97, 1001, 30000),
                new Rate(30f, 1, 30),
                new Rate(50f, 1, 50),
                new Rate(59.94, 1001, 60000),
                new Rate(60f, 1, 60)
            };

            var foundGroup = knownFramerates.Where(e => Math.Abs(e.Framerate - framerate) < .01).ToArray();
            if (foundGroup.Length == 0)
            {
                foundGroup = new[] { knownFramerates[3] };
            }

            return (foundGroup[0].FrameDuration, foundGroup[0].TimeScale);  
        }

    }

    public class Progress {

        /// <summary>
        /// Gives item number a 100/count share of the range, offset by its index. Example: count 4,
        /// number 1, current 0.5 → step 25, start 25 → 37.5. With fewer than two items or an index
        /// at or past count, current spans the full 0–100.
        /// </summary>
        public static float GetProgress(uint count, uint number, float current) {
            double step = count < 2 || count <= number ? 100 : (double)100 / count;
            double start = count < 2 || count <= number ? 0 : step * number;
            return (float)(start + step * current);
        }

        /// <summary>
        /// Maps current onto [start, end] when start ≤ 100, start ≤ end and the span is at most
        /// 100, e.g. 20..60 at 0.5 → 40. Otherwise the step is 100, so 50..10 at 0.5 → 100.
        /// </summary>
        public static float MapProgress(uint start, uint end, float current) {
            double step = start <= 100 && start <= end && start + 100 >= end ? (int) (end - start) : 100;
            return (float)(start + step * current);
        }
        
    }

}
