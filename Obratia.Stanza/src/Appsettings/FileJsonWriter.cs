/*
 * Reads and rewrites JSON settings files, either as a whole object or one top-level key at a time.
 * Each call reads the file fresh, falling back to a default JSON string when it is missing, so
 * nothing is cached. An update runs read, optional backup, transform and full rewrite in sequence
 * with no locking of its own, so callers sharing a file serialize access themselves, as
 * AppSettingsWriter does.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace Obratia.Stanza.AppSettings
{
    /// <summary>
    /// Class responsible to write into the app settings file following an standard format
    /// </summary>
    public class FileJsonWriter
    {
        //*****************************************************************************************************************
        //** This settings class has the responsibility to persist Stanza settings into the Json settings file
        //*****************************************************************************************************************
        private readonly JsonSerializer _serializer;
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly Formatting _formatting;

        /// <summary>
        /// Default app settings object
        /// </summary>
        private readonly string _defaultAppsettingsContent;

        /// <summary>
        /// When no serializer is passed, one is built from the given settings; output is indented
        /// unless told otherwise.
        /// </summary>
        public FileJsonWriter(JsonSerializerSettings jsonSerializerSettings, string defaultJsonContent = "{}", JsonSerializer serializer = null, Formatting formatting = Formatting.Indented)
        {
            _jsonSerializerSettings = jsonSerializerSettings;
            _serializer = serializer ?? JsonSerializer.CreateDefault(_jsonSerializerSettings);

            _defaultAppsettingsContent = defaultJsonContent;
            _formatting = formatting;
        }

        /// <summary>
        /// A present key is converted with the configured serializer, so enum names map back to
        /// values; an absent key returns keyDefault.
        /// </summary>
        private T GetKeyOrDefault<T>(string key, JObject jObject, T keyDefault)
        {
            return jObject.TryGetValue(key, out JToken token)
                ? token.ToObject<T>(_serializer)
                : keyDefault;
        }

        private string ReadFileOrDefault(string file)
        {
            return File.Exists(file)
                ? File.ReadAllText(file)
                : _defaultAppsettingsContent;
        }

        /// <summary>
        /// The backup receives the text read before the change, which is the default content when
        /// the file did not exist yet; a null name skips it.
        /// </summary>
        private static void CreateBackup(string file, string json)
        {
            if (file != null)
            {
                File.WriteAllText(file, json);
            }
        }

        public T GetFile<T>(string file)
        {
            var json = ReadFileOrDefault(file);
            return JsonConvert.DeserializeObject<T>(json, _jsonSerializerSettings);
        }

        public T GetKey<T>(string file, string key, T keyDefault)
        {
            var json = ReadFileOrDefault(file);
            var jObject = JObject.Parse(json);

            return GetKeyOrDefault(key, jObject, keyDefault);
        }

        /// <summary>
        /// Replaces the whole file: the factory gets the deserialized file and its result becomes
        /// the new content.
        /// </summary>
        public TR UpdateFile<T, TR>(string file, Func<T, TR> newValueFactory, string backup = null)
        {
            var json = ReadFileOrDefault(file);
            CreateBackup(backup, json);

            var field = JsonConvert.DeserializeObject<T>(json, _jsonSerializerSettings);
            var newValue = newValueFactory(field);

            var newJson = JsonConvert.SerializeObject(newValue, _formatting, _jsonSerializerSettings);
            File.WriteAllText(file, newJson);

            return newValue;
        }

        /// <summary>
        /// Only the named key is replaced, and other top-level properties stay as they were. Enums
        /// are converted when the token is built, so writing without converters still keeps them as
        /// names.
        /// </summary>
        public TR UpdateKey<T, TR>(string file, string key, Func<T, TR> newValueFactory, T keyDefault = default(T), string backup = null)
        {
            var json = ReadFileOrDefault(file);
            CreateBackup(backup, json);

            var jSon = JObject.Parse(json);
            var field = GetKeyOrDefault(key, jSon, keyDefault);
            var newValue = newValueFactory(field);

            jSon[key] = JToken.FromObject(newValue, _serializer);
            File.WriteAllText(file, jSon.ToString(_formatting));

            return newValue;
        }
    }
}
