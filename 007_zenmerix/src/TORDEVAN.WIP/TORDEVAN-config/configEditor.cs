/*
 * Checks and carries out edits under the editable config root. The three checked entry points
 * (SaveDraftValidated, ApplyCommitValidated and ValidateOnly) each test, in order, the ConfigEdit
 * write exclusion, the editable extension and the UTF-8 size limit before any schema validation or
 * disk change. Schema validation resolves a module name to a schema file and returns an empty
 * error list when no schema applies. All file I/O goes through a ConfigWriter built over the same
 * config root plus the draft and history roots. An apply first stages the content as a draft, then
 * promotes it under the caller's base-hash guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TORDEVAN
{
    /// <summary>
    /// Edits the read/write (configs/SlotX/) tree — the only region this SERVICE may write.
    /// </summary>
    public sealed class ConfigEditor
    {
        /// <summary>
        /// Kept as given rather than made absolute; the apply path joins it with relPath only to
        /// touch the live file's write time.
        /// </summary>
        private readonly string _configRoot; // <install>/configs/SlotX  — editable region
        private readonly string _schemaDir;  // embedded <module>.<ext>-schema.json
        private readonly HashSet<string> _editableExt;
        private readonly long _maxContentBytes;
        private readonly ConfigWriter _writer;

        public ConfigEditor(string configRoot, string draftRoot, string historyRoot, string schemaDir,
                            IReadOnlyCollection<string> editableExtensions, long maxContentBytes)
        {
            _configRoot = configRoot;
            _schemaDir = schemaDir;
            // Matching is case-insensitive, so ".JSON" matches a configured ".json". A null
            // collection gives an empty set, which makes every file both unwritable and
            // unreadable.
            _editableExt = new HashSet<string>(editableExtensions ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _maxContentBytes = maxContentBytes;
            _writer = new ConfigWriter(configRoot, draftRoot, historyRoot);
        }

        /// <summary>
        /// Exposes the writer directly; calls made on it skip the exclusion, extension and size
        /// checks done in this class.
        /// </summary>
        public ConfigWriter Writer => _writer;

        public (string content, string hash) ReadLive(string relPath) => _writer.ReadLive(relPath);

        public bool IsWriteExcluded(string relPath) => ConfigEdit.IsWriteExcluded(relPath);
        public string WriteExcludedReason(string relPath) => ConfigEdit.WriteExcludedReason(relPath);

        public bool Delete(string relPath, string expectedBaseHash = null)
            => _writer.Delete(relPath, expectedBaseHash);

        /// Only content the editor is allowed to write (by file extension).
        public bool IsWritableConfigFile(string relPath)
        {
            // Path.GetExtension keeps the leading dot, so configured extensions need it too. A
            // null path becomes "", and so does a name with no extension; either matches only if
            // "" is configured.
            var ext = Path.GetExtension(relPath ?? "");
            return _editableExt.Contains(ext);
        }

        /// Human-readable reason a write to <paramref name="relPath"/> is not allowed.
        public string WriteNotAllowedReason(string relPath)
        {
            return $"'{Path.GetFileName(relPath)}' is not an editable config file.";
        }

        /// Every file the Config editor may display — the same set it may write.
        public bool IsReadableConfigFile(string relPath) => IsWritableConfigFile(relPath);

        /// Human-readable reason a read of <paramref name="relPath"/> is not allowed.
        public string ReadNotAllowedReason(string relPath)
        {
            return $"'{Path.GetFileName(relPath)}' is not a readable config file.";
        }

        /// Embedded schema file for a .json/.csv config at <paramref name="relPath"/>, or null.
        public string ResolveSchemaPath(string relPath, string content, string ownerJsonRel = null)
        {
            // This test is separate from the editable set: a writable file that is neither .json
            // nor .csv gets no schema and so validates with no errors.
            bool isJson = relPath != null && relPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            bool isCsv = relPath != null && relPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
            if (!isJson && !isCsv) return null;
            var module = ConfigEdit.ResolveModuleName(relPath, content, _configRoot, ownerJsonRel);
            // The module name is checked before it becomes part of a path under _schemaDir. For
            // example, module "net" on a .csv file gives "<schemaDir>/net.csv-schema.json".
            if (string.IsNullOrWhiteSpace(module) || !ConfigEdit.IsSafeModuleName(module)) return null;
            return Path.Combine(_schemaDir, module + "." + (isJson ? "json" : "csv") + "-schema.json");
        }

        /// Embedded schema file for a known type+format, or null. Rejects unsafe type names.
        public string SchemaPathForType(string type, bool isJson)
        {
            if (string.IsNullOrWhiteSpace(type) || !ConfigEdit.IsSafeModuleName(type)) return null;
            return Path.Combine(_schemaDir, type + "." + (isJson ? "json" : "csv") + "-schema.json");
        }

        public List<Common.ConfigValidationError> ValidateConfig(string relPath, string content, string ownerJsonRel = null)
        {
            var schemaPath = ResolveSchemaPath(relPath, content, ownerJsonRel);
            // A missing or unreadable schema yields no errors rather than a failure.
            if (schemaPath == null || !File.Exists(schemaPath)) return new List<Common.ConfigValidationError>();
            string schemaContent;
            try { schemaContent = File.ReadAllText(schemaPath); }
            catch { return new List<Common.ConfigValidationError>(); }
            // relPath cannot be null here, because a null path already produced a null schema path
            // above.
            return relPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? Common.ValidateJsonConfig(content, schemaContent)
                : Common.ValidateCsvConfig(content, schemaContent);
        }

        public WriteResult SaveDraftValidated(string relPath, string content, string ownerJsonRel = null)
        {
            var result = new WriteResult();
            if (ConfigEdit.IsWriteExcluded(relPath))
            {
                result.error = ConfigEdit.WriteExcludedReason(relPath);
                return result;
            }
            if (!IsWritableConfigFile(relPath))
            {
                result.error = WriteNotAllowedReason(relPath);
                return result;
            }

            if (IsOverSizeLimit(content, out var sizeError))
            {
                result.error = sizeError;
                return result;
            }

            try
            {
                // On a draft save, errors of every kind are returned with ok set to true; unlike
                // an apply, invalid content is still staged.
                result.errors = ValidateConfig(relPath, content, ownerJsonRel);
                // The path must fall inside both the live and the draft trees; if not, a
                // PathConfinementException is thrown and its message becomes the result error.
                result.hash = _writer.SaveDraft(relPath, content);
                result.ok = true;
            }
            catch (PathConfinementException e) { result.error = e.Message; }
            catch (Exception e) { result.error = e.Message; }

            return result;
        }

        public WriteResult ApplyCommitValidated(Action<string, string> restart, string relPath, string content,
                                                string expectedBaseHash, string ownerJsonRel = null)
        {
            var result = new WriteResult();
            if (ConfigEdit.IsWriteExcluded(relPath))
            {
                result.error = ConfigEdit.WriteExcludedReason(relPath);
                return result;
            }
            if (!IsWritableConfigFile(relPath))
            {
                result.error = WriteNotAllowedReason(relPath);
                return result;
            }

            if (IsOverSizeLimit(content, out var sizeError))
            {
                result.error = sizeError;
                return result;
            }

            result.errors = ValidateConfig(relPath, content, ownerJsonRel);
            // Only Blocking errors stop the apply; any other errors come back alongside a
            // successful result.
            if (result.errors.Any(e => e.Blocking))
            {
                result.error = "validation failed";
                return result;
            }

            try
            {
                // ApplyCommit promotes whatever the draft tree holds, so the draft is overwritten
                // with this content first. If the hash guard then fails, this content stays staged
                // as the draft.
                _writer.SaveDraft(relPath, content);
                // A null expectedBaseHash skips the guard. Otherwise it must equal the lowercase
                // hex SHA-256 of the current live bytes, as returned by ReadLive.
                result.hash = _writer.ApplyCommit(relPath, expectedBaseHash);
                result.ok = true;
                // Bump the live file's write time so the commit is seen as a fresh change.
                try { File.SetLastWriteTimeUtc(Path.Combine(_configRoot, relPath), DateTime.UtcNow); }
                catch { }
            }
            catch (ConcurrencyException e) { result.error = e.Message; }
            catch (FileNotFoundException e) { result.error = e.Message; }
            catch (PathConfinementException e) { result.error = e.Message; }
            catch (Exception e) { result.error = e.Message; }

            return result;
        }

        /// The checks of an apply (write rules, size, blocking schema errors) without writing anything.
        public bool ValidateOnly(string relPath, string content, out string error)
        {
            error = null;
            // The chain stops at the first failed check. IsOverSizeLimit writes its own message
            // into error, so error ends up non-null exactly when some check failed.
            if (ConfigEdit.IsWriteExcluded(relPath)) error = ConfigEdit.WriteExcludedReason(relPath);
            else if (!IsWritableConfigFile(relPath)) error = WriteNotAllowedReason(relPath);
            else if (!IsOverSizeLimit(content, out error))
            {
                // Called without an owner path. Blocking messages are joined with "; " into a
                // single error string.
                var blocking = ValidateConfig(relPath, content).Where(e => e.Blocking).Select(e => e.Message).ToList();
                if (blocking.Any()) error = string.Join("; ", blocking);
            }
            return error == null;
        }

        /// Reject oversized payloads (editable-file limit).
        private bool IsOverSizeLimit(string content, out string error)
        {
            error = null;
            // Size is counted in UTF-8 bytes, the same encoding ConfigWriter writes; null counts
            // as 0. For example, "é" is 2 bytes and fails a limit of 1.
            long size = Encoding.UTF8.GetByteCount(content ?? "");
            // The comparison is strict, so content exactly at the limit passes.
            if (size > _maxContentBytes)
            {
                error = $"content ({size} bytes) exceeds the {_maxContentBytes}-byte editable limit.";
                return true;
            }
            return false;
        }

    }
}
