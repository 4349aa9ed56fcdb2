/*
 * Decides whether two TTML region elements describe the same display region by comparing their tts
 * styling attributes after normalising them. Lengths become a number with three decimals plus its
 * unit, decimal values become integers scaled by 10000, and colours become hex strings.
 * RegionEquals is the entry point: it checks origin, extent, five plain string attributes,
 * opacity, padding, background colour and a custom ccmode attribute in turn, and returns false at
 * the first difference. In most of these checks an absent attribute counts as its RegionDefaults
 * value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Obratia.Stanza.Converters.Teletext;

namespace Obratia.Stanza.Ttml;

internal static class TtmlWrapperHelper
{
	/// <summary>
	/// Maps colour names to #rrggbbaa strings. The lookup is case-sensitive, so "Red" is not found.
	/// </summary>
	private static readonly Dictionary<string, string> ColorNameMap = new Dictionary<string, string>
	{
		{
			"transparent",
			"#00000000"
		},
		{ "black", "#000000ff" },
		{ "silver", "#c0c0c0ff" },
		{ "gray", "#808080ff" },
		{ "white", "#ffffffff" },
		{ "maroon", "#800000ff" },
		{ "red", "#ff0000ff" },
		{ "purple", "#800080ff" },
		{ "fuchsia", "#ff00ffff" },
		{ "magenta", "#ff00ffff" },
		{ "green", "#008000ff" },
		{ "lime", "#00ff00ff" },
		{ "olive", "#808000ff" },
		{ "yellow", "#ffff00ff" },
		{ "navy", "#000080ff" },
		{ "blue", "#0000ffff" },
		{ "teal", "#008080ff" },
		{ "aqua", "#00ffffff" },
		{ "cyan", "#00ffffff" }
	};

	/// <summary>
	/// Scales by 10000 and rounds so that equal values written differently compare equal, for
	/// example "1", "1.0" and "1.00001" all give 10000. Text that does not parse gives 0, and
	/// float.TryParse uses the invariant culture.
	/// </summary>
	private static int ParseFloat(string value)
	{
		if (!float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result))
		{
			return 0;
		}
		return System.Convert.ToInt32(System.Math.Round(result * 10000f));
	}

	/// <summary>
	/// Takes the first unit from the list that occurs after at least one character and reformats
	/// the number before it, so "10.5%" becomes "10.500%" and "12px" becomes "12.000px". With no
	/// unit, or a null value (its exception is swallowed), the result is "0.000" with no unit.
	/// </summary>
	private static string ParseLength(string value)
	{
		double result = 0.0;
		string foundUnit = string.Empty;
		try
		{
			string[] units = new string[4] { "%", "px", "em", "c" };
			int unitIndex = 0;
			foreach (string unit in units)
			{
				if ((unitIndex = value.IndexOf(unit)) > 0)
				{
					foundUnit = unit;
					double.TryParse(value.Substring(0, unitIndex), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
					break;
				}
			}
		}
		catch (System.Exception)
		{
		}
		return $"{result:0.000}{foundUnit}";
	}

	/// <summary>
	/// Returns ("", "") for an absent or empty attribute and (fix, "") when the value equals the
	/// default text. Otherwise it normalises the first two space-separated tokens, and a value with
	/// only one token makes parts[1] throw.
	/// </summary>
	private static (string first, string second) ParseOriginExtent(XElement r, string name, string fix)
	{
		string value = r.Attribute(TtmlNamespaces.Tts + name)?.Value;
		if (string.IsNullOrEmpty(value))
		{
			return ("", "");
		}
		if (value.Equals(fix))
		{
			return (fix, "");
		}
		string[] parts = value.Split(' ');
		return (ParseLength(parts[0]), ParseLength(parts[1]));
	}

	private static (string first, string second) GetOrigin(XElement r)
	{
		return ParseOriginExtent(r, "origin", RegionDefaults.origin);
	}

	private static (string first, string second) GetExtent(XElement r)
	{
		return ParseOriginExtent(r, "extent", RegionDefaults.extent);
	}

	/// <summary>
	/// Like ParseOriginExtent, but it normalises every space-separated token, so "5px 10px" becomes
	/// ["5.000px", "10.000px"].
	/// </summary>
	private static string[] ParseArray(XElement r, string name, string fix)
	{
		string value = r.Attribute(TtmlNamespaces.Tts + name)?.Value;
		if (string.IsNullOrEmpty(value))
		{
			return System.Array.Empty<string>();
		}
		if (value.Equals(fix))
		{
			return new string[1] { fix };
		}
		return System.Array.ConvertAll(value.Split(' '), (string s) => ParseLength(s));
	}

	private static bool DiffArrays(XElement r1, XElement r2, string id, string defaultValue)
	{
		return !ParseArray(r1, id, defaultValue).SequenceEqual(ParseArray(r2, id, defaultValue));
	}

	/// <summary>
	/// A missing value on the second element stands in as defaultValue. So r1 "after" against an
	/// absent r2 is compared with the default, and both absent never differ.
	/// </summary>
	private static bool DiffStrings(XElement r1, XElement r2, string id, string defaultValue)
	{
		string text = r1.Attribute(TtmlNamespaces.Tts + id)?.Value;
		string text2 = r2.Attribute(TtmlNamespaces.Tts + id)?.Value;
		if (!string.IsNullOrEmpty(text))
		{
			return !text.Equals(string.IsNullOrEmpty(text2) ? defaultValue : text2);
		}
		if (!string.IsNullOrEmpty(text2) && !text2.Equals(defaultValue))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same rule as DiffStrings, but both sides go through ParseFloat before comparing.
	/// </summary>
	private static bool DiffFloats(XElement r1, XElement r2, string id, string defaultValue)
	{
		string text = r1.Attribute(TtmlNamespaces.Tts + id)?.Value;
		string text2 = r2.Attribute(TtmlNamespaces.Tts + id)?.Value;
		int num;
		if (!string.IsNullOrEmpty(text))
		{
			num = ParseFloat(text);
			return !num.Equals(ParseFloat(string.IsNullOrEmpty(text2) ? defaultValue : text2));
		}
		if (!string.IsNullOrEmpty(text2))
		{
			num = ParseFloat(text2);
			if (!num.Equals(ParseFloat(defaultValue)))
			{
				return true;
			}
		}
		return false;
	}

	public static string ParseColor(XElement r, string name)
	{
		return ParseColor(r.Attribute(TtmlNamespaces.Tts + name));
	}

	/// <summary>
	/// An empty or absent attribute gives the colour mapped to RegionDefaults.backgroundColor,
	/// which must be a key of ColorNameMap. "#rrggbb" gets an opaque alpha like the names and rgb();
	/// other values starting with '#' are returned unchanged, so "#fff" and "#ffffffff" do not match.
	/// </summary>
	public static string ParseColor(XAttribute a)
	{
		string text = a?.Value.Trim();
		if (string.IsNullOrEmpty(text))
		{
			return ColorNameMap[RegionDefaults.backgroundColor];
		}
		if (text.StartsWith('#'))
		{
			return text.Length == 7 ? text + "ff" : text;
		}
		if (text.StartsWith("rgb"))
		{
			int open = text.IndexOf('(') + 1;
			int close = text.IndexOf(')');
			if (open < close)
			{
				try
				{
					// int.Parse tolerates surrounding spaces, so "rgb(255, 0, 0)" gives "#ff0000ff"
					// and "rgba(0,0,0,128)" gives "#00000080". Any non-integer part or other
					// component count falls through to an empty string.
					int[] components = System.Array.ConvertAll(text.Substring(open, close - open).Split(','), (string x) => int.Parse(x));
					switch (components.Length)
					{
					case 3:
						return $"#{components[0]:x2}{components[1]:x2}{components[2]:x2}ff";
					case 4:
						return $"#{components[0]:x2}{components[1]:x2}{components[2]:x2}{components[3]:x2}";
					}
				}
				catch (System.Exception)
				{
				}
			}
			return string.Empty;
		}
		// Unknown names yield an empty string, which RegionEquals treats as not equal.
		if (!ColorNameMap.ContainsKey(text))
		{
			return string.Empty;
		}
		return ColorNameMap[text];
	}

	/// <summary>
	/// Null on either side means not equal. The checks run cheapest-first and stop at the first
	/// mismatch.
	/// </summary>
	public static bool RegionEquals(XElement region, XElement otherRegion)
	{
		if (region == null || otherRegion == null)
		{
			return false;
		}
		var origin1 = GetOrigin(region);
		var origin2 = GetOrigin(otherRegion);
		if (origin1.first != origin2.first || origin1.second != origin2.second)
		{
			return false;
		}
		var extent1 = GetExtent(region);
		var extent2 = GetExtent(otherRegion);
		if (extent1.first != extent2.first || extent1.second != extent2.second)
		{
			return false;
		}
		Dictionary<string, string> stringDefaults = new Dictionary<string, string>
		{
			{ "displayAlign", RegionDefaults.displayAlign },
			{ "display", RegionDefaults.display },
			{ "visibility", RegionDefaults.visibility },
			{ "writingMode", RegionDefaults.writingMode },
			{ "zIndex", RegionDefaults.zIndex }
		};
		foreach (KeyValuePair<string, string> item in stringDefaults)
		{
			if (DiffStrings(region, otherRegion, item.Key, item.Value))
			{
				return false;
			}
		}
		if (DiffFloats(region, otherRegion, "opacity", RegionDefaults.opacity))
		{
			return false;
		}
		if (DiffArrays(region, otherRegion, "padding", RegionDefaults.padding))
		{
			return false;
		}
		string backgroundColor = ParseColor(region, "backgroundColor");
		string otherBackgroundColor = ParseColor(otherRegion, "backgroundColor");
		// An unparsable colour on region fails the check even if otherRegion is identical, so regions with
		// unrecognised colours never compare equal.
		if (string.IsNullOrEmpty(backgroundColor) || !backgroundColor.Equals(otherBackgroundColor))
		{
			return false;
		}
		// A missing ccmode counts as "po" on both sides.
		string ccMode = region.Attribute(TtmlNamespaces.Obratia + "ccmode")?.Value ?? "po";
		string otherCcMode = otherRegion.Attribute(TtmlNamespaces.Obratia + "ccmode")?.Value ?? "po";
		if (ccMode != otherCcMode)
		{
			return false;
		}
		return true;
	}
}
