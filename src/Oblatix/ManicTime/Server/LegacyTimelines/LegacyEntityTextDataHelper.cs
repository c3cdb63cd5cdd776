/*
 * Converts between the legacy XML text-data format and key/value pairs. Reading strips a
 * byte-order mark and parses the XML. Each non-empty child element becomes a pair, with a
 * camel-cased key and the element text as its value. Writing gathers the extra values, the related
 * activity id and the notes into PascalCase elements. These go under a root named from the
 * schema's prefix and the entity type, and the XML is returned on a single line. Writing returns
 * null when there is nothing to write or when the schema has no prefix, so both directions treat
 * the legacy data as optional.
 */
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using System.Dynamic;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
    public static class LegacyEntityTextDataHelper
    {
        /// <summary>
        /// Gets values from XML (which we used to receive in text_data field)
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string textData)
        {
            // A leading U+FEFF byte-order mark is dropped, so text saved with one parses the same
            // as text without one.
            if (!string.IsNullOrEmpty(textData) && textData[0] == '\ufeff')
            {
                textData = textData.Substring(1);
            }
            // Because this is an iterator, parsing runs only when the result is enumerated, and
            // malformed XML throws from XDocument.Parse at that point. Null or empty text yields
            // no pairs.
            var textDataElement = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;

            if (textDataElement is null)
            {
                yield break;
            }
            foreach (var element in textDataElement.Elements())
            {
                // IsEmpty is true only for self-closing elements such as <Notes />, so
                // <Notes></Notes> still yields an empty string. IsOvernightActivity is never
                // returned.
                if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
                {
                    continue;
                }

                // A RelatedActivityId whose text parses as an int becomes a boxed int, so "42"
                // gives 42. Non-numeric text, and every other element, keeps its text as a string
                // value.
                yield return new KeyValuePair<string, object?>(
                    key: element.Name.LocalName.ToCamelCase(),
                    value: element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var relatedActivityId)
                        ? relatedActivityId
                        : (object)element.Value);
            }
        }

        /// <summary>
        /// Gets XML (which we used to send in text_data field) from activity's data
        /// </summary>
        public static string? GetTextDataFromActivity(
            string schemaName,
            string entityTypeName,
            int? relatedActivityId,
            string? activityNotes,
            ExpandoObject? other)
        {
            return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
        }

        /// <summary>
        /// Gets XML (which we used to send in text_data field) from group's data
        /// </summary>
        public static string? GetTextDataFromGroup(
            string schemaName,
            string entityTypeName,
            ExpandoObject? other)
        {
            return GetTextData(schemaName, entityTypeName, null, null, other);
        }

        /// <summary>
        /// Returns null when there is no data, or when the schema has no entry in
        /// TextDataRootPrefixBySchemaName; otherwise it returns one unformatted XML element.
        /// </summary>
        private static string? GetTextData(
            string schemaName,
            string entityTypeName,
            int? relatedActivityId,
            string? activityNotes,
            ExpandoObject? other)
        {
            if ((other is null || !other.Any()) && relatedActivityId == null && activityNotes == null)
            {
                return null;
            }
            // Because unknown schemas return null here, the exception in GetTextDataRootName is
            // not reached from this path.
            if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
            {
                return null;
            }
            // ExpandoObject enumerates as string/object pairs, so its members feed the same
            // pipeline; a null object becomes an empty sequence.
            IEnumerable<KeyValuePair<string, object?>>? values = other;
            values = values ?? Enumerable.Empty<KeyValuePair<string, object?>>();

            // The related id and the notes are appended after the members of other, so their
            // elements come last in the output.
            if (relatedActivityId != null)
            {
                values = values.Append(new KeyValuePair<string, object?>("RelatedActivityId", relatedActivityId.Value));
            }
            if (activityNotes != null)
            {
                values = values.Append(new KeyValuePair<string, object?>("Notes", activityNotes));
            }
            // A null value gives a self-closing element, which GetValuesFromTextData skips on
            // reading because IsEmpty is true for it.
            var elements = values
                .Select(o => new XElement(o.Key.ToPascalCase(), o.Value))
                .ToArray();

            if (!elements.Any())
            {
                return null;
            }
            
            // For example, the "Application" prefix with entity type "Activity" gives the root
            // ApplicationActivityTextData.
            var name = GetTextDataRootName(schemaName, entityTypeName);
            return new XElement(name, elements).ToString(SaveOptions.DisableFormatting);

        }

        /// <summary>
        /// Builds the root element name as prefix, then entity type, then "TextData"; throws for a
        /// schema with no prefix.
        /// </summary>
        private static XName GetTextDataRootName(string schemaName, string entityTypeName)
        {
            var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
            if (prefix is null)
            {
                throw new InvalidOperationException($"Unknown text data schema name: {schemaName}");
            }

            return prefix + entityTypeName + "TextData";
        }

        /// <summary>
        /// Only these four change-log schemas have a text-data format; the key is each schema's
        /// type name.
        /// </summary>
        private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
        {
            { ChangeLogSchemas.Application.Type.Name, "Application" },
            { ChangeLogSchemas.Document.Type.Name, "Document" },
            { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
            { ChangeLogSchemas.Tag.Type.Name, "Tag" },
        };
    }
}
