/*
 * Wraps a writable text file and exposes its content as a JSON tree addressed by slash-separated
 * keys. The text is parsed lazily into a root JObject. Key writes and SetJsonData mark the tree as
 * pending, and it is serialized back into the text only when FileContent is read or Save runs.
 * Assigning FileContent reparses and drops any unserialized edits. Every key read, write and
 * delete goes through one path walker, which turns each key segment into getter, setter, creator
 * and deleter delegates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Encodings.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelroDor.IO;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.Utils
{
    public class WritableJsonFile : IWritableTextFile
    {
        private readonly IWritableTextFile _writableTextFile;
        private JObject _rootObject;
        /// <summary>
        /// True when the tree holds changes not yet serialized into the wrapped file's text, while
        /// IsDirty tracks changes not yet saved.
        /// </summary>
        private bool _isJsonDirty;

        public WritableJsonFile(IFileSystem fileSystem, IWritableTextFile writableTextFile = null)
        {
            _writableTextFile = writableTextFile ?? new PreserveEncodingWritableTextFile(fileSystem);
            FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; }

        public bool IsDirty { get; private set; }

        public bool IsNew { get; private set; }

        public string FileContent
        {
            get
            {
                UpdateWritableTextFile();
                return _writableTextFile.FileContent;
            }
            set
            {
                _writableTextFile.FileContent = value;
                ResetJsonData();
                IsDirty = true;
            }
        }

        public JObject GetJsonData()
        {
            if (_rootObject == null && _writableTextFile.IsInitialized)
                ResetJsonData();

            return _rootObject;
        }

        public void SetJsonData(JObject rootObject)
        {
            _rootObject = rootObject;
            _isJsonDirty = true;
            IsDirty = true;
        }

        private void ResetJsonData()
        {
            // Blank or whitespace-only text yields an empty object.
            _rootObject = string.IsNullOrWhiteSpace(_writableTextFile.FileContent)
                ? new JObject()
                : CommentPreservingJsonParser.ParseJson(_writableTextFile.FileContent);
            _isJsonDirty = false;
        }

        private string ToJsonString(JObject rootObject)
        {
            return CommentPreservingJsonParser.ToString(rootObject, Formatting.Indented);
        }

        private void UpdateWritableTextFile()
        {
            if (_isJsonDirty)
            {
                _writableTextFile.FileContent = ToJsonString(_rootObject);
                _isJsonDirty = false;
            }
        }

        public void SetConfigValue(string setting)
        {
            // The key is the text before the first '=', and the value keeps any later '='.
            // parts[1] is read unconditionally, so the setting must contain '='.
            var parts = setting.Split(new[] { '=' }, 2);
            var valueText = parts[1];

            object value;
            // "True" becomes a bool and "5" an int, quoted text loses its quote characters, and
            // anything else, such as "5.0", stays a string. Trim strips every leading and trailing
            // quote of that kind, not just one pair.
            if (bool.TryParse(valueText, out var boolValue))
                value = boolValue;
            else if (int.TryParse(valueText, out var intValue))
                value = intValue;
            else if (valueText.StartsWith("'") && valueText.EndsWith("'"))
                value = valueText.Trim('\'');
            else if (valueText.StartsWith("\"") && valueText.EndsWith("\""))
                value = valueText.Trim('"');
            else
                value = valueText;

            SetConfigValue(parts[0], value);
        }

        public virtual void SetConfigValue(string key, object value)
        {
            // Missing intermediate segments are created. The last segment's token is built by
            // CreateJToken and stored through the segment setter, replacing any existing value.
            ProcessConfigValue(
                key,
                pathElement =>
                {
                    var jvalue = pathElement.valueCreator(value);
                    pathElement.valueSetter(pathElement.parentContainer, jvalue);
                    return jvalue;
                },
                true
            );
            _isJsonDirty = true;
            IsDirty = true;
        }

        public virtual void DeleteConfigValue(string key)
        {
            // Removes only an existing value and never creates missing parents. The file is marked
            // dirty even when the key was absent.
            ProcessConfigValue(
                key,
                pathElement =>
                {
                    if (pathElement.value != null)
                        pathElement.valueDeleter(pathElement.parentContainer);
                    return null;
                }
            );
            _isJsonDirty = true;
            IsDirty = true;
        }

        public virtual TValue GetConfigValue<TValue>(string key, TValue defaultValue = default)
        {
            var value = ProcessConfigValue(key, pathElement => pathElement.value);
            // Null means the path is missing or a parent is not a container. A JSON null token is
            // not C# null, so it goes on to the conversion below.
            if (value == null)
                return defaultValue;

            // when object type is requested, return the value as object rather than causing
            // a cast exception
            if (typeof(TValue) == typeof(object))
            {
                if (value is JValue valObj)
                    return (TValue)valObj.Value;
            }

            // A conversion that yields null falls back to the default.
            var result = value.Value<TValue>();
            if (result == null)
                return defaultValue;

            return result;
        }

        public bool IsSet(string key)
        {
            return ProcessConfigValue(key, pathElement => pathElement.value) != null;
        }

        public int GetArraySize(string key)
        {
            var array = GetConfigValue<JArray>(key);
            // Relies on GetConfigValue<JArray> returning the array token; a missing key gives 0.
            return array?.Count ?? 0;
        }

        protected virtual JToken ProcessConfigValue(
            string key,
            Func<(
                JToken parentContainer,
                JToken value,
                Func<object, JToken> valueCreator,
                Action<JToken, JToken> valueSetter,
                Action<JToken> valueDeleter
            ), JToken> processor,
            bool createBaseNodes = false
        )
        {
            if (_rootObject == null && _writableTextFile.IsInitialized)
                ResetJsonData();

            // Each "[" starts a segment of its own. "items[2]/name" becomes "items[]/[2]/name",
            // which gives "items[]" (a property holding an array), "[2]" (index 2) and "name".
            var parts = key.Replace("[", "[]/[").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            var pathProcessors = 
                parts.Select(
                    (p, i) =>
                    {
                        var isArrayIndexer = p.StartsWith("[");
                        var isArray = !isArrayIndexer && p.EndsWith("[]");
                        // A trailing "^" on a property segment moves that property to the front of
                        // its object when set. A leading "[^" counts the index from the end.
                        var moveToTop = p.EndsWith("^");
                        var moveToTopForArray = p.StartsWith("[^");
                        var name = p.Trim('[', ']', '^');
                        var isLast = i == parts.Length - 1;

                        // "[^1]" gives -1, the last element, and "[3]" gives 3. "[]" has no number
                        // and gets int.MinValue, which reads as missing and writes as an append.
                        var arrayIndex = isArrayIndexer && !string.IsNullOrEmpty(name)
                            ? (moveToTopForArray ? -1 : 1) * int.Parse(name)
                            : int.MinValue;

                        Func<JArray, JToken> arrayValueGetter = co =>
                        {
                            // Negative indexes always pass the Count test; "[^n]" with n above
                            // Count makes co.Count + arrayIndex negative and returns null.
                            if (arrayIndex != int.MinValue && co.Count > arrayIndex && co.Count + arrayIndex >= 0)
                                return co[arrayIndex < 0 ? co.Count + arrayIndex : arrayIndex];
                            return null;

                        };

                        Action<JArray, JToken> arrayValueSetter = (a, v) =>
                        {
                            // Pads with null values up to the index. Setting index 3 on an empty
                            // array adds four nulls and then replaces the one at 3, giving [null,
                            // null, null, v].
                            while (a.Count <= arrayIndex)
                                a.Add(new JValue((string)null));

                            // No index, or a from-end index that reaches before the start, appends
                            // instead.
                            if (arrayIndex == int.MinValue || arrayIndex >= a.Count || a.Count + arrayIndex < 0)
                                a.Add(v);
                            else if(arrayIndex < 0)
                                a[a.Count + arrayIndex] = v;
                            else 
                                a[arrayIndex] = v;
                        };

                        Func<JObject, JToken> objectValueGetter = co =>
                            co.TryGetValue(name, out var item) ? item : null;

                        Action<JObject, JToken> objectValueSetter = (o, v) =>
                        {
                            // Assigning replaces an existing property in place, so moving it to
                            // the top needs the remove and re-add.
                            o[name] = v;
                            if (moveToTop)
                            {
                                var prop = o.Property(name);
                                prop.Remove();
                                o.AddFirst(prop);
                            }
                        };

                        // Only the last segment wraps the caller's value. Earlier segments get an
                        // empty array when they end in "[]" and an empty object otherwise.
                        Func<object, JToken> valueCreator = v =>
                            isLast
                                ? WritableJsonFile.CreateJToken(v)
                                : isArray
                                    ? new JArray()
                                    : (JToken)new JObject();
                        // The casts throw InvalidCastException when key and JSON disagree, for
                        // example when an index segment reaches an object.
                        Func<JToken, JToken> valueGetter = co => isArrayIndexer
                            ? arrayValueGetter((JArray)co)
                            : objectValueGetter((JObject)co);
                        Action<JToken, JToken> valueSetter = (co, v) =>
                        {
                            if (isArrayIndexer)
                                arrayValueSetter((JArray)co, v);
                            else
                                objectValueSetter((JObject)co, v);
                        };
                        Action<JToken> valueDeleter = co =>
                        {
                            if (isArrayIndexer)
                            {
                                var arr = ((JArray)co);
                                // This runs only after the getter found a value, so the index is a
                                // real position.
                                arr.RemoveAt(arrayIndex < 0 ? arr.Count + arrayIndex : arrayIndex);
                            }
                            else
                                ((JObject)co).Property(name)?.Remove();
                        };

                        return (
                            isLast: isLast,
                            valueCreator: valueCreator,
                            valueGetter: valueGetter,
                            valueSetter: valueSetter,
                            valueDeleter: valueDeleter
                        );
                    }
                );

            // The root must come from an initialized file or from SetJsonData. The segment
            // delegates above are built lazily, as the loop reaches each segment.
            JToken parent = _rootObject ?? throw new InvalidOperationException("The file has not been initialized yet.");

            foreach (var pathElement in pathProcessors)
            {
                var child = pathElement.valueGetter(parent);
                JToken childContainer = child as JContainer;
                // The processor gets the parent, the current value and the segment delegates, and
                // its returned token becomes the walk's result. A null return ends the walk with
                // null.
                if (pathElement.isLast)
                {
                    childContainer = processor((parent, child, pathElement.valueCreator, pathElement.valueSetter, pathElement.valueDeleter));
                    if (childContainer == null)
                        return null;
                }
                else if (childContainer == null)
                {
                    // A missing node, or a scalar where a container is needed, stops reads and
                    // deletes here. Writes replace it with a new container.
                    if (!createBaseNodes)
                        return null;

                    childContainer = pathElement.valueCreator(parent);
                    pathElement.valueSetter(parent, childContainer);
                }

                parent = childContainer;
            }

            return parent;
        }

        public bool IsInitialized => _writableTextFile.IsInitialized;
        public string OriginalFileContent => _writableTextFile.OriginalFileContent;
        public string FilePath => _writableTextFile.FilePath;

        public virtual void New(string filePath, System.Text.Encoding encoding = null)
        {
            _writableTextFile.New(filePath, encoding);
            ResetJsonData();
            IsDirty = true;
            IsNew = true;
        }

        public virtual void Load(string filePath)
        {
            _writableTextFile.Load(filePath);
            ResetJsonData();
            IsDirty = false;
        }

        public virtual void Save()
        {
            UpdateWritableTextFile();
            _writableTextFile.Save();
            IsDirty = false;
            IsNew = false;
        }

        /// <summary>
        /// Existing JObject, JArray and JValue instances are stored as they are, and any other
        /// value is wrapped in a new JValue.
        /// </summary>
        internal static JToken CreateJToken(object v)
           => v as JObject ?? (v as JArray ?? (v as JValue ?? (JToken)new JValue(v)));
    }
}
