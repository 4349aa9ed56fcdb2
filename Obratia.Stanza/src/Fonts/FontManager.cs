/*
 * Finds font files in the operating system's font folders, loads each one with SixLabors.Fonts,
 * and keeps one file path per family name, preferring a file that has a Regular style. The scan
 * runs once per instance, on the first GetFontDefinitions call, and its result is cached. When the
 * font settings list family names, only installed families with those names are returned. If the
 * list is empty or reading the settings throws, the full installed list is returned instead.
 */
using System.Runtime.InteropServices;
using Obratia.Stanza.Settings.Managers;
using SixLabors.Fonts;

namespace Obratia.Stanza.Fonts;

public class FontManager : IFontManager
{
	/// <summary>
	/// Matched against Path.GetExtension ignoring case, so a file ending in .TTF is also found.
	/// </summary>
	public static string[] FontExtensions = [".ttf", ".ttc", ".otf"];
	private readonly IFontSettingsManager _settingsManager;
	/// <summary>
	/// Stays null until the first scan and is never refreshed afterward, so fonts installed later
	/// are not seen by this instance.
	/// </summary>
	private IEnumerable<FontDefinition>? _systemFonts;

	public FontManager(IFontSettingsManager settingsManager)
	{
		_settingsManager = settingsManager;
	}

	public IEnumerable<FontDefinition> GetFontDefinitions()
	{
		_systemFonts ??= EnumerateInstalledFonts();
		IEnumerable<FontDefinition> fonts = new List<FontDefinition>(_systemFonts);
		try
		{
			var availableFamilyNames = _settingsManager.GetFonts();
			if (availableFamilyNames.Any())
			{
				// Keeps installed fonts whose Name matches a configured family, in installed-list
				// order, and is evaluated lazily when the caller enumerates the result; configured
				// names with no installed font simply don't appear.
				fonts = fonts.IntersectBy(availableFamilyNames, f => f.Name);
				return fonts;
			}
		}
		catch (Exception)
		{
			// Just return system fonts for now and hope the error is temporary.
		}
		return _systemFonts;
	}

	public IEnumerable<string> GetFontPaths()
	{
		// macOS gets three fixed folders, Linux the system and local font folders with their subfolders, and every other platform the Fonts special folder.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			return
			[
				"/System/Library/Fonts/Supplemental",
				"/System/Library/Fonts",
				"/Library/Fonts",
			];
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			// Font packages install in subfolders; the scan and the font route look one level deep,
			// so each folder is listed, the deepest first (a file's URL is made from its own folder).
			return new[] { "/usr/share/fonts", "/usr/local/share/fonts" }.Where(Directory.Exists)
				.SelectMany(root => Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Append(root))
				.OrderByDescending(folder => folder.Length).ToArray();
		}
		else
		{
			// Windows only at this point
			return [Environment.GetFolderPath(Environment.SpecialFolder.Fonts)];
		}
	}

	public IEnumerable<FontDefinition> EnumerateInstalledFonts()
	{
		var fontPaths = GetFontPaths();

		// The dictionary stores the family name as the key and the font path as the value
		var fontDefinitions = new Dictionary<string, string>();

		foreach (var systemFontFolder in fontPaths)
		{
			foreach (var fontFile in Directory.GetFiles(systemFontFolder))
			{
				var extension = Path.GetExtension(fontFile);
				if (FontExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
				{
					// A fresh collection per file limits the returned families to this file, so
					// the path recorded for a family is the file it came from.
					var collection = new FontCollection();

					IEnumerable<FontFamily>? families;
					try
					{
						// A .ttc file can hold several families, so AddCollection returns all of
						// them; other files yield a single family.
						if (string.Equals(extension, ".ttc", StringComparison.OrdinalIgnoreCase))
						{
							families = collection.AddCollection(fontFile);
						}
						else
						{
							families = [collection.Add(fontFile)];
						}
					}
					catch(Exception e)
					{
						// An unreadable file is logged and skipped, and the scan continues with
						// the next file.
						Console.Error.WriteLine($"font load error: {e}");
						continue;
					}

					foreach (var fontFamily in families)
					{
						if (fontFamily.Name.StartsWith('.'))
						{
							// Some files are hidden and can't be accessed so ignore them
							continue;
						}

						try
						{
							// Directory order decides among files that lack a Regular style: the
							// first one seen wins, but any later Regular file for the same family
							// replaces it.
							var styles = fontFamily.GetAvailableStyles();

							// We don't want the bolded or italicized versions in font family list otherwise the family will appear twice
							if (styles.Contains(FontStyle.Regular))
							{
								// Overwrite any existing value to ensure the chosen font is the regular style one
								fontDefinitions[fontFamily.Name] = fontFile;
							}
							else if (!fontDefinitions.ContainsKey(fontFamily.Name))
							{
								// No regular style fonts so add any that dont already exist
								fontDefinitions[fontFamily.Name] = fontFile;
							}
						}
						catch (Exception e)
						{
							Console.Error.WriteLine($"font load error: {e}");
						}
					}
				}
			}
		}

		var list = new List<FontDefinition>();

		foreach (var familyFile in fontDefinitions)
		{
			list.Add(new FontDefinition(familyFile.Key, familyFile.Value));
		}

		return list;
	}
}
