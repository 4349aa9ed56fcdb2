// Stand-in for Obratia.Glimpse.Core.Dto: MediaProperties, Item, AudioInformation (SignalR payloads).
namespace Obratia.Glimpse.Core.Dto;

/// <summary>A named property of a media file, with optional detail and child properties.</summary>
public class Item
{
    public Item(string name, string value, string? detail, Item[]? children)
    {
        Name = name;
        Value = value;
        Detail = detail;
        Children = children;
    }

    public string Name { get; }
    public string Value { get; }
    public string? Detail { get; }
    public Item[]? Children { get; }
}

public class AudioInformation
{
    public int Track { get; init; }
    public int Channels { get; init; }
    public int SampleRate { get; init; }
    public string Format { get; init; }
}

/// <summary>Properties of a media file: one Item[] per video, audio and subtitle track, and the container's.</summary>
public class MediaProperties
{
    public MediaProperties(List<AudioInformation> audioInformation, List<Item[]> videoProperties,
        List<Item[]> audioProperties, List<Item[]> subtitleProperties, Item[] containerProperties)
    {
        AudioInformation = audioInformation;
        VideoProperties = videoProperties;
        AudioProperties = audioProperties;
        SubtitleProperties = subtitleProperties;
        ContainerProperties = containerProperties;
    }

    public List<AudioInformation> AudioInformation { get; }
    public List<Item[]> VideoProperties { get; }
    public List<Item[]> AudioProperties { get; }
    public List<Item[]> SubtitleProperties { get; }
    public Item[] ContainerProperties { get; }
}
