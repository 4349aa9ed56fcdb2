/*
 * Lists font definitions and font paths; the static FontExtensions holds .ttf and .otf and can be
 * used without an instance.
 */
using System.Collections.Generic;

namespace Obratia.Stanza.Fonts
{
    public interface IFontManager
    {
        public static string[] FontExtensions = [".ttf", ".otf"];

        IEnumerable<FontDefinition> GetFontDefinitions();

        IEnumerable<string> GetFontPaths();
    }
}
