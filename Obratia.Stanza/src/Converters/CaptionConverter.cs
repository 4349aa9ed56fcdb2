/*
 * Converts a TTML caption document into another subtitle format by running a generated workflow
 * script. The script reads the TTML's first subtitle track, passes it through a 'ciem' subtitle
 * converter configured by a property dictionary, and writes the result to a container. The
 * constructor does all the setup: it fixes the output path, builds the property dictionary from
 * the format, frame rate, drop-frame flag and JSON options, and embeds that dictionary and both
 * paths in the script text. Start must be called afterwards to write the TTML to a temporary file
 * and run the script, and FilePath then names the output.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using Obratia.Dib;
using Microsoft.CSharp.RuntimeBinder;
using Obratia.Stanza.Converters.Workflow;

namespace Obratia.Stanza.Converters
{
    public class CaptionConverter
    {
        /// <summary>
        /// Output path, built once in the constructor from the caller's base name plus the
        /// extension that GetDefaultExtension picks from the unpadded format.
        /// </summary>
        private readonly string _filePath;
        private readonly System.Threading.CancellationToken _cancellationToken;
        /// <summary>
        /// Script text is fixed when the constructor finishes, so changes made to _ciemProperties
        /// after that point never reach the run.
        /// </summary>
        private string _script;
        /// <summary>
        /// Temporary path that Start writes _ttml to and that the script's reader opens.
        /// </summary>
        private string _srcTtmlPath;
        private string _ttml;
        /// <summary>
        /// Properties handed to the 'ciem' converter; InitializeConverter and the Set...Options
        /// helpers fill it, and a later write to a key replaces an earlier one.
        /// </summary>
        private Dictionary<string, object> _ciemProperties;
        public CaptionConverter(string ttml, string format, double framerate, bool dropFrame, string options, bool demoMode, string fullFileNameWithoutExtension, System.Threading.CancellationToken cancellationToken)
        {
            // The extension comes from the unpadded format, e.g. base name "Movie" with "ptxt"
            // gives "Movie.txt" and with "scc" gives "Movie.scc".
            _filePath = $"{fullFileNameWithoutExtension}.{GetDefaultExtension(format)}";
            _cancellationToken = cancellationToken;
            // Three-character codes are padded to four, e.g. "scc" becomes "scc ", which is what
            // the case labels in GetOutputContainer and InitializeConverter compare against.
            if(format.Length == 3)
                format = $"{format} ";
            // This has to run before the script text is built, because the script serializes
            // _ciemProperties.
            InitializeConverter(format, framerate, dropFrame, options, demoMode);
            _ttml = ttml;
            // Takes a temporary name and replaces its extension with "ttml".
            _srcTtmlPath = System.IO.Path.ChangeExtension(WflTools.GetTempName(), "ttml");
            // Only subtitle track 0 of the reader feeds the converter, and the writer's container
            // code comes from GetOutputContainer using the padded format.
            _script = $@"
var reader = new ContainerReader({WflTools.GetScriptPath(_srcTtmlPath)});
reader.SubtitleSegmentation = false;
var ciem = new SubtitleConverter('ciem');
{WflTools.SerializeWflProperties(_ciemProperties, "ciem")}
var writer = new ContainerWriter({WflTools.GetScriptPath(_filePath)}, '{GetOutputContainer(format)}');
reader.tracks.subtitle[0]->ciem->writer;
";
        }

        /// <summary>
        /// SCC and MCC output keep their own padded code as the container, and every other format,
        /// e.g. "vtt ", goes to "sdoc"; an unpadded "scc" would fall through to "sdoc".
        /// </summary>
        public string GetOutputContainer(string format)
        {
            switch (format)
            {
                case "scc ":
                    return format;
                case "mcc ":
                    return format;
                default:
                    return "sdoc";
            }
        }

        /// <summary>
        /// Text-style formats map to "txt" and both DCP variants to "xml"; any other code is used
        /// as its own extension with surrounding spaces trimmed.
        /// </summary>
        public string GetDefaultExtension(string format)
        {
            switch (format)
            {
                case "ptxt":
                case "avds":
                    return "txt";
                case "sDCP":
                case "iDCP":
                    return "xml";
                default:
                    return format.Trim();
            }
        }

        /// <summary>
        /// The TTML is written before the script runs because the script's reader opens
        /// _srcTtmlPath, which is also passed to RunScriptAsync in an array.
        /// </summary>
        public async System.Threading.Tasks.Task Start()
        {
            await System.IO.File.WriteAllTextAsync(_srcTtmlPath, _ttml);
            await WflTools.RunScriptAsync(_script, Step, _cancellationToken, 100, new[] { _srcTtmlPath });
        }

        /// <summary>
        /// Progress callback handed to RunScriptAsync; the value is ignored.
        /// </summary>
        public void Step(float progress)
        {
        }

        public string FilePath
        {
            get
            {
                return _filePath;
            }
        }

        /// <summary>
        /// "mcc " is turned into "c708" before StringToFour, so MCC output is configured as C708
        /// captions and OutputFormat is stored as "c708". Frame rate and drop frame are stored only
        /// for the formats listed in the condition below.
        /// </summary>
        private void InitializeConverter(string format, double framerate, bool dropFrame, string options, bool demoMode = false)
        {
            _ciemProperties = new Dictionary<string, object>();
            if (format == "mcc ")
            {
            	format = "c708";
            }
            
            var formatType = DibProperties.StringToFour(format);
            _ciemProperties["OutputFormat"] = format;
            if ((formatType == SubtitleFormat.SCC) ||
                (formatType == SubtitleFormat.STL) ||
                (formatType == SubtitleFormat.C708) ||
                (formatType == SubtitleFormat.PlainText) ||
                (formatType == SubtitleFormat.AvidDS) ||
                (formatType == SubtitleFormat.SmpteDCP))
            {
                _ciemProperties["CaptionOutputFrameRate"] = framerate;
                _ciemProperties["CaptionOutputDropFrame"] = dropFrame;
            }

            // options is JSON with one optional section per format, and only the section matching
            // formatType is applied. Malformed JSON makes DeserializeObject throw, and that
            // exception is not caught in this method.
            if (!string.IsNullOrEmpty(options))
            {
                dynamic settings = JsonConvert.DeserializeObject(options);
                if (formatType == SubtitleFormat.STL && settings != null && settings.stlSettings != null)
                    SetStlOptions(settings.stlSettings);
                if ((formatType == SubtitleFormat.PlainText) && settings != null && settings.textSettings != null)
                    SetTextOptions(settings.textSettings);
                if ((formatType == SubtitleFormat.SCC) && settings != null && settings.channelSettings != null)
                    SetSccOptions(settings.channelSettings);
                if ((formatType == SubtitleFormat.VTT) && settings != null && settings.vttSettings != null)
                    SetVttOptions(settings.vttSettings);
                // The same dcpSettings section applies to both SMPTE and InterOp DCP, although the
                // frame-rate properties above are set only for SMPTE.
                if ((formatType == SubtitleFormat.SmpteDCP || formatType == SubtitleFormat.InterOpDCP) && settings != null && settings.dcpSettings != null)
                    SetDcpOptions(settings.dcpSettings);
            }
            // The watermark flag is written for every format, whether or not options were given.
            _ciemProperties["SubtitleApplyWatermark"] = demoMode;
        }

        /// <summary>
        /// Each section is walked as name/value pairs, and unknown names are skipped. An entry
        /// whose access fails is swallowed by the catch, which leaves any earlier value in place.
        /// </summary>
        private void SetDcpOptions(dynamic settings)
        {
            foreach (dynamic s in settings)
            {
                try
                {
                    switch (s.Name)
                    {
                        case "fontUri":
                            // Values are stored as strings, and a null JSON value stores null.
                            _ciemProperties["DcpFontUri"] = s.Value?.ToString();
                            break;
                        case "reelNumber":
                            _ciemProperties["ReelNumber"] = s.Value?.ToString();
                            break;
                        case "title":
                            _ciemProperties["ContentTitle"] = s.Value?.ToString();
                            break;
                        case "language":
                            _ciemProperties["SubtitleLanguageTag"] = s.Value?.ToString();
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The channel defaults to 0 when it is missing or its value cannot be cast to int, because
        /// the failed cast is swallowed.
        /// </summary>
        private void SetSccOptions(dynamic settings)
        {
            int channel = 0;
            foreach (dynamic s in settings)
            {
                try
                {
                    switch (s.Name)
                    {
                        case "channel":
                            channel = (int)s.Value;
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception) { }
            }

            _ciemProperties["OutputChannel"] = channel;
            // A channel above 1, e.g. 2, also sets SccOutputField to 1; channels 0 and 1 leave
            // that key unset.
            if (channel > 1)
                _ciemProperties["SccOutputField"] = 1;
        }

        /// <summary>
        /// All three text properties are written even when their keys are missing, and each
        /// defaults to 0.
        /// </summary>
        private void SetTextOptions(dynamic settings)
        {
            var timecodeFormat = 0;
            var timecodeOption = 0;
            var lineDelimiter = 0;

            foreach (dynamic s in settings)
            {
                try
                {
                    switch (s.Name)
                    {
                        case "tcOption":
                            timecodeOption = (int)s.Value;
                            break;
                        case "tcFormat":
                            timecodeFormat = (int)s.Value;
                            break;
                        case "lineDelimiter":
                            lineDelimiter = (int)s.Value;
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception) { }
            }

            _ciemProperties["TextTimecodeOption"] = timecodeOption;
            _ciemProperties["TextTimecodeFormat"] = timecodeFormat;
            _ciemProperties["TextLineDelimiter"] = lineDelimiter;
        }

        private void SetStlOptions(dynamic settings)
        {
            // Defaults are double-height characters on, code page 850, and 0 for model, data
            // encoding, language and timecode status.
            bool heightSetting = true;
            int modelSetting = 0, languageSetting = 0, subtitleLanguageSetting = 0, codePageSetting = 850, tcInfoSetting = 0;
            string timeCodeStartOfProgramSetting = "";
            Dictionary<string, string> metaData = new Dictionary<string,string>();
            string subtitleLanguageTag = null;

            foreach (dynamic s in settings)
            {
                try
                {
                    // A null name is treated as "". The framerate and dropframe entries are
                    // ignored here, so those values come only from the constructor arguments.
                    switch (s.Name ?? "")
                    {
                        case "framerate":
                        case "dropframe":
                        case "":
                            break;
                        case "isDoubleHeightChars":
                            heightSetting = (bool)s.Value;
                            break;
                        case "model":
                            var model = s.Value?.ToString();
                            switch (model)
                            {
                                // Any model other than "teletext", including a missing value,
                                // gives display standard 0.
                                case "open":
                                    modelSetting = 0;
                                    break;
                                case "teletext":
                                    modelSetting = 1;
                                    break;
                                default:
                                    modelSetting = 0;
                                    break;
                            }
                            break;
                        case "fileEncoding":
                            codePageSetting = (int)s.Value;
                            break;
                        case "dataEncoding":
                            languageSetting = (int)s.Value;
                            break;
                        case "subtitleLanguage":
                            subtitleLanguageSetting = (int)s.Value;
                            break;
                        case "timeCodeStartOfProgram":
                            // Keeps the first 11 characters, e.g. "10:00:00:00.000" gives
                            // "10:00:00:00". A shorter string throws inside Substring and is
                            // swallowed, which leaves the setting empty, so no start-of-program
                            // property is written.
                            timeCodeStartOfProgramSetting = ((string)s.Value).Substring(0, 11);
                            break;
                        case "timeCodeStatus":
                            // The flag is stored as 1 for true and 0 for false.
                            tcInfoSetting = (bool)s.Value ? 1 : 0;
                            break;
                        default:
                            // Any other key with a non-empty value becomes an EBU metadata entry
                            // under its own name, and a repeated name keeps the last value.
                            var elementName = s.Value?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(elementName))
                            {
                                metaData[s.Name] = elementName;
                            }
                            break;
                    }
                }
                catch (Exception) { }
            }

            // EbuMetadata is added only when at least one entry was collected.
            if (metaData.Count > 0)
            {
                _ciemProperties["EbuMetadata"] = metaData;
            }
            _ciemProperties["EbuTimeCodeStatus"] = tcInfoSetting;
            if (!string.IsNullOrEmpty(timeCodeStartOfProgramSetting))
            {
                _ciemProperties["EbuTimeCodeStartOfProgram"] = timeCodeStartOfProgramSetting;
            }
            _ciemProperties["SubtitleTeletextHeight"] = heightSetting;
            _ciemProperties["SubtitleTeletextDisplayStandard"] = modelSetting;
            // The dataEncoding number picks a character-set name that is stored as
            // SubtitleLanguageTag; 0 and any unlisted number leave the tag unset.
            switch (languageSetting)
            {
                case 1:
                    subtitleLanguageTag = "Latin/Cyrillic";
                    break;
                case 2:
                    subtitleLanguageTag = "Latin/Arabic";
                    break;
                case 3:
                    subtitleLanguageTag = "Latin/Greek";
                    break;
                case 4:
                    subtitleLanguageTag = "Latin/Hebrew";
                    break;
                case 0:
                default:
                    break;
            }

            if (!string.IsNullOrEmpty(subtitleLanguageTag))
            {
                _ciemProperties["SubtitleLanguageTag"]=subtitleLanguageTag;
            }
            _ciemProperties["SubtitleLanguageCode"] = subtitleLanguageSetting;
            _ciemProperties["SubtitleCodePage"] = codePageSetting;
        }

        /// <summary>
        /// Each entry becomes a boolean property named after its key with the first letter
        /// upper-cased, e.g. "someFlag": true becomes "SomeFlag" = true. A null or empty key, or a
        /// value that cannot be cast to bool, throws and is swallowed, so that entry is skipped.
        /// </summary>
        private void SetVttOptions(dynamic settings)
        {
            foreach (dynamic s in settings)
            {
                try
                {
                    string key = s.Name;
                    key = key[0].ToString().ToUpper() + key.Substring(1);
                    _ciemProperties[key] = (bool)s.Value;
                }
                catch (Exception) { }
            }

        }
    }
}
