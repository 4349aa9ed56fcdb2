// Stand-in for Obratia.Glimpse.Core's small shared types: FileIdentifier, Device, IManagerModel, IManagerModelProvider, ResultKind, CommandResult.
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.Dto;
using Obratia.Glimpse.Core.Models;

namespace Obratia.Glimpse.Core
{
    /// <summary>A media file (or "main|sidecar|..." files) and whether it is opened for growing-file access.</summary>
    public record FileIdentifier(string Path, bool Open = false);

    /// <summary>Where a model decodes: in software or on GPU n (Hardware0 + n).</summary>
    public enum Device
    {
        Software = -1,
        Hardware0 = 0,
        Hardware1,
        Hardware2,
        Hardware3,
    }

    /// <summary>One open media file in the engine.</summary>
    public interface IManagerModel
    {
        void ResetIdleTimer();

        IndexerWrapper GetIndexerWrapper();

        MediaProperties GetMediaProperties();
    }

    public enum ResultKind
    {
        Success,
        Failure,
        Timeout,
        NotSupported,
    }

    public class CommandResult
    {
        public CommandResult(ResultKind resultKind, string? message = null)
        {
            ResultKind = resultKind;
            Message = message;
        }

        public ResultKind ResultKind { get; }
        public string? Message { get; }
    }
}

namespace Obratia.Glimpse
{
    /// <summary>Hands out the model of a file, creating it on first use.</summary>
    public interface IManagerModelProvider : IDisposable
    {
        IManagerModel GetManagerModelForFile(FileIdentifier file);

        bool TryUnloadFile(FileIdentifier file, Action<FileIdentifier>? unloaded = null);
    }
}
