using Ixdalin.OSSSO.Extensions;
using Ixdalin.OSSSO.Models.Import;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Ixdalin.OSSSO.Application.Services.Import
{
    /// <summary>
    /// Parses a configuration file: a Configuration root with optional Name, CreationTime and
    /// Version, and a Doors element holding Door elements. A door reads Id (or DoorId), SiteId (or
    /// Site), Name, optional Description, DefaultUnlockTime and ExtendedUnlockTime in seconds, and
    /// optional DoorGroups holding DoorGroup (or DoorGroupId) elements. An empty element counts as
    /// missing. Unreadable XML gives a single InvalidXml error; otherwise every door error is
    /// collected, and any error leaves the configuration null.
    /// </summary>
    public class ConfigurationResultParser : IConfigurationXmlParser
    {
        private const int MaxId = ushort.MaxValue;
        private static readonly XName RootName = "Configuration";
        private static readonly XName[] IdNames = { "Id", "DoorId" };
        private static readonly XName[] SiteNames = { "SiteId", "Site" };
        private static readonly XName[] GroupNames = { "DoorGroup", "DoorGroupId" };

        public Task<ParseResult> ParseAsync(byte[] rawXmlContent, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            XElement root;
            try
            {
                root = Load(rawXmlContent);
            }
            catch (XmlException e)
            {
                return Task.FromResult(new ParseResult(new[] { new ImportError(ImportErrorType.InvalidXml, e.Message) }, null));
            }

            var errors = new List<ImportError>();
            var creationText = Text(root.Element("CreationTime"));
            DateTimeOffset? creationTime = null;
            if (creationText != null)
            {
                if (DateTimeOffset.TryParse(creationText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    creationTime = parsed;
                }
                else
                {
                    errors.Add(new ImportError(ImportErrorType.InvalidValue, $"Configuration: CreationTime '{creationText}' is not a date and time"));
                }
            }

            var doors = (root.Element("Doors")?.Elements("Door") ?? Enumerable.Empty<XElement>())
                .Select((door, index) => ParseDoor(door, index + 1, errors))
                .ToList();

            var result = errors.Count > 0
                ? new ParseResult(errors, null)
                : new ParseResult(errors, new ImportParsedConfiguration(Text(root.Element("Name")), creationTime, Text(root.Element("Version")), doors));
            return Task.FromResult(result);
        }

        /// <summary>
        /// Reads the bytes as an XML document (DTDs refused) and returns its Configuration root;
        /// throws XmlException for empty content or another root.
        /// </summary>
        private static XElement Load(byte[] rawXmlContent)
        {
            if (rawXmlContent == null || rawXmlContent.Length == 0)
            {
                throw new XmlException("The XML content is empty.");
            }

            using var stream = new MemoryStream(rawXmlContent);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            var root = XDocument.Load(reader).Root;
            if (root.Name != RootName)
            {
                throw new XmlException($"The root element is '{root.Name}', expected '{RootName}'.");
            }

            return root;
        }

        /// <summary>
        /// Reads one door; errors name it "Door {id}" when its id is readable, else "Door #{position}".
        /// </summary>
        private static ImportParsedDoor ParseDoor(XElement door, int position, List<ImportError> errors)
        {
            var idElement = door.ElementWithOptions(IdNames);
            var label = TryParseNumber(Text(idElement), 1, MaxId, out var readableId) ? $"Door {readableId}" : $"Door #{position}";

            var id = ReadNumber(idElement, "Id", label, 1, MaxId, $"a door id in 1..{MaxId}", errors);
            var siteId = ReadNumber(door.ElementWithOptions(SiteNames), "SiteId", label, 0, int.MaxValue, "a site id of 0 or more", errors);
            var name = Text(door.Element("Name"));
            if (name == null)
            {
                errors.Add(new ImportError(ImportErrorType.Missing, $"{label}: Name is missing"));
            }

            var defaultUnlockTime = ReadNumber(door.Element("DefaultUnlockTime"), "DefaultUnlockTime", label, 0, int.MaxValue, "a number of seconds", errors);
            var extendedUnlockTime = ReadNumber(door.Element("ExtendedUnlockTime"), "ExtendedUnlockTime", label, 0, int.MaxValue, "a number of seconds", errors);

            var groupIds = new List<int>();
            foreach (var group in door.Element("DoorGroups")?.Elements().Where(e => GroupNames.Contains(e.Name)) ?? Enumerable.Empty<XElement>())
            {
                var groupId = ReadNumber(group, "DoorGroup", label, 0, MaxId, $"a door group id in 0..{MaxId}", errors);
                if (groupId.HasValue && !groupIds.Contains(groupId.Value))
                {
                    groupIds.Add(groupId.Value);
                }
            }

            return new ImportParsedDoor(id, siteId, name, Text(door.Element("Description")), defaultUnlockTime, extendedUnlockTime, groupIds);
        }

        /// <summary>
        /// Reads a required whole number in min..max; records Missing or InvalidValue and returns
        /// null when it cannot.
        /// </summary>
        private static int? ReadNumber(XElement element, string defaultName, string label, int min, int max, string expected, List<ImportError> errors)
        {
            var name = element?.Name.LocalName ?? defaultName;
            var text = Text(element);
            if (text == null)
            {
                errors.Add(new ImportError(ImportErrorType.Missing, $"{label}: {name} is missing"));
                return null;
            }

            if (!TryParseNumber(text, min, max, out var value))
            {
                errors.Add(new ImportError(ImportErrorType.InvalidValue, $"{label}: {name} '{text}' is not {expected}"));
                return null;
            }

            return value;
        }

        /// <summary>
        /// Parses plain digits (no sign) invariantly and checks the range.
        /// </summary>
        private static bool TryParseNumber(string text, int min, int max, out int value)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        }

        /// <summary>
        /// The trimmed text of an element, or null if it is absent or blank.
        /// </summary>
        private static string Text(XElement element)
        {
            var text = element?.Value.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}
