/*
 * Collects validation messages in a tree: each ValidationErrors holds messages keyed by arbitrary
 * objects plus keyed child collections, and the queries walk the tree recursively.
 * ValidationErrorsContainer flattens such a tree into one key lookup. SerializedValidationErrors
 * keeps only the deduplicated message strings taken when it is built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;

namespace GaltaVan.LabAssistant.Devices.RunSequences {
    /// <summary>
    /// Simple container for storing errors produced by a validation.
    /// </summary>
    [Serializable]
    public class ValidationErrors {

        public ValidationErrors() { }

        /// <summary>A container holding one error, keyed by its message.</summary>
        public ValidationErrors(string error) {
            // The message doubles as its own key; a null message is ignored by AddError, leaving
            // the container empty.
            AddError(error, error);
        }

        /// <summary>
        /// One message per key; adding under an existing key replaces its message.
        /// </summary>
        Dictionary<object, string> m_errors = new Dictionary<object, string>();

        /// <summary>
        /// Children are kept in insertion order, and the same key may appear more than once.
        /// </summary>
        List<KeyValuePair<object, ValidationErrors>> m_subErrors = new List<KeyValuePair<object, ValidationErrors>>();

        public bool HasAnyError {
            get {
                if (m_errors.Count > 0) {
                    return true;
                }
                // Recurses into children, so an error anywhere in the tree counts.
                foreach (KeyValuePair<object, ValidationErrors> subErrorsKeyValue in m_subErrors) {
                    if (subErrorsKeyValue.Value.HasAnyError) {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool HasError(object key) {
            return m_errors.ContainsKey(key);
        }

        public void AddError(object key, string error) {
            // A null key or message is dropped silently rather than raising.
            if (key != null && error != null) {
                m_errors[key] = error;
            }
        }

        public string[] GetErrorStrings(bool includeSubErrors) {
            // Used as a set, so identical messages under different keys, or repeated in children,
            // appear once.
            Dictionary<string, bool> errorDict = new Dictionary<string, bool>();
            foreach (string error in m_errors.Values) {
                if (!errorDict.ContainsKey(error)) {
                    errorDict.Add(error, true);
                }
            }
            if (includeSubErrors) {
                foreach (KeyValuePair<object, ValidationErrors> subErrorsKeyValue in m_subErrors) {
                    string[] subErrors = subErrorsKeyValue.Value.GetErrorStrings(true);
                    foreach (string subError in subErrors) {
                        if (!errorDict.ContainsKey(subError)) {
                            errorDict.Add(subError, true);
                        }
                    }
                }
            }
            string[] errorsArray = new string[errorDict.Count];
            errorDict.Keys.CopyTo(errorsArray, 0);
            return errorsArray;
        }

        /// <summary>
        /// Returns a copy of the direct errors only; children are not included.
        /// </summary>
        public KeyValuePair<object, string>[] GetErrors() {
            KeyValuePair<object, string>[] errors = new KeyValuePair<object, string>[m_errors.Count];
            int i = 0;
            foreach (KeyValuePair<object, string> keyValue in m_errors) {
                errors[i++] = keyValue;
            }
            return errors;
        }

        public void AddSubErrors(object key, ValidationErrors validationErrors) {
            if (key == null) {
                throw new ArgumentNullException("key");
            }
            // Children are checked only when added: a null or currently empty collection is not
            // stored, even if it later receives errors.
            if ((validationErrors != null) && validationErrors.HasAnyError) {
                m_subErrors.Add(new KeyValuePair<object, ValidationErrors>(key, validationErrors));
            }
        }

        internal KeyValuePair<object, ValidationErrors>[] GetSubErrors() {
            return m_subErrors.ToArray();            
        }

        public string GetFullErrorString() {
            StringBuilder errorStrBuilder = new StringBuilder();
            // Messages, children included, are joined with Environment.NewLine and no trailing
            // separator; an empty tree gives an empty string.
            foreach (string error in GetErrorStrings(true)) {
                if (errorStrBuilder.Length > 0) {
                    errorStrBuilder.Append(Environment.NewLine);
                }
                errorStrBuilder.Append(error);
            }
            return errorStrBuilder.ToString();
        }

        public string GetError(object key) {
            string error;
            if (m_errors.TryGetValue(key, out error)) {
                return error;
            }
            return null;
        }

        public void RemoveError(object key) {
            m_errors.Remove(key);
        }
    }

    public class ValidationErrorsContainer {
        /// <summary>
        /// Every key found anywhere in the tree maps to the collection stored under it; a key met
        /// again later in the depth-first walk overwrites the earlier mapping.
        /// </summary>
        Dictionary<object, ValidationErrors> m_allErrors = new Dictionary<object, ValidationErrors>();
        public ValidationErrorsContainer(object topLevelKey, ValidationErrors errors) {
            // The top-level key is required only when there are errors; an empty or null tree
            // leaves the container empty.
            if ((errors != null) && errors.HasAnyError) {
                if (topLevelKey == null) {
                    throw new ArgumentNullException("topLevelKey");
                }
                AppendErrors(topLevelKey, errors);
            }
        }

        private void AppendErrors(object key, ValidationErrors errors) {
            m_allErrors[key] = errors;
            foreach (KeyValuePair<object, ValidationErrors> keyValue in errors.GetSubErrors()) {
                AppendErrors(keyValue.Key, keyValue.Value);
            }
        }

        public ValidationErrors GetValidationErrors(object key) {
            ValidationErrors errors;
            if (m_allErrors.TryGetValue(key, out errors)) {
                return errors;
            }
            else {
                // An unknown key gets a fresh empty collection rather than null; errors added to
                // it are not kept by the container.
                return new ValidationErrors();
            }            
        }
    }

    /// <summary>
    /// Container for serializable validation errors.
    /// </summary>
    /// <remarks>
    /// Note that this container flattens out the validation errors so
    /// all hierarchical information is lost.
    /// </remarks>
    [Serializable]
    public sealed class SerializedValidationErrors {
        string[] m_combinedErrors;
        public SerializedValidationErrors(ValidationErrors errors) {
            // Snapshot of the deduplicated messages of the whole tree; later changes to errors are
            // not reflected.
            m_combinedErrors = errors.GetErrorStrings(true);
        }
        public SerializedValidationErrors() {
            m_combinedErrors = new string[] { };
        }

        public bool HasAnyError {
            get {
                return m_combinedErrors.Length > 0;
            }
        }

        public string[] GetCombinedErrors() {
            // A clone is returned so callers cannot alter the stored messages.
            return (string[])m_combinedErrors.Clone();
        }

        public string GetFullErrorString() {
            StringBuilder errorStrBuilder = new StringBuilder();
            foreach (string error in m_combinedErrors) {
                if (errorStrBuilder.Length > 0) {
                    errorStrBuilder.Append(Environment.NewLine);
                }
                errorStrBuilder.Append(error);
            }
            return errorStrBuilder.ToString();
        }
    } 
}
