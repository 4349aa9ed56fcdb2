// Stand-in for the Dib engine's value types: strings, variants, property sets, byte arrays and locked data references.
using System.Runtime.InteropServices;

namespace Obratia.Dib
{
    public class CString : CObject
    {
        private readonly string _chars;

        public CString(string chars) => _chars = chars ?? "";

        public string GetChars() => _chars;

        public static bool IsNullOrEmpty(CString? s) => s == null || s._chars.Length == 0;
    }

    public class CVariant : CObject
    {
        internal readonly object? Value;

        public CVariant(float value) => Value = value;

        public CVariant(CProperties value) => Value = value;

        internal CVariant(string value) => Value = value;

        public new CString? ToString() => Value == null ? null : new CString(Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture)!);
    }

    public class CVariantArray : CObject
    {
        internal readonly CVariant?[] Items;

        public CVariantArray(int count) => Items = new CVariant?[count];

        public int GetCount() => Items.Length;

        public void Set(int index, CVariant value) => Items[index] = value;
    }

    public class CProperties : CObject
    {
        internal readonly Dictionary<string, object> Values = new();

        public CResult SetProperty(string key, object value)
        {
            Values[key] = value;
            return CResult.Ok;
        }
    }

    public class CStringCVariantDictionary : CObject
    {
    }

    public class CByteArray : CObject
    {
        internal readonly byte[] Data;

        private CByteArray(byte[] data) => Data = data;

        public static CResult FromByteArray(byte[] data, int length, out CByteArray? array)
        {
            array = new CByteArray(data[..length]);
            return CResult.Ok;
        }
    }

    public class CMemoryStream : CObject
    {
        internal readonly byte[] Data;

        public CMemoryStream(CByteArray array) => Data = array.Data;
    }

    public class CContainerStreamContext : CObject
    {
        internal readonly byte[] Data;

        public CContainerStreamContext(CMemoryStream stream) => Data = stream.Data;
    }

    public static class CDataReference
    {
        public const int ReadOnly = 1;
    }

    public class CLockedDataReference : CObject
    {
        private readonly byte[] _data;
        private GCHandle _handle;

        internal CLockedDataReference(byte[] data) => _data = data;

        public void Lock(int mode)
        {
            if (!_handle.IsAllocated)
                _handle = GCHandle.Alloc(_data, GCHandleType.Pinned);
        }

        public IntPtr GetData()
        {
            Lock(CDataReference.ReadOnly);
            return _handle.AddrOfPinnedObject();
        }

        public int GetLength() => _data.Length;

        public override void Dispose()
        {
            if (_handle.IsAllocated)
                _handle.Free();
        }
    }

    public class CRational
    {
        private readonly long _numerator;
        private readonly long _denominator;

        public CRational(long numerator, long denominator)
        {
            _numerator = numerator;
            _denominator = denominator;
        }

        public double ToDouble() => _denominator == 0 ? 0 : (double)_numerator / _denominator;
    }
}
