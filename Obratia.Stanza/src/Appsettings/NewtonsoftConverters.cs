/*
 * Supplies the settings' JSON converters; each access returns a new list holding only the
 * enum-as-name converter.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Obratia.Stanza.AppSettings
{
    public static class NewtonsoftConverters
    {
        public static IList<JsonConverter> AllConverters => new JsonConverter[]
        {
            new StringEnumConverter(),
        };
    }
}
