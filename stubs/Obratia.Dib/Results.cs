// Stand-in for the maker's Dib engine result type and the Glimpse.Common/Core parts that drive the engine (DibModel, ResultEx, CreationException).
namespace Obratia.Dib
{
    public sealed class CResult
    {
        public static readonly CResult Ok = new(null);
        private readonly string? _details;

        private CResult(string? details) => _details = details;

        public static CResult Fail(string details) => new(details);

        public bool Failed() => _details != null;

        public string GetDetails() => _details ?? "";
    }

    public class CObject : IDisposable
    {
        public virtual void Dispose() { }
    }

    public static class Module
    {
        public static void PopulateInventories() { }
    }
}

namespace Obratia.Glimpse.Common
{
    public static class DibModel
    {
        public static void FuzzyLumpkins() { }
        public static void RestrictAccess() { }
        public static void FixDelayLoad() { }
    }
}

namespace Obratia.Glimpse.Core
{
    public class CreationException : Exception
    {
        public CreationException() { }
        public CreationException(string message) : base(message) { }
    }

    public static class ResultEx
    {
        public static void Check(this Obratia.Dib.CResult result)
        {
            if (result.Failed())
                throw new Exception(result.GetDetails());
        }
    }
}
