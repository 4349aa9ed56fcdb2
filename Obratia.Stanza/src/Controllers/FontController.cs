/*
 * Serves the font files known to the font manager over HTTP. GetFonts lists each font's name with
 * a download URL built from its path relative to a font root. GetFont maps such a file name back
 * to the first root that contains it and streams the file.
 */
using Obratia.Stanza.Fonts;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web;


namespace Obratia.Stanza.Controllers;

[Route("/api/fonts")]
public class FontController : Controller
{
    private readonly IFontManager _fontManager;

    public FontController(IFontManager fontManager)
    {
        _fontManager = fontManager;
    }

    [HttpGet]
    public async Task<IActionResult> GetFonts()
    {
        var result = await Task.Run(() =>
        {
            var fonts = _fontManager.GetFontDefinitions();
            List<FontResult> fontOut = new List<FontResult>();
            foreach (var font in fonts)
            {
                var path = font.Path;
                // Strips the first root that prefixes the path, plus one leading separator; a font
                // outside every root keeps its full path. E.g. root /fonts and /fonts/Open
                // Sans.ttf give Open Sans.ttf.
                foreach (var rootPath in _fontManager.GetFontPaths())
                {
                    if (path.StartsWith(rootPath))
                    {
                        path = path.Replace(rootPath, "");
                        if (path.StartsWith(Path.DirectorySeparatorChar))
                        {
                            path = path.Substring(1);
                        }
                        break;
                    }
                }

                // UrlEncode writes spaces as '+', so they are rewritten to %20: Open Sans.ttf
                // becomes /api/fonts/Open%20Sans.ttf.
                var url = "/api/fonts/" + HttpUtility.UrlEncode(path).Replace("+", "%20");
                fontOut.Add(new FontResult(font.Name, url));
            }

            // Sorted by family name with the culture-sensitive string.Compare.
            fontOut.Sort((FontResult a, FontResult b) => { return string.Compare(a.family, b.family); });
            return (IActionResult) new JsonResult(fontOut);
        });

        return result;
    }

    [HttpGet("{fontFile}")]
    public async Task<IActionResult> GetFont(string fontFile)
    {
        var result = await Task.Run(() =>
        {
            fontFile = HttpUtility.UrlDecode(fontFile);
            var ext = Path.GetExtension(fontFile);
            // Only bare file names with an extension from FontExtensions, no '..' and no directory
            // separator pass; anything else gets 403 rather than 404.
            if (!Obratia.Stanza.Fonts.FontManager.FontExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase) ||
                fontFile.Contains("..") ||
                fontFile.Contains(Path.DirectorySeparatorChar))
            {
                // Font not found or malformed request
                return (IActionResult) new StatusCodeResult(403);
            }

            // The MIME type is font/ plus the lower-cased extension, e.g. .TTF gives font/ttf.
            var mimeType = "font/" + ext.Substring(1).ToLowerInvariant();
            // Roots are searched in order and the first match is streamed; the File result
            // disposes the stream after sending.
            foreach (var fontsPath in _fontManager.GetFontPaths())
            {
                var requestedFont = Path.Combine(fontsPath, fontFile);
                if (System.IO.File.Exists(requestedFont))
                {
                    var stream = System.IO.File.OpenRead(requestedFont);
                    return (IActionResult) File(stream, mimeType, fontFile);
                }
            }

            return new StatusCodeResult(404);
        });
        return result;
    }

    private record FontResult(string family, string url);
}
