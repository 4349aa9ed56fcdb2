// Stand-in for the Obratia.Glimpse.Core media probe: MediaProperties items read from an open Obratia.Dib container.
using System.Globalization;
using Obratia.Dib;
using Obratia.Glimpse.Core.Dto;

namespace Obratia.Glimpse.Core.Models;

/// <summary>
/// Item names as the service reads them: "container_type" (FourCC in quotes), "container_duration"
/// (ms), "container_properties" › "container_TimeCode", "video_sample_rate" › "video_numerator" /
/// "video_denominator".
/// </summary>
internal static class MediaPropertiesReader
{
    public static MediaProperties Read(CContainerReader reader)
    {
        var audioInformation = new List<AudioInformation>();
        var audio = new List<Item[]>();
        for (var track = 0; track < reader.GetAudioMediaCount(); track++)
        {
            using var p = reader.GetAudioProperties(track);
            if (p == null)
            {
                continue;
            }
            var info = new AudioInformation
            {
                Track = track, Channels = p.GetChannels(), SampleRate = p.GetSampleRate(), Format = FourCC(p.GetFormat()),
            };
            audioInformation.Add(info);
            audio.Add(new[]
            {
                Leaf("audio_format", Quoted(info.Format)),
                Leaf("audio_channels", Invariant(info.Channels)),
                Leaf("audio_sample_rate", Invariant(info.SampleRate)),
            });
        }

        var video = new List<Item[]>();
        for (var track = 0; track < reader.GetVideoMediaCount(); track++)
        {
            using var v = reader.GetVideoProperties(track);
            if (v == null)
            {
                continue;
            }
            var rate = v.GetMediaSampleRate().ToDouble();
            var (numerator, denominator) = Fraction(rate);
            video.Add(new[]
            {
                new Item("video_sample_rate", Invariant(rate), null, new[]
                {
                    Leaf("video_numerator", Invariant(numerator)),
                    Leaf("video_denominator", Invariant(denominator)),
                }),
            });
        }

        var subtitles = new List<Item[]>();
        for (var track = 0; track < reader.GetSubtitleMediaCount(); track++)
        {
            using var s = reader.GetSubtitleProperties(track);
            if (s != null)
            {
                subtitles.Add(new[] { Leaf("subtitle_format", Quoted(FourCC(s.GetFormat()))) });
            }
        }

        var container = new List<Item>
        {
            Leaf("container_type", Quoted(FourCC(reader.GetFormat()))),
            Leaf("container_duration", Invariant(reader.GetDurationInMilliseconds())),
        };
        var type = ReadString(reader, ContainerProperty.Container.Type);
        if (!string.IsNullOrEmpty(type))
        {
            container.Add(Leaf("container_type", Quoted(type)));
        }
        var timeCode = ReadString(reader, ContainerProperty.Container.TimeCode);
        if (!string.IsNullOrEmpty(timeCode))
        {
            container.Add(new Item("container_properties", "", null, new[] { Leaf("container_TimeCode", timeCode) }));
        }

        return new MediaProperties(audioInformation, video, audio, subtitles, container.ToArray());
    }

    private static string? ReadString(CContainerReader reader, string key)
    {
        if (reader.GetProperty(key, out var value).Failed() || value == null)
        {
            return null;
        }
        using (value)
        using (var text = value.ToString())
        {
            return CString.IsNullOrEmpty(text) ? null : text.GetChars();
        }
    }

    /// <summary>Frame rate as a fraction: whole rates over 1, NTSC-style rates (e.g. 29.97) over 1001.</summary>
    private static (long Numerator, long Denominator) Fraction(double rate)
    {
        var over1001 = (long)Math.Round(rate * 1001);
        return over1001 % 1001 == 0 ? (over1001 / 1001, 1) : (over1001, 1001);
    }

    private static Item Leaf(string name, string value) => new(name, value, null, null);

    private static string Invariant(IFormattable value) => value.ToString(null, CultureInfo.InvariantCulture);

    private static string Quoted(string fourCC) => $"'{fourCC}'";

    private static string FourCC(uint four) =>
        new(new[] { (char)(four >> 24), (char)((four >> 16) & 0xff), (char)((four >> 8) & 0xff), (char)(four & 0xff) });
}
