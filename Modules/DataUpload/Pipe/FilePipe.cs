using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Modules.DataUpload.Pipe {
    /// <summary>
    /// Moves inline PNG images out of HTML columns into File records and decodes base64 file
    /// content.
    /// </summary>
    public class FilePipe : EntityPipe {
        public const string IdAlias = "#imgFile";
        /// <summary>
        /// The counter is per pipe instance, which keeps aliases unique within one save, such as
        /// #imgFile0 and #imgFile1.
        /// </summary>
        private int _idCounter;
        private readonly Table _fileTable;
        /// <summary>
        /// Only PNG data URIs in double-quoted src attributes match, and the lazy group stops at
        /// the first closing quote.
        /// </summary>
        private static Regex _imgRegex = new Regex("src=\"data:image/png;base64,(.*?)\"");

        public FilePipe(ServiceSaveEntities saveService) : base(saveService) {
            _fileTable = _saveService.Model.FindTable("File");
        }

        public override void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json) {
            // Core_File is not mutable - once uploaded you can't change or replace them, because otherwise the caches of them, attached to subjects, would not be evicted.
            if(table.Name == "File")
                throw new UserMessageException(ErrorCode.MethodNotAllowed, "Files are immutable and cannot be updated once uploaded.");
        }

        /// <summary>
        /// There will sometimes be fields with ID aliases; these are base64-encoded binary image data.
        /// </summary>
        public override void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases) {
            // For each ID alias that's an image, find its subject, and replace the ID with the Core_File record ID
            // Longer aliases go first, so #imgFile1 is not replaced inside #imgFile10.
            foreach (var alias in aliases.Where(a => a.Key.StartsWith(IdAlias)).OrderByDescending(a => a.Key.Length)) {
                // Every #imgFile alias is expected to have a matching insert; if none exists,
                // image is null and the next line throws.
                var image = entitiesToInsert.FirstOrDefault(e => e.ID == alias.Key);
                var subjectID = image.Value<string>("subjectID");
                var subject = entitiesToInsert.FirstOrDefault(e => e.ID == subjectID);
                if (subject == null) {
                    subject = entitiesToUpdate.FirstOrDefault(e => e.ID == subjectID);
                }
                if (subject != null) {
                    // HTML columns that are null or not part of the save are left alone.
                    foreach (var c in subject.Table.Columns.Where(c => c.Type == "HTML" && subject.Value<string>(c.Name) != null)) {
                        // Swaps the temporary alias in the subject's HTML for the real File ID, so
                        // a link to /api/file/#imgFile0 points at the new record.
                        subject[c.Name] = subject.Value<string>(c.Name).Replace(alias.Key, alias.Value);
                    }
                }
            }
        }

        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value) {
            if (column != null && column.Type == "HTML") {
                // Pull out all of the images enclosed in `data:image/png;base64,....` strings, mint aliases for them,
                // and create Core_File entities for them to later be translated and gain IDs.
                var htmlValue = value.Value<string>();
                if (htmlValue != null) {
                    var matches = _imgRegex.Matches(htmlValue);
                    for (var i = 0; i < matches.Count; i++) {
                        var dataPiece = matches[i].Groups[1].ToString();
                        // The alias stands in as the File ID until alias translation assigns a
                        // real one.
                        var idAlias = IdAlias + _idCounter++;
                        _saveService.AddInsertEntity(_saveService.GenerateInsert(new DynamicEntity(_fileTable) {
                            {"subjectID", entity.ID},
                            {"subjectClass", entity.Value<string>("eClass")},
                            {"id", idAlias},
                            {"content", Convert.FromBase64String(dataPiece)},
                            {"mediaType", "image/png"}
                        }, null));
                        // Replace the content with a reference to the encoded image
                        htmlValue = htmlValue.Replace("data:image/png;base64," + dataPiece, "/api/file/" + idAlias);
                    }
                }
                entity[fieldName] = htmlValue;
                return true;
            }
            if (fieldName == "content" && entity.Table.FullName == "Core_File") {
                // Invalid base64 throws FormatException and stops the save.
                entity[fieldName] = Convert.FromBase64String(value.Value<string>());
                return true;
            }
            if (fieldName == "files") {
                foreach (JObject e in value as JArray ?? new JArray()) {
                    var accessType = e.GetValue("accessType", System.StringComparison.OrdinalIgnoreCase);
                    var content = e.GetValue("content", System.StringComparison.OrdinalIgnoreCase);
                    // Only files that carry content and have no accessType are inserted; entries
                    // without content are left alone.
                    if (accessType == null && content != null) {
                        _saveService.AddInsertEntity(_saveService.GenerateInsert(new DynamicEntity(_fileTable) {
                            {"subjectID", entity.ID},
                            {"subjectClass", entity.Value<string>("eClass")},
                            {"id", e.GetValue("id", System.StringComparison.OrdinalIgnoreCase)?.Value<string>()}
                        }, e), true);
                    }
                }
                return true;
            }
            return false;
        }
    }
}
