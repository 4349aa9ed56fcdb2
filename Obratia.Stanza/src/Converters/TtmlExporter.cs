/*
 * Converts a TTML string into a subtitle document file through a native reader, converter and
 * writer chain. The constructor builds the chain in order: a reader over an in-memory copy of the
 * text, a converter set up from the reader's track properties, and a writer set up from the
 * converter's output properties. If any step fails, it releases whatever was created. Start runs
 * two loops on a worker thread, first feeding reader samples into the converter and then converter
 * samples into the writer, and releases the chain at the end. Each instance therefore supports one
 * Start.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Obratia.Dib;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.Converters
{
    public class TtmlExporter
    {
        private CContainerReader _reader;
        private CSubtitleConverter _converter;
        private CContainerWriter _writer;
        private readonly string _filePath;
        private readonly CancellationToken _cancellationToken;

        public TtmlExporter(string ttml, int profile, int timeFormat, bool setFramerate, double framerate, bool setAspectRatio, int arNumerator, int arDenominator, string language, bool allowOverlaps, bool demoMode, string fullFileNameWithoutExtension, string extension, CancellationToken cancellationToken)
        {
            // The extension is trimmed and lower-cased, so " SRT" gives "name.srt" and an empty
            // value gives "name.ttml".
            _filePath = fullFileNameWithoutExtension + "." + GetExtension(extension);
            _cancellationToken = cancellationToken;
            try
            {
                InitializeReader(ttml);
                InitializeConverter(ttml, profile, timeFormat, setFramerate, framerate, setAspectRatio, arNumerator, arDenominator, language, allowOverlaps, demoMode);
                InitializeWriter();
            }
            catch
            {
                // Null-conditional calls, because the failure may happen before the later members
                // exist.
                _reader?.Dispose();
                _converter?.Dispose();
                _writer?.Dispose();
                throw;
            }
        }

        public static string GetExtension(string ext)
        {
            if ((string.IsNullOrEmpty(ext)))
            {
                return "ttml";
            }
            return ext.Trim().ToLower();
        }

        public Task Start()
        {
            return Task.Run(() =>
            {
                try
                {
                    while(true)
                    {
                        // Cancellation is checked once per sample, between native calls, not
                        // during them.
                        if (_cancellationToken.IsCancellationRequested)
                        {
                            _cancellationToken.ThrowIfCancellationRequested();
                        }

                        CSubtitleSample sample;
                        ResultEx.Check(_reader.ReadSubtitleSample(0, out sample));
                        // The final null sample is written to the converter too, before the
                        // reader's index is closed and the loop stops.
                        ResultEx.Check(_converter.WriteSample(sample));
                        if(sample is null)
                        {
                            ResultEx.Check(_reader.EndIndex());
                            break;
                        }

                        // Each non-null sample is released after it has been written.
                        sample.Dispose();
                    }

                    while(true)
                    {
                        if (_cancellationToken.IsCancellationRequested)
                        {
                            _cancellationToken.ThrowIfCancellationRequested();
                        }

                        CSubtitleSample sampleRead;
                        ResultEx.Check(_converter.ReadSample(out sampleRead));
                        // A null sample from the converter ends its output; it is not passed to
                        // the writer, whose index is closed instead.
                        if(sampleRead is not null)
                        {
                            ResultEx.Check(_writer.WriteSubtitleSample(0, sampleRead));
                        }

                        if (sampleRead is null)
                        {
                            ResultEx.Check(_writer.EndIndex());
                            break;
                        }

                        sampleRead.Dispose();
                    }
                }
                catch
                {
                    // The first error is the one reported; an error while releasing after it is dropped.
                    try
                    {
                        Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
                // The chain is released on success as well as on failure, so the instance cannot
                // be started again.
                Dispose();
            });
        }

        public string FilePath => _filePath;

        /// <summary>
        /// The converter's End result is checked before release; the finally block still releases
        /// the converter and writer if End reports a failure, and that failure then propagates.
        /// </summary>
        public void Dispose()
        {
            _reader.Dispose();
            try
            {
                ResultEx.Check(_converter.End());
            }
            finally
            {
                _converter.Dispose();
                _writer.Dispose();
            }
        }

        /// <summary>
        /// Needs the converter already begun, because the writer's single subtitle track is
        /// declared from the converter's output properties; BeginIndex opens the writer for the
        /// track 0 writes in Start.
        /// </summary>
        private void InitializeWriter()
        {
            _writer = CContainerWriter.Create(new CString(_filePath), ContainerFormat.SubtitleDocument);
            using var outputProperties = _converter.GetOutputProperties();
            ResultEx.Check(_writer.AddSubtitleMedia(outputProperties));
            ResultEx.Check(_writer.BeginIndex());
        }

        /// <summary>
        /// Input properties come from reader track 0, so InitializeReader must run first, and every
        /// property is set before Begin.
        /// </summary>
        private void InitializeConverter(string ttml, int profile, int timeFormat, bool setFramerate, double framerate, bool setAspectRatio, int arNumerator, int arDenominator, string language, bool allowOverlaps, bool demoMode)
        {
            _converter = CSubtitleConverterInventory.CreateInstance(FilterType.CiemConverter);
            using var inputProperties = _reader.GetSubtitleProperties(0);
            ResultEx.Check(_converter.SetInputProperties(inputProperties));

            ResultEx.Check(_converter.SetProperty(CodeBookProperty.MediaFilter.OutputFormat, SubtitleFormat.TTML));
            ResultEx.Check(_converter.SetProperty(CodeBookProperty.CiemConverter.SubtitleTtmlProfile, profile));

            // With no language given, the root element's xml:lang is used; text that fails to
            // parse leaves the language unset.
            if (string.IsNullOrEmpty(language))
            {
                try
                {
                    var document = XElement.Parse(ttml);
                    language = document?.Attribute(TtmlNamespaces.Xml + "lang")?.Value;
                }
                catch (Exception)
                {
                }
            }

            if (!string.IsNullOrEmpty(language))
            {
                ResultEx.Check(_converter.SetProperty(CodeBookProperty.CiemConverter.SubtitleLanguageTag, language));
            }

            ResultEx.Check(_converter.SetProperty(CodeBookProperty.CiemConverter.TtmlTimeExpressionMode, timeFormat));
            ResultEx.Check(_converter.SetProperty(CodeBookProperty.CiemConverter.TtmlForceIncludeFrameRate, setFramerate));

            // The frame rate is sent only when it is forced into the output.
            if (setFramerate)
            {
                ResultEx.Check(_converter.SetProperty(CodeBookProperty.CiemConverter.CaptionOutputFrameRate, framerate));
            }
            // Only profiles 2 and 5 get aspect ratio and overlap settings; the numerator and
            // denominator go in as bitmap width and height, for example 16 and 9.
            if (profile is 2 or 5)
            {
                ResultEx.Check(_converter.SetProperty(CodeBookProperty.CiemConverter.TtmlIncludeAspectRatio, setAspectRatio));
                if (setAspectRatio)
                {
                    ResultEx.Check(_converter.SetProperty(
                        CodeBookProperty.CiemConverter.SubtitleBitmapWidth, arNumerator));
                    ResultEx.Check(_converter.SetProperty(
                        CodeBookProperty.CiemConverter.SubtitleBitmapHeight, arDenominator));
                }

                ResultEx.Check(_converter.SetProperty(CodeBookProperty.CiemConverter.TtmlAllowAsynchronousOverlaps, allowOverlaps));
            }
            if (demoMode)
            {
                ResultEx.Check(_converter.SetProperty(CodeBookProperty.CiemConverter.SubtitleApplyWatermark, true));
            }

            ResultEx.Check(_converter.Begin());
        }

        /// <summary>
        /// Wraps the text's UTF-8 bytes in a native memory stream and opens a TTML reader over it;
        /// if the byte array comes back null, no reader is created.
        /// </summary>
        private void InitializeReader(string ttml)
        {
            var bytes = Encoding.UTF8.GetBytes(ttml);
            CByteArray.FromByteArray(bytes, bytes.Length, out var byteArray);

            if (byteArray == null) return;

            using var memoryStream = new CMemoryStream(byteArray);
            using var context = new CContainerStreamContext(memoryStream);

            // The array wrapper is released once the stream is built; the stream and context are
            // released when the method returns, after the reader has been created and begun.
            byteArray.Dispose();

            _reader = CContainerReader.Create(context, ContainerFormat.TTML);
            ResultEx.Check(_reader.BeginIndex());
        }
    }
}
